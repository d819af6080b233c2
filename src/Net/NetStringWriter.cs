/*
 * Collects protocol text in a StringBuilder through append calls and returns it from ToString.
 * WriteTokenOrQuotedString asks NetValue.IsToken whether a value can be written bare or must be
 * quoted. The date methods convert to UTC and format with invariant culture, returning the string
 * rather than appending it.
 */
using System;
using System.Globalization;
using System.Text;

namespace Platform.Net
{
    public class NetStringWriter
    {
        private StringBuilder _Target;

        public NetStringWriter()
        {
            _Target = new StringBuilder();
        }

        public void Write(string data)
        {
            _Target.Append(data);
        }

        public void Write(char data)
        {
            _Target.Append(data);
        }

        public void WriteFormat(string format, params object[] args)
        {
            _Target.AppendFormat(format, args);
        }

        public void WriteTokenOrQuotedString(string value)
        {
            // Null writes nothing. An empty string passes IsToken, since it has no characters to
            // reject, so it also adds nothing.
            if (value == null)
            {
                return;
            }
            if (NetValue.IsToken(value))
            {
                _Target.Append(value);
            }
            else
            {
                // Embedded backslashes and quotes are escaped with a backslash (quoted-pair).
                _Target.AppendFormat("\"{0}\"", value.Replace("\\", "\\\\").Replace("\"", "\\\""));
            }
        }

        public string WriteDateTimeHttp(DateTime value)
        {
            // Converting to UTC first is what makes the literal GMT suffix accurate.
            return value.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", DateTimeFormatInfo.InvariantInfo);
        }

        public string WriteDateTimeRfc822(DateTime value)
        {
            // The RFC layouts differ only in day padding (d or dd), year width (yy or yyyy),
            // weekday length and zone literal.
            return value.ToUniversalTime().ToString("ddd, d MMM yy HH:mm:ss UT", DateTimeFormatInfo.InvariantInfo);
        }

        public string WriteDateTimeRfc1123(DateTime value)
        {
            return value.ToUniversalTime().ToString("ddd, d MMM yyyy HH:mm:ss UT", DateTimeFormatInfo.InvariantInfo);
        }

        public string WriteDateTimeRfc850(DateTime value)
        {
            return value.ToUniversalTime().ToString("dddd, dd-MMM-yy HH:mm:ss UTC", DateTimeFormatInfo.InvariantInfo);
        }

        public string WriteDateTimeAscTime(DateTime value)
        {
            // The asctime layout puts the year last and carries no zone name.
            return value.ToUniversalTime().ToString("ddd MMM dd HH:mm:ss yyyy", DateTimeFormatInfo.InvariantInfo);
        }

        public override string ToString()
        {
            return _Target.ToString();
        }
    }
}
