namespace Platform.Net
{
    /// <summary>
    /// Reads protocol text.
    /// </summary>
    public class NetStringReader
    {
        /// <summary>
        /// The punctuation allowed in a token beside letters and digits.
        /// </summary>
        public static readonly char[] TOKEN = "!#$%&'*+-.^_`|~".ToCharArray();

        private string _Source;

        public NetStringReader(string source)
        {
            _Source = source;
        }
    }
}
