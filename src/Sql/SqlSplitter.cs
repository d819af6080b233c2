using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Platform.Sql
{
    /// <summary>
    /// Splits a T-SQL script into batches on lines that hold only the GO separator
    /// (any case, surrounding blanks, optionally followed by a -- comment).
    /// </summary>
    public class SqlSplitter
    {
        private static readonly Regex BatchSeparator = new Regex(@"^[ \t]*GO[ \t]*(?:--[^\r\n]*)?\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

        public IEnumerable<string> SplitCommands(string sql)
        {
            return BatchSeparator.Split(sql ?? "");
        }
    }
}
