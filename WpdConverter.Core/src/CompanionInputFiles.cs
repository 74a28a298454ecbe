namespace WpdConverter.Core.Conversion;

/// <summary>
/// Files that only accompany another document and are never converted on their own.
/// </summary>
internal static class CompanionInputFiles
{
    private static readonly HashSet<string> CompanionExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".fmt", ".fm3", ".all", // spreadsheet formatting companions (SpreadsheetCompanionFiles)
        ".sty", // Ami Pro style sheets
    };

    public static bool IsCompanionOnly(string path) =>
        !string.IsNullOrWhiteSpace(path) && CompanionExtensions.Contains(Path.GetExtension(path));
}
