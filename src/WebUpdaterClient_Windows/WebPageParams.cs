/*
 * Builds one HTML page as text from separately held head markup, body markup, CSS and JavaScript.
 * The style block goes inside the head and the script block after the body; each is written only
 * when its text is non-empty. The Comment value is stored but never written into the page.
 */
using System.Text;

namespace WebUpdaterClient_Windows
{
    public class WebPageParams
    {
        public string HTML_Head { get; set; }
        public string HTML_Body { get; set; }
        public string CSS { get; set; }
        public string JS { get; set; }
        public string Comment { get; set; }
        
        /// <summary>
        /// The head and body strings are copied in verbatim, with no escaping. Null or empty values
        /// still produce an empty line between the tags. Example: CSS "p{}" and an empty JS give a
        /// single style block and no script element.
        /// </summary>
        public string CreatePage()
        {
            StringBuilder sbBuilder = new StringBuilder();

            sbBuilder.AppendLine("<!DOCTYPE html>");
            sbBuilder.AppendLine("<html>");

            #region Head
            sbBuilder.AppendLine("<head>");
            sbBuilder.AppendLine(HTML_Head);

            // CSS
            if (!string.IsNullOrEmpty(CSS))
            {
                sbBuilder.AppendLine("<style>");
                sbBuilder.AppendLine(CSS);
                sbBuilder.AppendLine("</style>");
            }

            sbBuilder.AppendLine("</head>");
            #endregion

            #region Body
            sbBuilder.AppendLine("<body>");
            sbBuilder.AppendLine(HTML_Body);
            sbBuilder.AppendLine("</body>");
            #endregion

            #region JS code
            // JS
            if (!string.IsNullOrEmpty(JS))
            {
                sbBuilder.AppendLine("<script>");
                sbBuilder.AppendLine(JS);
                sbBuilder.AppendLine("</script>");
            }
            #endregion
            
            sbBuilder.AppendLine("</html>");

            return sbBuilder.ToString();
        }

        /// <summary>
        /// Every parameter defaults to an empty string, so a page built with no arguments is the
        /// bare document skeleton.
        /// </summary>
        public WebPageParams(string html_Head = "", string html_Body = "", string css = "", string js = "", string comment = "")
        {
            HTML_Head = html_Head;
            HTML_Body = html_Body;
            CSS = css;
            JS = js;
            Comment = comment;
        }
    }
}
