// Stand-in for the Textile formatting library (namespace Textile) that the project links to: only the member
// the project calls.
using System.Text;
using System.Text.RegularExpressions;

namespace Textile
{
    public static class TextileFormatter
    {
        private static readonly Regex Image = new Regex(@"!([^\s!()]+)(?:\(([^)]*)\))?!");
        private static readonly Regex Link = new Regex("\"([^\"\\n]+)\":([^\\s<\"']+?)(?=[.,;:!?)]?(?:\\s|$|<))");
        private static readonly Regex Strong = new Regex(@"(?<![\w*])\*(?=\S)(.+?)(?<=\S)\*(?![\w*])");
        private static readonly Regex Emphasis = new Regex(@"(?<![\w_])_(?=\S)(.+?)(?<=\S)_(?![\w_])");

        /// <summary>Turns inline Textile into HTML: *strong*, _emphasis_, "text":url, !image! or !image(alt)!, paragraphs.</summary>
        public static string FormatString(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            StringBuilder html = new StringBuilder();
            foreach (string paragraph in Regex.Split(input.Replace("\r\n", "\n").Trim(), @"\n\s*\n"))
            {
                string text = Image.Replace(paragraph, "<img src=\"$1\" alt=\"$2\" />");
                text = Link.Replace(text, "<a href=\"$2\">$1</a>");
                text = Strong.Replace(text, "<strong>$1</strong>");
                text = Emphasis.Replace(text, "<em>$1</em>");
                html.Append("<p>").Append(text.Replace("\n", "<br />")).Append("</p>");
            }
            return html.ToString();
        }
    }
}
