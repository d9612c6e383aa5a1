/*
 * Builds report HTML as plain strings. Facts, Table and Section each produce a fragment, and Wrap
 * places the assembled body inside a complete page with the base stylesheet.
 */
using System.Net;
using System.Text;

namespace NorraTia;

/// <summary>Builds the self-contained HTML reports the screens save: facts, tables and sections in one page.</summary>
public static class HtmlReport
{
    /// <summary>
    /// The only styling the page gets. The ok, warn and bad classes are defined here, but no method
    /// in this class applies them.
    /// </summary>
    private const string BaseStyle =
        "body{font-family:'Segoe UI',sans-serif;margin:32px;color:#1f2937;background:#fff}" +
        "h1{font-size:24px;margin:0 0 4px}h2{font-size:18px;margin:28px 0 10px;border-bottom:1px solid #e5e7eb;padding-bottom:4px}" +
        ".meta{color:#6b7280;margin:0 0 16px}" +
        "table{border-collapse:collapse;width:100%;font-size:13px}" +
        "th,td{text-align:left;padding:6px 10px;border-bottom:1px solid #e5e7eb;vertical-align:top}" +
        "th{background:#f3f4f6;font-weight:600}" +
        "dl.facts{display:grid;grid-template-columns:max-content 1fr;gap:4px 16px;font-size:13px}" +
        "dl.facts dt{color:#6b7280}dl.facts dd{margin:0}" +
        ".ok{color:#15803d}.warn{color:#b45309}.bad{color:#b91c1c}";

    /// <summary>
    /// Null becomes an empty string, so callers can pass missing values directly.
    /// </summary>
    public static string Escape(string? text) => WebUtility.HtmlEncode(text ?? "");

    /// <summary>Label/value pairs; an empty value shows as a dash.</summary>
    public static string Facts(params (string Label, string? Value)[] facts)
    {
        // Labels and values are escaped, so text containing < or & shows as written.
        var sb = new StringBuilder("<dl class=\"facts\">");
        foreach (var (label, value) in facts)
            sb.Append("<dt>").Append(Escape(label)).Append("</dt><dd>")
              .Append(string.IsNullOrEmpty(value) ? "—" : Escape(value)).Append("</dd>");
        return sb.Append("</dl>").ToString();
    }

    /// <summary>
    /// The title is escaped, but bodyHtml is inserted as is. It must already be HTML, such as Facts
    /// or Table output.
    /// </summary>
    public static string Section(string title, string bodyHtml) =>
        "<section><h2>" + Escape(title) + "</h2>" + bodyHtml + "</section>";

    /// <summary>
    /// Every header and cell is escaped. Rows are neither padded nor cut to match the number of
    /// headers.
    /// </summary>
    public static string Table(string[] headers, string[][] rows)
    {
        var sb = new StringBuilder("<table><thead><tr>");
        foreach (var h in headers) sb.Append("<th>").Append(Escape(h)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        foreach (var row in rows)
        {
            sb.Append("<tr>");
            foreach (var cell in row) sb.Append("<td>").Append(Escape(cell)).Append("</td>");
            sb.Append("</tr>");
        }
        return sb.Append("</tbody></table>").ToString();
    }

    /// <summary>The whole page: title, when and where it was made, the body, and any extra CSS.</summary>
    public static string Wrap(string title, string bodyHtml, string extraStyle = "") =>
        "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>" + Escape(title) + "</title>" +
        "<style>" + BaseStyle + extraStyle + "</style></head><body>" +
        "<h1>" + Escape(title) + "</h1><p class=\"meta\">" + Escape(Environment.MachineName + " · " + DateTime.Now.ToString("f")) + "</p>" +
        bodyHtml + "</body></html>";
}
