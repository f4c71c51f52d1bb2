namespace DravaLix.Sidecar.Parsing;

/// <summary>String utilities for analysis output.</summary>
internal static class StringExtensions
{
    /// <summary>Truncates a string to max characters, appending "…" if truncated.</summary>
    public static string Truncate(this string s, int max) =>
        s.Length > max ? s[..max] + "…" : s;
}
