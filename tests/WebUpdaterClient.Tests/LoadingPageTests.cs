/*
 * Checks the HTML built for the loading page by both launchers: the newer one puts the CSS in a
 * style block inside the head and the markup in the body with no script, and the older one appends
 * the script after the body.
 */
using Xunit;

namespace WebUpdaterClient.Tests
{
    public class LoadingPageTests
    {
        private static readonly string NL = Environment.NewLine;

        [Fact]
        public void LoadingAnimationPutsStyleInHeadAndMarkupInBody()
        {
            WebUpdaterClient_Windows.WebPageParams page = WebUpdaterClient_Windows.WebPagesModel.WebPages[0];
            string html = page.CreatePage();

            // Parts are joined with Environment.NewLine, so the expected text uses the same
            // separator.
            int style = html.IndexOf("<style>" + NL + page.CSS + NL + "</style>", StringComparison.Ordinal);
            Assert.InRange(style, html.IndexOf("<head>", StringComparison.Ordinal), html.IndexOf("</head>", StringComparison.Ordinal));
            Assert.Contains("<body>" + NL + page.HTML_Body + NL + "</body>", html);
            Assert.DoesNotContain("<script>", html);
        }

        [Fact]
        public void OlderLauncherPutsScriptAfterBody()
        {
            string html = new DebianWebUpdaterClient_Windows.WebPageParams(html_Body: "<p>wait</p>", js: "spin();").CreatePage();

            Assert.EndsWith("<body>" + NL + "<p>wait</p>" + NL + "</body>" + NL + "<script>" + NL + "spin();" + NL + "</script>" + NL + "</html>" + NL, html);
        }
    }
}
