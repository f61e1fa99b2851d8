/*
 * Builds the HTML, stylesheet and script of the read-only progress page as strings. Shell wraps
 * the current Fragment in the page frame with links to /m.css and /m.js. The script then
 * re-fetches /fragment every three seconds, replaces the content of #live and goes back to / on a
 * 401. Login renders the code form that posts field p to /login.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace RunBudgieBackupFile;

/// <summary>
/// The remote monitor's pages. The live page is the shell around one fragment; /m.js fetches
/// /fragment every few seconds and swaps it into #live (the page's CSP allows no inline script).
/// Every value from the snapshot is HTML-encoded.
/// </summary>
internal static class RemoteMonitorPage
{
    /// <summary>
    /// Served as /m.css through the link in Head. The dark-mode block overrides only the colour
    /// variables, so every rule follows both themes.
    /// </summary>
    public const string Css =
        ":root{--bg:#f4f5f7;--card:#fff;--ink:#16181d;--muted:#5c6270;--line:#e2e5ea;--run:#1b8fc6;--ok:#2ba13c;--bad:#b42318;--track:#dfe3e8}\n" +
        "@media (prefers-color-scheme: dark){:root{--bg:#121418;--card:#1b1e24;--ink:#eef0f4;--muted:#a3aab8;--line:#2a2f38;--track:#2a2f38;--run:#4db6e6}}\n" +
        "*{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--ink);font:16px/1.45 -apple-system,\"Segoe UI\",Roboto,system-ui,sans-serif}\n" +
        "main{max-width:640px;margin:0 auto;padding:14px 18px 32px}h1{font-size:20px;margin:0}.muted{color:var(--muted);font-size:13px}\n" +
        "section{background:var(--card);border:1px solid var(--line);border-radius:14px;padding:16px;margin:14px 0}\n" +
        ".state{font-weight:650}.bar{height:12px;background:var(--track);border-radius:6px;overflow:hidden;margin:10px 0}.bar span{display:block;height:100%;background:var(--run)}\n" +
        ".grid{display:grid;grid-template-columns:auto 1fr;gap:4px 14px;font-size:14px}.grid dt{color:var(--muted)}.grid dd{margin:0}\n" +
        "ol{margin:0;padding-left:22px;font-size:14px}li span{color:var(--muted)}\n" +
        ".gate{display:flex;align-items:center;justify-content:center;min-height:100vh;padding:18px}.card{background:var(--card);border:1px solid var(--line);border-radius:16px;padding:26px 22px;width:100%;max-width:380px}\n" +
        ".card input{width:100%;padding:14px;font-size:28px;letter-spacing:.35em;text-align:center;border:1px solid var(--line);border-radius:10px}\n" +
        ".card button{width:100%;margin-top:14px;padding:14px;font-size:16px;border:0;border-radius:10px;background:var(--run);color:#fff}\n" +
        ".err{background:rgba(180,35,24,.12);color:var(--bad);border-radius:10px;padding:10px 12px;font-size:14px}";

    /// <summary>
    /// The next poll is scheduled only after the previous fetch settles, whether it succeeded or
    /// failed, so requests never overlap. A non-OK answer other than 401 leaves the last fragment
    /// on screen.
    /// </summary>
    public const string Js =
        "(function () {\n" +
        "  var live = document.getElementById('live');\n" +
        "  if (!live) return;\n" +
        "  function poll() {\n" +
        "    fetch('/fragment', { credentials: 'same-origin', cache: 'no-store' })\n" +
        "      .then(function (r) { if (r.status === 401) { window.location.href = '/'; return null; } return r.ok ? r.text() : null; })\n" +
        "      .then(function (html) { if (html !== null) live.innerHTML = html; })\n" +
        "      .catch(function () { })\n" +
        "      .then(function () { setTimeout(poll, 3000); });\n" +
        "  }\n" +
        "  setTimeout(poll, 3000);\n" +
        "})();";

    /// <summary>
    /// Null becomes an empty string, so snapshot fields can be passed in directly.
    /// </summary>
    private static string Html(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static string Head(string title) =>
        "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
        "<title>" + Html(title) + "</title><link rel=\"stylesheet\" href=\"/m.css\"></head>";

    /// <summary>
    /// The first fragment is embedded in the page, so data is visible before the script's first
    /// poll three seconds later.
    /// </summary>
    public static string Shell(RemoteMonitorSnapshot s) =>
        Head("Budgie Backup - " + s.BackupName) +
        "<body><main><h1>" + Html(s.BackupName) + "</h1><p class=\"muted\">Budgie Backup " + Html(s.AppVersion) +
        " - read-only progress page</p><div id=\"live\">" + Fragment(s) + "</div>" +
        "<p class=\"muted\"><a href=\"/logout\">Sign out</a></p></main><script src=\"/m.js\"></script></body></html>";

    public static string Fragment(RemoteMonitorSnapshot s)
    {
        var sb = new StringBuilder();
        // The percentage is clamped to 0..100 for both the text and the bar width: 130 shows 100%
        // with a full bar, and -5 shows 0%.
        int pct = Math.Max(0, Math.Min(100, s.PercentComplete));
        sb.Append("<section><div class=\"state\">").Append(Html(s.State)).Append(" - ")
          .Append(pct.ToString(CultureInfo.InvariantCulture)).Append("%</div>")
          .Append("<div class=\"bar\"><span style=\"width:").Append(pct.ToString(CultureInfo.InvariantCulture)).Append("%\"></span></div>")
          .Append("<div>").Append(Html(s.Headline)).Append("</div>");
        // The detail and status lines are left out when empty rather than drawn as blank rows.
        if (s.Detail.Length > 0) sb.Append("<div class=\"muted\">").Append(Html(s.Detail)).Append("</div>");
        if (s.StatusLine.Length > 0) sb.Append("<div class=\"muted\">").Append(Html(s.StatusLine)).Append("</div>");
        sb.Append("</section><section><dl class=\"grid\">");
        // Only the value is encoded here; the captions passed in are fixed literals.
        void Row(string caption, string value) => sb.Append("<dt>").Append(caption).Append("</dt><dd>").Append(Html(value)).Append("</dd>");
        if (s.PhaseText.Length > 0) Row("Phase", s.PhaseText);
        // The scope is added in brackets when present, so "5 min" with scope "this step" reads "5
        // min (this step)".
        Row("Time left", s.EtaScope.Length > 0 ? s.EtaText + " (" + s.EtaScope + ")" : s.EtaText);
        Row("Elapsed", s.ElapsedText);
        Row("Copied", s.CopiedText);
        Row("Files", s.FilesText);
        Row("Speed", s.SpeedText);
        Row("Errors", s.ErrorsText);
        Row("Steps", s.StepsDone.ToString(CultureInfo.InvariantCulture) + " of " + s.StepsTotal.ToString(CultureInfo.InvariantCulture));
        Row("Finished steps", s.CompletedFilesText + " files, " + s.CompletedDirsText + " folders, " + s.CompletedBytesText);
        sb.Append("</dl></section>");
        if (s.Steps.Count > 0)
        {
            sb.Append("<section><ol>");
            // Each item's value attribute sets its number to step.Index, so a partial list keeps
            // the backup's own step numbers.
            foreach (var step in s.Steps)
                sb.Append("<li value=\"").Append(step.Index.ToString(CultureInfo.InvariantCulture)).Append("\">")
                  .Append(Html(step.Name)).Append(" <span>").Append(Html(step.Status)).Append("</span></li>");
            sb.Append("</ol></section>");
        }
        // ToLocalTime runs on the backup computer, so the time shown is in that machine's zone,
        // not the phone's.
        sb.Append("<p class=\"muted\">").Append(s.Finished ? "The backup is over. " : "")
          .Append("Updated ").Append(Html(s.UpdatedUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture))).Append("</p>");
        return sb.ToString();
    }

    /// <summary>
    /// A given error is encoded and shown above the input. maxlength 6 and the numeric inputmode
    /// fit the six-digit code, which the form posts to /login as field p.
    /// </summary>
    public static string Login(RemoteMonitorSnapshot s, string? error) =>
        Head("Budgie Backup - sign in") +
        "<body><div class=\"gate\"><form class=\"card\" method=\"post\" action=\"/login\">" +
        "<h1>Budgie Backup</h1><p class=\"muted\">Watch " + Html(s.BackupName.Length > 0 ? s.BackupName : "this backup") + "</p>" +
        (string.IsNullOrEmpty(error) ? "" : "<p class=\"err\">" + Html(error) + "</p>") +
        "<input name=\"p\" type=\"text\" inputmode=\"numeric\" autocomplete=\"one-time-code\" maxlength=\"6\" autofocus aria-label=\"Code\">" +
        "<button type=\"submit\">Sign in</button>" +
        "<p class=\"muted\">The code is on the backup computer's screen, next to the address.</p></form></div></body></html>";
}
