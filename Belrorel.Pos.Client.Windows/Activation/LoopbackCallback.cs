namespace Belrorel.Pos.Client.Windows.Activation;

public sealed record LoopbackCallback(bool IsCallback, string? Code, string? State, string? Error)
{
    public static readonly LoopbackCallback NotCallback = new(false, null, null, null);

    public static readonly byte[] NotFound = System.Text.Encoding.ASCII.GetBytes(
        "HTTP/1.1 404 Not Found\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");

    /// <summary>
    /// Parses an HTTP request line (e.g. "GET /auth/callback?code=…&amp;state=… HTTP/1.1").
    /// The first occurrence of each parameter wins, so an injected duplicate key can never
    /// override the value.
    /// </summary>
    public static LoopbackCallback Parse(string rawRequest)
    {
        if (string.IsNullOrEmpty(rawRequest)) return NotCallback;

        var firstLine = rawRequest.IndexOf('\n');
        var parts = (firstLine < 0 ? rawRequest : rawRequest[..firstLine])
            .Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || parts[0] != "GET") return NotCallback;

        var target = parts[1];
        var queryStart = target.IndexOf('?');
        var path = queryStart < 0 ? target : target[..queryStart];
        if (!string.Equals(path, BelrorelAuthOptions.CallbackPath, StringComparison.Ordinal)) return NotCallback;

        string? code = null, state = null, error = null;
        if (queryStart >= 0)
        {
            foreach (var pair in target[(queryStart + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var key = Decode(eq < 0 ? pair : pair[..eq]);
                var value = eq < 0 ? string.Empty : Decode(pair[(eq + 1)..]);
                switch (key)
                {
                    case "code" when code is null: code = value; break;
                    case "state" when state is null: state = value; break;
                    case "error" when error is null: error = value; break;
                }
            }
        }

        return new LoopbackCallback(true, NullIfEmpty(code), NullIfEmpty(state), NullIfEmpty(error));
    }

    public static byte[] Page(string heading, string body)
    {
        var html = $"<!doctype html><html><head><meta charset=\"utf-8\"><title>DalteVex</title><style>" +
                   $"body{{font-family:Segoe UI,Arial,sans-serif;background:#FAFAFA;color:#222;" +
                   $"display:flex;align-items:center;justify-content:center;height:100vh;margin:0}}" +
                   $"div{{max-width:420px;text-align:center}}h1{{font-size:20px}}p{{color:#666}}" +
                   $"</style></head><body><div><h1>{System.Net.WebUtility.HtmlEncode(heading)}</h1>" +
                   $"<p>{System.Net.WebUtility.HtmlEncode(body)}</p></div></body></html>";
        var bodyBytes = System.Text.Encoding.UTF8.GetBytes(html);
        var head = System.Text.Encoding.ASCII.GetBytes(
            $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nConnection: close\r\n" +
            $"Cache-Control: no-store\r\nContent-Length: {bodyBytes.Length}\r\n\r\n");
        return [.. head, .. bodyBytes];
    }

    private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
