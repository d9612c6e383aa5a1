using System;

namespace NorraTia.App.Infrastructure;

/// <summary>Sizes, counts and durations as the views show them.</summary>
public static class Format
{
    public static string Bytes(long bytes)
    {
        // These are binary units, so 1,572,864 bytes gives "1.5 MB". Negative sizes fall through
        // to the byte form. F1 follows the current culture.
        if (bytes >= 1L << 30) return (bytes / 1024d / 1024 / 1024).ToString("F1") + " GB";
        if (bytes >= 1L << 20) return (bytes / 1024d / 1024).ToString("F1") + " MB";
        if (bytes >= 1L << 10) return (bytes / 1024d).ToString("F1") + " KB";
        return bytes + " B";
    }

    /// <summary>"1 crash", "3 crashes", "2 categories"; an explicit plural wins.</summary>
    public static string Count(int n, string singular, string? plural = null)
    {
        // N0 adds group separators, so Count(12345, "crash") gives "12,345 crashes".
        return $"{n:N0} {(n == 1 ? singular : plural ?? Plural(singular))}";
    }

    private static string Plural(string word)
    {
        // "box" becomes "boxes" and "bus" becomes "buses".
        if (word.EndsWith("s") || word.EndsWith("sh") || word.EndsWith("ch") || word.EndsWith("x"))
            return word + "es";
        // "category" becomes "categories", while "day" becomes "days" because of its vowel.
        if (word.Length > 1 && word.EndsWith("y") && "aeiou".IndexOf(word[^2]) < 0)
            return word[..^1] + "ies";
        return word + "s";
    }

    public static string Duration(TimeSpan span)
    {
        // 0.4 s gives "400 ms", 75 s gives "1 min 15 s", and 3,700 s gives "1 h 1 min".
        if (span.TotalSeconds < 1) return $"{span.TotalMilliseconds:0} ms";
        if (span.TotalMinutes < 1) return $"{span.TotalSeconds:0.0} s";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} min {span.Seconds} s";
        return $"{(int)span.TotalHours} h {span.Minutes} min";
    }

    public static string Truncate(string text, int max)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= max) return text;
        // The ellipsis counts toward max, so Truncate("abcdef", 4) gives "abc…". Null and empty
        // are returned unchanged.
        return text.Substring(0, Math.Max(0, max - 1)) + "…";
    }
}
