/*
 * Replaces every regex match with text produced by an asynchronous callback, which alone receives
 * the cancellation token.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Extensions
{
    public static class RegexExtensions
    {
        public static async Task<string> ReplaceAsync(this Regex regex, string input, System.Func<Match, CancellationToken, Task<string>> replacementFn, CancellationToken cancellationToken = default(CancellationToken))
        {
            var sb = new StringBuilder();
            var lastIndex = 0;

            // Replacements are awaited one at a time in match order; text between matches is
            // copied unchanged, so "a1b2" with pattern \d gives "a", replacement, "b",
            // replacement.
            foreach (Match match in regex.Matches(input))
            {
                sb.Append(input, lastIndex, match.Index - lastIndex);

                var replacement = await replacementFn.Invoke(match, cancellationToken).ConfigureAwait(false);
                sb.Append(replacement);

                lastIndex = match.Index + match.Length;
            }

            // Appends the tail after the last match, or the whole input when nothing matched.
            sb.Append(input, lastIndex, input.Length - lastIndex);
            return sb.ToString();
        }
    }
}
