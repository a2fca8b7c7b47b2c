/*
 * Masks the digits inside CL= and PANDAT= fields of a response string; each field runs up to the
 * next 0x1C character or the end of the string.
 */
namespace TellaVex
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;
    using System.CodeDom.Compiler;

    public partial class CCLogUtil
    {
        private static Regex ccPattern = new Regex(@"CL=[^\x1C]+");
        private static Regex pandatPattern = new Regex(@"PANDAT=[^\x1C]+");

        public static string MaskPanInCSResponse(string csResponse)
        {
            // Masking is skipped when the two characters at index 2 are "00"; otherwise everything
            // after the first "T6" is masked and, if it changed, substituted back into the full
            // response.
            if (csResponse != null && !csResponse.Substring(2, 2).Equals("00"))
            {
                string input = csResponse.Substring(csResponse.IndexOf("T6") + 2);
                string replacement = MaskPan(input);
                if (!input.Equals(replacement))
                {
                    return csResponse.Replace(input, replacement);
                }
            }
            return csResponse;
        }

        /// <summary>
        /// In every field the two patterns find, each digit but the last four becomes '*'.
        /// </summary>
        private static string MaskPan(string input)
        {
            MatchEvaluator mask = field =>
            {
                char[] text = field.Value.ToCharArray();
                int kept = 0;
                // Digits are counted from the end, and kept++ is compared before it increments, so
                // digits seen while kept is 0 to 3 stay. Example: CL=1234567890 becomes
                // CL=******7890.
                for (int i = text.Length - 1; i >= 0; i--)
                {
                    if (char.IsDigit(text[i]) && kept++ >= 4)
                    {
                        text[i] = '*';
                    }
                }
                return new string(text);
            };
            return pandatPattern.Replace(ccPattern.Replace(input, mask), mask);
        }
    }
}
