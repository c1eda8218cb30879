/*
 * Builds highlighted text in a TextBlock. Append splits the string around regex matches and adds
 * plain runs between styled ones. In normal mode 【...】 spans turn bold and clock times use the
 * digit font; in pairing mode only the code after 连接码： is styled.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ScreenNotice
{
    static class ScreenFonts
    {
        /// <summary>
        /// An embedded font from the assembly's Fonts folder, with two system families as
        /// fallbacks.
        /// </summary>
        internal static readonly FontFamily Chinese = new FontFamily(new Uri("pack://application:,,,/ScreenNotice;component/"), "./Fonts/#Seedra Sans CN, Microsoft YaHei UI, Microsoft YaHei");
        internal static readonly FontFamily Digits = new FontFamily("Segoe UI");
        /// <summary>
        /// A bracketed span of 1 to 40 characters without a newline, or a time such as 8:30 or
        /// 12：05:00 that is not part of a longer digit run.
        /// </summary>
        static readonly Regex Highlight = new Regex(@"【[^】\n]{1,40}】|(?<!\d)\d{1,2}[:：]\d{2}(?::\d{2})?(?!\d)");
        static readonly Regex PairCode = new Regex(@"(?<=连接码：)\d{6,8}(?!\d)");

        internal static void Append(TextBlock block, string text, bool pairing = false)
        {
            int offset = 0;
            foreach (Match match in (pairing ? PairCode : Highlight).Matches(text))
            {
                if (match.Index > offset) block.Inlines.Add(new Run(text.Substring(offset, match.Index - offset)));
                var run = new Run(match.Value);
                // A match starting with 【 turns bold. Anything else is a time or a pairing code,
                // and gets the digit font in semibold.
                if (match.Value[0] == '【') run.FontWeight = System.Windows.FontWeights.Bold;
                else
                {
                    run.FontFamily = Digits;
                    run.FontWeight = System.Windows.FontWeights.SemiBold;
                }
                block.Inlines.Add(run);
                offset = match.Index + match.Length;
            }
            if (offset < text.Length) block.Inlines.Add(new Run(text.Substring(offset)));
        }
    }
}
