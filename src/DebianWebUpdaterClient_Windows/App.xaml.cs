/*
 * Holds the WPF application class and a small builder that assembles a complete HTML page from
 * separately stored head, body, style and script text. CreatePage writes the parts in fixed
 * document order, wrapping CSS in a style block inside the head and JS in a script block after the
 * body.
 */
using System.Windows;

namespace DebianWebUpdaterClient_Windows
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

    }
    public class WebPageParams
    {
        public string HTML_Head { get; set; }
        public string HTML_Body { get; set; }
        public string CSS { get; set; }
        public string JS { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Head and body text are written even when empty, while the style and script blocks are
        /// skipped for null or empty text; Comment is stored but never written into the page.
        /// </summary>
        public string CreatePage()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html>");
            sb.AppendLine("<head>");
            sb.AppendLine(HTML_Head);

            if (!string.IsNullOrEmpty(CSS))
            {
                sb.AppendLine("<style>");
                sb.AppendLine(CSS);
                sb.AppendLine("</style>");
            }

            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine(HTML_Body);
            sb.AppendLine("</body>");

            if (!string.IsNullOrEmpty(JS))
            {
                sb.AppendLine("<script>");
                sb.AppendLine(JS);
                sb.AppendLine("</script>");
            }

            sb.AppendLine("</html>");
            return sb.ToString();
        }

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
