using System.Globalization;

namespace WordStarConverter.App.Localization;

/// <summary>
/// The app's UI strings.
/// </summary>
internal static class Strings
{
    /// <summary>
    /// The UI culture the user chose for the app; null until one is chosen, so callers fall back
    /// to the system's UI culture.
    /// </summary>
    public static CultureInfo? Culture { get; set; }
}
