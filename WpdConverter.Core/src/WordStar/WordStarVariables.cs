/*
 * Replaces the predefined variables &@&, &!&, &\& and &#&, each optionally carrying a slash and up
 * to eight non-space characters before the closing &, with the current-culture short date, the
 * short time, the source file name or the page text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace WpdConverter.Core.Conversion.WordStar;

internal static class WordStarVariables
{
    private static readonly Regex Predefined = new(
        @"&(?<name>[@!\\#])(?:/[^&\s]{0,8})?&",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Running lines get a literal # for the page variable instead of a number.
    /// </summary>
    public static string ResolveRunningLine(string text, string? sourcePath, DateTime now) =>
        Resolve(text, sourcePath, now, page: "#");

    public static string ResolveText(string text, string? sourcePath, DateTime now, int page) =>
        Resolve(text, sourcePath, now, page.ToString(CultureInfo.InvariantCulture));

    private static string Resolve(string text, string? sourcePath, DateTime now, string page)
    {
        // Text without an & is returned as is without running the regex; otherwise "Page &#&" with
        // page 3 becomes "Page 3", and a null or empty sourcePath turns &\& into an empty string.
        if (!text.Contains('&', StringComparison.Ordinal))
            return text;

        return Predefined.Replace(text, match =>
        {
            string name = match.Groups["name"].Value;
            return name switch
            {
                "@" => now.ToString("d", CultureInfo.CurrentCulture),
                "!" => now.ToString("t", CultureInfo.CurrentCulture),
                "\\" => string.IsNullOrEmpty(sourcePath)
                    ? ""
                    : Path.GetFileName(sourcePath),
                "#" => page,
                _ => match.Value,
            };
        });
    }
}
