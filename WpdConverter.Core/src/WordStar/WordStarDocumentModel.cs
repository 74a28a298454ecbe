/*
 * Converts WordStar layout measures between twips, 1/1800-inch motion units, character columns and
 * inches, and parses dot-command arguments that carry unit suffixes or ODD/EVEN prefixes. It also
 * defines the immutable model the converter fills: a document holds a page setup, paragraphs,
 * notes, running header and footer lines and table-of-contents entries, and most of these carry
 * lists of runs. WordStarPageSetup keeps margins as columns and lines and turns them into PDF
 * twips in ToPdfPageSetup. WordStarStyle is the mutable character state that is cloned, compared
 * and snapshotted into runs through ToRun.
 */
using System.Globalization;

namespace WpdConverter.Core.Conversion.WordStar;

/// <summary>
/// Shared paper, margin, and unit conversions for WordStar layout tags.
/// </summary>
internal static class WordStarMeasurements
{
    public const int TwipsPerInch = 1440;
    public const int HmiPerInch = 1800; // 1/1800" horizontal motion units

    /// <summary>
    /// Scales by 1440/1800 = 0.8 and rounds, so 900 units give 720 twips; zero or negative input
    /// gives 0.
    /// </summary>
    public static int HmiToTwips(int hmi) =>
        hmi <= 0 ? 0 : (int)Math.Round(hmi * (double)TwipsPerInch / HmiPerInch);

    /// <summary>
    /// Body indent from a paper left margin / right margin (edge distances from each paper side).
    /// </summary>
    public static int LeftMarginEdgeToIndentTwips(int leftEdgeTwips, int pageLeftMarginTwips) =>
        Math.Max(0, leftEdgeTwips - pageLeftMarginTwips);

    /// <summary>
    /// The right indent is the space between the page's right margin and the edge position, clamped
    /// at zero: width 12240, margin 1440 and edge 10080 give 720.
    /// </summary>
    public static int RightMarginEdgeToIndentTwips(int rightEdgeTwips, int pageWidthTwips, int pageRightMarginTwips) =>
        Math.Max(0, pageWidthTwips - pageRightMarginTwips - rightEdgeTwips);

    public static int ColumnsToTwips(double columns, double charactersPerInch)
    {
        // A non-positive pitch falls back to 10 cpi, so 15 columns at 12 cpi give 15 / 12 * 1440 =
        // 1800 twips.
        var cpi = charactersPerInch > 0 ? charactersPerInch : 10;
        return (int)Math.Round(columns / cpi * TwipsPerInch);
    }

    /// <summary>Accepts inch measures like 1.5" or 2 cm.</summary>
    public static bool TryParseInches(string token, out double inches)
    {
        inches = 0;
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // Trailing list separators are dropped so tokens split from a comma or semicolon list
        // still parse.
        var trimmed = token.Trim().TrimEnd(',', ';');
        if (trimmed.Length == 0)
        {
            return false;
        }

        // Suffixes are matched case-insensitively against the uppercased copy, but the slice is
        // taken from the original text.
        var upper = trimmed.ToUpperInvariant();
        double multiplier = 1;
        if (upper.EndsWith("CM", StringComparison.Ordinal))
        {
            multiplier = 1d / 2.54d;
            trimmed = trimmed[..^2];
        }
        else if (upper.EndsWith("MM", StringComparison.Ordinal))
        {
            multiplier = 1d / 25.4d;
            trimmed = trimmed[..^2];
        }
        else if (upper.EndsWith("IN", StringComparison.Ordinal))
        {
            trimmed = trimmed[..^2];
        }
        else if (upper.EndsWith("PT", StringComparison.Ordinal) ||
                 upper.EndsWith("PM", StringComparison.Ordinal))
        {
            multiplier = 1d / 72d;
            trimmed = trimmed[..^2];
        }
        else if (upper.EndsWith("P", StringComparison.Ordinal) && upper.Length > 1 &&
                 char.IsDigit(upper[^2]))
        {
            multiplier = 1d / 72d;
            trimmed = trimmed[..^1];
        }
        else if (trimmed.EndsWith('"') || trimmed.EndsWith('\''))
        {
            trimmed = trimmed[..^1];
        }
        else
        {
            // A bare number with no unit is rejected here, which lets TryParseColumnsOrInches read
            // it as a column count instead.
            return false;
        }

        trimmed = trimmed.Trim();
        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        // For example, "2.54cm" gives 2.54 / 2.54 = 1.0 in.
        inches = value * multiplier;
        // Values of 40 in or more, or negative values, return false even though the out value has
        // already been set.
        return inches >= 0 && inches < 40;
    }

    public static bool TryParseColumnsOrInches(
        string token,
        double charactersPerInch,
        out int columns,
        out double? inches)
    {
        columns = 0;
        inches = null;
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        if (TryParseInches(token, out var inchValue))
        {
            inches = inchValue;
            var cpi = charactersPerInch > 0 ? charactersPerInch : 10;
            // Inches become a 1-based column: 1 in at 10 cpi gives 10 + 1 = 11. This matches the
            // (column - 1) / cpi inverse in ToPdfPageSetup.
            columns = Math.Max(0, (int)Math.Round(inchValue * cpi) + 1);
            return true;
        }

        if (!double.TryParse(token.Trim().TrimEnd(',', ';'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var cols))
        {
            return false;
        }

        // A unitless number is rounded to whole columns, so "12.6" gives 13. A negative result
        // fails, but the out value still holds it.
        columns = (int)Math.Round(cols);
        return columns >= 0;
    }

    public static IEnumerable<string> Tokens(string? arg)
    {
        if (string.IsNullOrWhiteSpace(arg))
        {
            yield break;
        }

        // Commas, semicolons, spaces and tabs all separate tokens, and runs of separators give no
        // empty tokens.
        foreach (var token in arg.Split([',', ';', ' ', '\t'],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            yield return token.Trim();
        }
    }

    /// <summary>
    /// Removes a leading ODD or EVEN word, in any case, and reports it as the parity; otherwise the
    /// parity stays All. Blank input returns an empty string.
    /// </summary>
    public static string StripParityPrefix(string? arg, out WordStarPageParity parity)
    {
        parity = WordStarPageParity.All;
        if (string.IsNullOrWhiteSpace(arg))
        {
            return "";
        }

        var text = arg.Trim();
        if (StartsWithWord(text, "ODD", out var rest))
        {
            parity = WordStarPageParity.Odd;
            return rest;
        }

        if (StartsWithWord(text, "EVEN", out rest))
        {
            parity = WordStarPageParity.Even;
            return rest;
        }

        return text;
    }

    private static bool StartsWithWord(string text, string word, out string rest)
    {
        rest = text;
        if (text.Length < word.Length ||
            !text.StartsWith(word, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The prefix must be a whole word: "ODDS" is left alone, while "ODD 3" leaves "3".
        if (text.Length > word.Length && !char.IsWhiteSpace(text[word.Length]))
        {
            return false;
        }

        rest = text[word.Length..].Trim();
        return true;
    }
}

/// <summary>Structured output from the WordStar print converter.</summary>
public sealed class WordStarDocument
{
    public WordStarEra Era { get; init; }
    public WordStarPageSetup Page { get; init; } = WordStarPageSetup.Letter;
    public IReadOnlyList<WordStarParagraph> Paragraphs { get; init; } = Array.Empty<WordStarParagraph>();
    public IReadOnlyList<WordStarNote> Footnotes { get; init; } = Array.Empty<WordStarNote>();
    public IReadOnlyList<WordStarNote> Endnotes { get; init; } = Array.Empty<WordStarNote>();
    public IReadOnlyList<WordStarNote> Comments { get; init; } = Array.Empty<WordStarNote>();
    public IReadOnlyList<string> HeaderLines { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FooterLines { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> OddHeaderLines { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> EvenHeaderLines { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> OddFooterLines { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> EvenFooterLines { get; init; } = Array.Empty<string>();
    public string? HeaderText { get; init; }
    public string? FooterText { get; init; }
    public WordStarAlignment HeaderAlignment { get; init; }
    public WordStarAlignment FooterAlignment { get; init; }
    public WordStarRunningStyle? HeaderStyle { get; init; }
    public WordStarRunningStyle? FooterStyle { get; init; }
    public IReadOnlyList<WordStarTocEntry> TableOfContents { get; init; } = Array.Empty<WordStarTocEntry>();
    public IReadOnlyList<IReadOnlyList<WordStarTocEntry>> ExtraTablesOfContents { get; init; } = Array.Empty<IReadOnlyList<WordStarTocEntry>>();
    public IReadOnlyList<string> IndexEntries { get; init; } = Array.Empty<string>();
    public int FirstPageNumber { get; init; } = 1;
    /// <summary>From .OP HDR; replaces machine metadata in the file properties note.</summary>
    public string? HeaderNote { get; init; }
}

/// <summary>Running header/footer font (PDF only).</summary>
public sealed class WordStarRunningStyle
{
    public string? FontFamily { get; init; }
    public double? FontSizePt { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Underline { get; init; }
}

public sealed class WordStarNote
{
    public WordStarNoteKind Kind { get; init; }
    public int Number { get; init; }
    public string? Marker { get; init; } = "";
    public string Text { get; init; } = "";
    public IReadOnlyList<WordStarRun> Runs { get; init; } = Array.Empty<WordStarRun>();
}

public sealed record WordStarTocEntry
{
    public string Text { get; init; } = "";
    public IReadOnlyList<WordStarRun> Runs { get; init; } = Array.Empty<WordStarRun>();
    public int? PageNumber { get; init; }
    public WordStarAlignment Alignment { get; init; }
    public bool PageBreakBefore { get; init; }

    /// <summary>
    /// A page number is appended after a tab, so "Intro" on page 3 gives "Intro\t3".
    /// </summary>
    public override string ToString() =>
        PageNumber is { } p ? Text + "\t" + p.ToString(CultureInfo.InvariantCulture) : Text;
}

public sealed class WordStarTabStop
{
    public int PositionTwips { get; init; }
    public WordStarTabKind Kind { get; init; }
    public char? Leader { get; init; }
}

/// <summary>Paper, margins, and running header/footer defaults (the page size that every writer uses).</summary>
public sealed class WordStarPageSetup
{
    /// <summary>
    /// The defaults describe a 66-line page; ToPdfPageSetup counts 6 lines per inch, which matches
    /// the 11 in page height.
    /// </summary>
    public int PageLengthLines { get; init; } = 66;
    public int LeftMarginColumn { get; init; } = 1;
    public int RightMarginColumn { get; init; } = 65;
    public int TopMarginLines { get; init; } = 3;
    public int BottomMarginLines { get; init; } = 8;
    public int HeaderMarginLines { get; init; } = 2;
    public int FooterMarginLines { get; init; } = 2;
    public int LineSpacing { get; init; } = 1;
    public int ColumnCount { get; init; } = 1;
    public double ColumnGutterInches { get; init; } = 0.5;
    public double PageWidthInches { get; init; } = 8.5;
    public double PageHeightInches { get; init; } = 11;
    /// <summary>Horizontal units per space (.OP CWD; 12 = 10 cpi, 120/14 ≈ 8.57 cpi).</summary>
    public int CharacterWidth120ths { get; init; } = 12;

    public double? LeftMarginInches { get; init; }
    public double? RightMarginInches { get; init; }
    public bool Justify { get; init; }
    public int LineHeightVmi { get; init; }
    public double PageOffsetInches { get; init; }
    public double EvenPageOffsetInches { get; init; }
    public bool Landscape { get; init; }
    public bool LineNumbering { get; init; }
    public bool AutoLeading { get; init; }
    public bool ContinuousUnderline { get; init; }
    public WordStarNoteNumberFormat FootnoteNumberFormat { get; init; }
    public WordStarNoteNumberFormat EndnoteNumberFormat { get; init; }

    public static WordStarPageSetup Letter { get; } = new();

    /// <summary>
    /// Characters per inch are 120 divided by the width, so 12 gives 10 cpi and 10 gives 12 cpi; a
    /// non-positive width falls back to 10.
    /// </summary>
    public double CharactersPerInch =>
        CharacterWidth120ths > 0 ? 120d / CharacterWidth120ths : 10;

    public PdfPageSetup ToPdfPageSetup()
    {
        var cpi = CharactersPerInch;
        // Explicit inches take precedence; otherwise column N sits (N - 1) / cpi from the edge, so
        // the default column 1 gives 0 in.
        var leftInches = LeftMarginInches
                         ?? Math.Max(0, (LeftMarginColumn - 1) / cpi);
        // A positive page offset shifts the whole body right on top of the left margin; a negative
        // offset is ignored.
        leftInches += Math.Max(0, PageOffsetInches);
        double rightInches;
        if (RightMarginInches is { } r)
        {
            // The explicit right margin is a position measured from the left paper edge, so the
            // PDF margin is the width remaining to its right.
            rightInches = Math.Max(0, PageWidthInches - r);
        }
        else
        {
            // The content is treated as at least 20 columns wide. The defaults, columns 1 to 65 at
            // 10 cpi, give 6.5 in, which leaves 8.5 - 0 - 6.5 = 2.0 in on the right.
            var contentCols = Math.Max(20, RightMarginColumn - LeftMarginColumn + 1);
            rightInches = Math.Max(0, PageWidthInches - leftInches - contentCols / cpi);
        }

        // Header space beyond two lines is added to the top margin at 6 lines per inch, so the
        // defaults give 3 / 6 = 0.5 in at the top and 8 / 6 ≈ 1.33 in at the bottom.
        var topInches =
            Math.Max(0, (TopMarginLines + Math.Max(0, HeaderMarginLines - 2)) / 6.0);
        var bottomInches =
            Math.Max(0, (BottomMarginLines + Math.Max(0, FooterMarginLines - 2)) / 6.0);

        // Each value is truncated to whole twips: 8.5 in gives 12240, 11 in gives 15840, and the
        // default bottom of 1.333… in gives 1919.
        return PdfPageSetup.FromTwips(
            (int)(PageWidthInches * WordStarMeasurements.TwipsPerInch),
            (int)(PageHeightInches * WordStarMeasurements.TwipsPerInch),
            (int)(leftInches * WordStarMeasurements.TwipsPerInch),
            (int)(topInches * WordStarMeasurements.TwipsPerInch),
            (int)(rightInches * WordStarMeasurements.TwipsPerInch),
            (int)(bottomInches * WordStarMeasurements.TwipsPerInch));
    }
}

public sealed class WordStarParagraph
{
    public bool IsBlankLine { get; init; }
    public bool PageBreakBefore { get; init; }
    public bool ColumnBreakBefore { get; init; }
    public bool PrintEndnotesHere { get; init; }
    public WordStarAlignment Alignment { get; init; }
    public string? StyleName { get; init; }
    public int LeftIndentTwips { get; init; }
    public int RightIndentTwips { get; init; }
    public int FirstLineIndentTwips { get; init; }
    public IReadOnlyList<WordStarRun> Runs { get; init; } = Array.Empty<WordStarRun>();
    public int LineSpacing { get; init; } = 1;
    public bool WordWrap { get; init; } = true;
    public IReadOnlyList<WordStarTabStop> TabStops { get; init; } = Array.Empty<WordStarTabStop>();
}

public sealed class WordStarRun
{
    public string Text { get; init; } = "";
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Underline { get; init; }
    public bool Strikeout { get; init; }
    public bool Superscript { get; init; }
    public bool Subscript { get; init; }
    public bool DoubleStrike { get; init; }
    public string? FontFamily { get; init; }
    public double? FontSizePt { get; init; }
    public string? ColorHex { get; init; }
    public byte[]? ImagePng { get; init; }
    public int ImageWidthPx { get; init; }
    public int ImageHeightPx { get; init; }
    public string? ImageName { get; init; }
    public WordStarNoteKind? NoteKind { get; init; }
    public int NoteNumber { get; init; }
    public bool MissingGraphic { get; init; }
}

/// <summary>
/// Mutable character state for the parser. Its fields are public so the current attributes can be
/// toggled in place and then cloned or turned into a run.
/// </summary>
internal sealed class WordStarStyle
{
    public bool Bold;
    public bool Italic;
    public bool Underline;
    public bool Strikeout;
    public bool Superscript;
    public bool Subscript;
    public bool DoubleStrike;
    public string? FontFamily;
    public double? FontSizePt;
    public string? ColorHex;
    public WordStarParagraphStyle ParagraphStyle = null!;

    /// <summary>
    /// MemberwiseClone makes a shallow copy, so the clone shares the same ParagraphStyle instance.
    /// </summary>
    public WordStarStyle Clone() => (WordStarStyle)MemberwiseClone();

    /// <summary>
    /// Only character attributes are compared, and ParagraphStyle is ignored, so two states that
    /// differ only in paragraph style compare as equal.
    /// </summary>
    public bool EqualsStyle(WordStarStyle other) =>
        Bold == other.Bold &&
        Italic == other.Italic &&
        Underline == other.Underline &&
        Strikeout == other.Strikeout &&
        Superscript == other.Superscript &&
        Subscript == other.Subscript &&
        DoubleStrike == other.DoubleStrike &&
        FontFamily == other.FontFamily &&
        FontSizePt == other.FontSizePt &&
        ColorHex == other.ColorHex;

    /// <summary>
    /// Double strike is also rendered as bold, and the DoubleStrike flag is kept on the run. Image
    /// and note fields are left at their defaults.
    /// </summary>
    public WordStarRun ToRun(string text) =>
        new()
        {
            Text = text,
            Bold = Bold || DoubleStrike,
            Italic = Italic,
            Underline = Underline,
            Strikeout = Strikeout,
            Superscript = Superscript,
            Subscript = Subscript,
            DoubleStrike = DoubleStrike,
            FontFamily = FontFamily,
            FontSizePt = FontSizePt,
            ColorHex = ColorHex
        };
}
