using System.Text.RegularExpressions;
using System.Web;

namespace Dorvetra.IntegrationAgent.Helpers
{
    /// <summary>
    /// Turns an HTML mail body into plain text: scripts and styles go, line breaks and block ends
    /// become new lines, other tags go and entities are decoded.
    /// </summary>
    public class HtmlToText
    {
        public string ConvertHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
                return html;

            var text = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"\s*[\r\n]+\s*", " ");
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|tr|li|h[1-6])\s*>", "\r\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]*>", "");
            return HttpUtility.HtmlDecode(text).Trim();
        }
    }
}
