namespace SoldeRio;

internal static class SipDiagnosticFormatter
{
    /// <summary>
    /// A SIP body on one line for the diagnostics log: its non-empty lines trimmed and joined with
    /// " | ", e.g. "SIP/2.0 200 OK\r\n" becomes "SIP/2.0 200 OK".
    /// </summary>
    public static string FormatBody(string? body) =>
        string.IsNullOrWhiteSpace(body)
            ? "(leer)"
            : string.Join(" | ", body.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}
