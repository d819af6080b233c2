/*
 * Flattens an exception and its chain of inner exceptions, outermost first, into text lines. Each
 * message line is formatted with a two-digit, 1-based number (1 becomes "01. "), and stack trace
 * lines with a leading space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Platform.Extensions;
namespace Platform.Extensions
{
    public static class ExceptionExtensions
    {
        public static IEnumerable<Exception> GetList(this Exception ex)
        {
            while (ex != null)
            {
                yield return ex;
                ex = ex.InnerException;
            }
        }

        public static IEnumerable<string> GetText(this Exception ex) => ex.GetList().SelectMany((e, i) => StringExtensions.SplitLines(e.Message, true).FormatList("{0:00}. ", i + 1).Concat(StringExtensions.SplitLines(e.StackTrace, true).FormatList(" ")));
    }
}
