// Stand-in for the maker's purchasing library's string resources
// (PmdConverter.Purchasing.Localization.Strings): only the culture they follow.
using System.Globalization;

namespace PmdConverter.Purchasing.Localization;

/// <summary>The purchasing library's UI strings.</summary>
public static class Strings
{
    /// <summary>Culture the purchase dialogs' strings follow; null follows the UI thread's culture.</summary>
    public static CultureInfo? Culture { get; set; }
}
