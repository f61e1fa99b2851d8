using System.Net;

namespace BudgieBackupSysTray.PhoneUpload
{
    /// <summary>
    /// The two HTML pages a phone sees. Styles come from /m.css and the upload script from /m.js
    /// (the page's CSP allows no inline script); the script looks for the ids files, list and summary.
    /// </summary>
    internal static class UploadPage
    {
        private const string Head =
            "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
            "<title>Budgie Backup - Send to PC</title><link rel=\"stylesheet\" href=\"/m.css\"></head>";

        public static string Shell() =>
            Head + "<body><div class=\"brand\">Budgie Backup</div>" +
            "<header><h1>Send photos &amp; videos to this PC</h1>" +
            "<p>Files already on the PC are skipped, so choosing the same ones again is safe.</p></header>" +
            "<main><section class=\"picker\">" +
            "<label class=\"choose\">Choose photos &amp; videos" +
            "<input type=\"file\" id=\"files\" multiple accept=\"image/*,video/*\"></label>" +
            "<p class=\"summary\" id=\"summary\">Nothing sent yet.</p></section>" +
            "<section class=\"listwrap\"><div class=\"list\" id=\"list\"></div></section></main>" +
            "<footer><a href=\"/logout\">Sign out</a></footer>" +
            "<script src=\"/m.js\"></script></body></html>";

        public static string Login(string? error) =>
            Head + "<body><div class=\"gate\"><form class=\"card\" method=\"post\" action=\"/login\">" +
            "<h1>Budgie Backup</h1><p class=\"sub\">Send photos &amp; videos to this PC</p>" +
            (string.IsNullOrEmpty(error) ? "" : "<p class=\"err\">" + WebUtility.HtmlEncode(error) + "</p>") +
            "<label for=\"p\">Code shown on the PC</label>" +
            "<input id=\"p\" name=\"p\" type=\"text\" inputmode=\"numeric\" autocomplete=\"one-time-code\" maxlength=\"6\" autofocus>" +
            "<button type=\"submit\">Sign in</button>" +
            "<p class=\"hint\">The code is on the Sync iPhone Photos window of Budgie Backup.</p>" +
            "</form></div></body></html>";
    }
}
