/*
 * Checks a math expression by building it with calculator. If the build throws, the expression is
 * invalid and the exception message is returned. Otherwise a regex looks for a TLOG function and
 * reports its argument, which is either a tag index or a quoted tag no.
 */
using System;
using System.Text.RegularExpressions;

namespace MelviRix.Math
{
    public partial class MathCalculation
    {
        // TLOG関数とその引数 (タグインデックス、または引用符で囲んだタグno)
        private static readonly Regex TLOGFunctionRegex = new Regex(
            @"\btlog(max|min|pp|sum|ave)\s*\(\s*(?:(?:(?<index>\d+)|['""](?<tagNo>[^'""]*)['""])\s*\))?",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// 演算式の確認
        /// </summary>
        /// <param name="expression">演算式</param>
        /// <param name="message">無効な場合の理由</param>
        /// <param name="hasExpInTag">TLOG関数を含む場合 true</param>
        /// <param name="matchValue">TLOG関数の引数 (Int32: タグインデックス、String: タグno)</param>
        /// <returns>有効な場合 true</returns>
        public bool ValidMathExpression(string expression, out string message, out bool hasExpInTag, out object matchValue)
        {
            message = "";
            hasExpInTag = false;
            matchValue = null;

            try
            {
                // If Build throws, hasExpInTag stays false and matchValue stays null.
                calculator.Build(expression);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            // Only the first TLOG call is examined. For example, "tlogmax(3) + tlogmin('T2')"
            // gives the index 3. The argument part is optional, so "tlogsum(x)" still sets
            // hasExpInTag while matchValue stays null.
            Match match = TLOGFunctionRegex.Match(expression);
            hasExpInTag = match.Success;
            if (match.Groups["index"].Success)
            {
                matchValue = int.Parse(match.Groups["index"].Value);
            }
            else if (match.Groups["tagNo"].Success)
            {
                matchValue = match.Groups["tagNo"].Value;
            }
            return true;
        }
    }
}
