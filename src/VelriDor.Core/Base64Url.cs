namespace VelriDor.Core;

/// <summary>Unpadded base64url (RFC 4648 §5), the text form of ids, salts and wrapped keys.</summary>
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Null when the text is not base64url.</summary>
    public static byte[]? Decode(string text)
    {
        if (text.Length % 4 == 1 || text.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))) return null;
        var b64 = text.Replace('-', '+').Replace('_', '/');
        try { return Convert.FromBase64String(b64 + new string('=', (4 - b64.Length % 4) % 4)); }
        catch (FormatException) { return null; }
    }
}
