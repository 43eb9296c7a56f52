/*
 * Validates version-style masks and dotted numeric inputs, then turns a mask into an anchored
 * regular expression that pulls out or hides parts of an input. Both Apply methods return null for
 * a bad input or mask. They wrap the run of O segments in one capture group and expand every mask
 * character into a digit run or a literal dot. ApplyMaskForComparison returns the text of that
 * group, while ApplyMaskForDisplay also names each X segment and replaces its digits with the
 * replacement text.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Intel.DSADownloadCenter
{
    public class MaskController
    {
        public bool IsValidMask(string mask)
        {
            if (string.IsNullOrWhiteSpace(mask))
            {
                return false;
            }

            if (mask.StartsWith(".") || mask.EndsWith("."))
            {
                return false;
            }

            if (!mask.Contains('O') ||
                !mask.Contains('X') ||
                !mask.Contains('.'))
            {
                return false;
            }

            if (mask.Replace("O", "").Replace("X", "").Replace(".", "").Length > 0)
            {
                return false;
            }

            if (mask.Contains("OO") || mask.Contains("..") || mask.Contains("XX"))
            {
                return false;
            }

            // The O segments must form one unbroken dot-separated run: "X.O.X.O" yields two
            // matches and fails, while "X.O.O.X" yields one.
            if (Regex.Matches(mask, @"O(\.O)*").Count != 1)
            {
                return false;
            }

            return true;
        }

        public bool IsValidInput(string input)
        {
            return Regex.IsMatch(input, @"^[\d]+(\.[\d]+)*$");
        }

        public string ApplyMaskForComparison(string input, string mask)
        {
            if (!IsValidInput(input))
            {
                return null;
            }

            if (!IsValidMask(mask))
            {
                return null;
            }

            // For mask "X.O.O.X" this builds ^[\d]+\.([\d]+\.[\d]+)\.[\d]+$, so input
            // "10.0.19041.1" returns "0.19041".
            var regexString = ConvertOToRegex(mask);
            regexString = ConvertMaskCharsToRegex(regexString);
            regexString = $"^{regexString}$";

            var matches = Regex.Matches(input, regexString);
            if (matches.Count != 1)
            {
                return null;
            }

            return matches[0].Groups[1].Value;
        }

        public string ApplyMaskForDisplay(string input, string mask, string replacement = "x")
        {
            if (!IsValidInput(input))
            {
                return null;
            }

            if (!IsValidMask(mask))
            {
                return null;
            }

            var regexString = mask.Replace(".X", "(.)(?<mask>X)");
            if (regexString.StartsWith("X"))
            {
                regexString = "(?<mask>X)" + regexString.Substring(1);
            }

            regexString = ConvertOToRegex(regexString);
            regexString = ConvertMaskCharsToRegex(regexString);
            regexString = $"^{regexString}$";

            var matches = Regex.Matches(input, regexString);
            if (matches.Count != 1)
            {
                return null;
            }

            // The pattern is anchored, so the single match is the whole input and the evaluator's
            // result becomes the entire output; for example, "10.0.19041.1" gives "x.0.19041.x".
            return Regex.Replace(input, regexString, match => ReplaceNamedGroup(input, "mask", replacement, match));
        }

        private static string ConvertOToRegex(string mask)
        {
            var firstIndex = mask.IndexOf("O", System.StringComparison.Ordinal);
            var output = mask.Substring(0, firstIndex) + "(" + mask.Substring(firstIndex);

            var lastIndex = output.LastIndexOf("O", System.StringComparison.Ordinal);
            output = output.Substring(0, lastIndex + 1) + ")" + output.Substring(lastIndex + 1);

            return output;
        }

        private static string ConvertMaskCharsToRegex(string mask)
        {
            return mask.Replace("O", @"[\d]+").Replace(".", @"\.").Replace("X", @"[\d]+");
        }

        private static string ReplaceNamedGroup(string input, string groupName, string replacement, Match match)
        {
            var sb = new StringBuilder(input);

            // Keep track of string length shifts so indexes won't be disrupted
            var index = match.Index;
            var length = match.Length;
            // Captures are rewritten from the right, so each replacement shifts only text after
            // positions still to be edited; length follows the match span's new size, and
            // replacing "10" with "x" shrinks it by one.
            foreach (var capture in match.Groups[groupName].Captures.OfType<Capture>().OrderByDescending(c => c.Index))
            {
                if (capture != null)
                {
                    length += (replacement.Length - capture.Length);

                    sb.Remove(capture.Index, capture.Length);
                    sb.Insert(capture.Index, replacement);
                }
            }

            // Cut off any extra text after match
            var end = index + length;
            sb.Remove(end, sb.Length - end);

            // Cut off any extra text before match
            sb.Remove(0, index);

            return sb.ToString();
        }
    }
}
