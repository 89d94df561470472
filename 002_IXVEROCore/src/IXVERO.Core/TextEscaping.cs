namespace IXVERO.Core;

/// <summary>
/// Escapes the ampersand and the angle brackets, so that arbitrary text can be
/// embedded in XML markup.
/// </summary>
public static class TextEscaping
{
    /// <summary>
    /// The ampersand is replaced first; otherwise the "&amp;" inside "&amp;lt;" and "&amp;gt;"
    /// would be escaped a second time.
    /// </summary>
    public static string Escape(string? text)
        => (text ?? string.Empty)
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");
}
