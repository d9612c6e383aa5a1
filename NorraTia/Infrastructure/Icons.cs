namespace NorraTia.App.Infrastructure;

/// <summary>Glyphs of the IconFont used from code.</summary>
public static class Icons
{
    /// <summary>A stage that has not run yet.</summary>
    public const string Arrow = "\uE76C";
}
