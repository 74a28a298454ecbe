/*
 * Reads a table of named paragraph styles from a file's bytes, starting at a section offset that
 * ReadHeaderPointer takes from a header payload. Parse checks the section header, then walks a
 * chain of directory blocks whose offsets are relative to that section. Each 33-byte entry gives a
 * name and the offset of a style record, and ReadStyle decodes that record into a
 * WordStarParagraphStyle with help from ReadTabStops and Attribute. A null property in the result
 * means the record gave no usable value, and all multi-byte fields are read little-endian.
 */
using System.Text;

namespace WpdConverter.Core.Conversion.WordStar;

/// <summary>
/// Decoded style settings; TabStops is an empty list rather than null when the record has no
/// positive tab positions.
/// </summary>
internal sealed class WordStarParagraphStyle
{
    public string Name { get; init; } = "";
    public string? FontFamily { get; init; }
    public double? FontSizePt { get; init; }
    public WordStarAlignment? Alignment { get; init; }
    public int? LineSpacing { get; init; }
    public int? LineHeightVmi { get; init; }
    public string? ColorHex { get; init; }
    public bool? Bold { get; init; }
    public bool? Italic { get; init; }
    public bool? Underline { get; init; }
    public bool? Strikeout { get; init; }
    public int? LeftMarginTwips { get; init; }
    public int? RightMarginTwips { get; init; }
    public int? FirstLineIndentTwips { get; init; }
    public bool? WordWrap { get; init; }
    public IReadOnlyList<WordStarTabStop> TabStops { get; init; } = Array.Empty<WordStarTabStop>();
}

internal static class WordStarStyleLibrary
{
    /// <summary>
    /// Bit positions tested in the attribute on and off words, giving masks 0x01, 0x08, 0x40 and
    /// 0x80.
    /// </summary>
    private const int StrikeoutBit = 0;
    private const int UnderlineBit = 3;
    private const int BoldBit = 6;
    private const int ItalicBit = 7;

    /// <summary>
    /// Returns styles keyed by entry position across the whole directory, counting from zero; a
    /// pointer of 0, as ReadHeaderPointer returns for a payload under 16 bytes, or any failed
    /// header check gives an empty dictionary.
    /// </summary>
    public static IReadOnlyDictionary<int, WordStarParagraphStyle> Parse(byte[] file, uint pointer)
    {
        var styles = new Dictionary<int, WordStarParagraphStyle>();
        // The header fields run to pointer + 12.
        if (pointer == 0 || pointer >= file.Length - 12)
            return styles;
        if (file[pointer] != 0x1A)
            return styles;

        byte subtype = file[pointer + 1];
        if (subtype is < 80 or > 121)
            return styles;

        if (file[(int)pointer + 4] == 0)
            return styles;

        // ReadStyle reads record bytes up to offset 95, and each entry is accepted only if its
        // record plus sectionLength fits in the file, so a length under 96 would let reads run
        // past the array.
        int sectionLength = ReadU16(file, (int)pointer + 7);
        if (sectionLength < 96)
            return styles;

        // The chain ends when a block's next offset is 0; the guard stops after 32 blocks, so a
        // chain that loops back cannot run forever.
        uint directory = ReadU32(file, (int)pointer + 9);
        int globalIndex = 0;
        uint cursor = directory;
        int guard = 0;
        while (cursor != 0 && guard++ < 32)
        {
            uint blockAddress = pointer + cursor;
            if (blockAddress + 5 >= file.Length)
                break;

            // Block layout: a count byte, a 4-byte next offset, then count entries of 33 bytes,
            // with the name at entry byte 0 and the style offset at entry byte 29.
            byte count = file[blockAddress];
            uint next = ReadU32(file, (int)blockAddress + 1);
            int entryOffset = (int)blockAddress + 5;
            for (int index = 0; index < count; index++)
            {
                if (entryOffset + 33 > file.Length)
                    break;
                uint styleRelative = ReadU32(file, entryOffset + 29);
                if (styleRelative != 0 && pointer + styleRelative + sectionLength <= file.Length)
                {
                    string name = ReadName(file, entryOffset);
                    styles[globalIndex] = ReadStyle(file, pointer + styleRelative, name);
                }
                // The index advances even for entries with no usable style, so keys can have gaps
                // but still match each entry's place in the directory.
                globalIndex++;
                entryOffset += 33;
            }
            cursor = next;
        }
        return styles;
    }

    public static uint ReadHeaderPointer(byte[] headerPayload) =>
        headerPayload.Length >= 16 ? ReadU32(headerPayload, 12) : 0;

    /// <summary>
    /// A field outside its accepted set becomes null rather than a default: font height -1 or not
    /// positive, alignment other than 0, 1, -2 or -3, line spacing outside 1 to 9, or a negative
    /// colour index.
    /// </summary>
    private static WordStarParagraphStyle ReadStyle(byte[] file, uint offset, string name)
    {
        int position = (int)offset;
        int fontHeight = ReadI16(file, position + 2);
        int typestyle = ReadU16(file, position + 4);
        sbyte alignment = (sbyte)file[position + 86];
        sbyte lineSpacing = (sbyte)file[position + 90];
        int lineHeightVmi = ReadI16(file, position + 88);
        int attributeOn = ReadU16(file, position + 91);
        int attributeOff = ReadU16(file, position + 93);
        sbyte colorIndex = (sbyte)file[position + 95];
        int first = ReadI16(file, position + 10);
        int left = ReadI16(file, position + 12);
        int right = ReadI16(file, position + 14);
        sbyte wordWrap = position + 87 < file.Length
            ? (sbyte)file[position + 87]
            : (sbyte)-2;
        var tabs = ReadTabStops(file, position);

        int? leftTwips = left > 0 ? WordStarMeasurements.HmiToTwips(left) : null;
        // The first-line value becomes an indent relative to the left margin: if first converts to
        // 1440 twips and left to 720, the indent is 720; with no left margin the whole first value
        // is used.
        int? firstLineTwips = null;
        if (first > 0)
        {
            int firstTwips = WordStarMeasurements.HmiToTwips(first);
            firstLineTwips = firstTwips - (leftTwips ?? 0);
        }

        return new WordStarParagraphStyle
        {
            Name = name,
            FontFamily = fontHeight == -1 ? null : WordStarFonts.FamilyFromTypestyle(typestyle),
            FontSizePt = fontHeight > 0 ? WordStarFonts.SizePtFromHeightVmi(fontHeight) : null,
            Alignment = alignment switch
            {
                0 => WordStarAlignment.Left,
                1 => WordStarAlignment.Justify,
                -2 => WordStarAlignment.Center,
                -3 => WordStarAlignment.Right,
                _ => null,
            },
            LineSpacing = lineSpacing is >= 1 and <= 9 ? lineSpacing : null,
            LineHeightVmi = lineHeightVmi > 0 ? lineHeightVmi : null,
            ColorHex = colorIndex >= 0 ? WordStarFonts.ColorHex(colorIndex) : null,
            Bold = Attribute(attributeOn, attributeOff, BoldBit),
            Italic = Attribute(attributeOn, attributeOff, ItalicBit),
            Underline = Attribute(attributeOn, attributeOff, UnderlineBit),
            Strikeout = Attribute(attributeOn, attributeOff, StrikeoutBit),
            LeftMarginTwips = leftTwips,
            RightMarginTwips = right > 0 ? WordStarMeasurements.HmiToTwips(right) : null,
            FirstLineIndentTwips = firstLineTwips,
            WordWrap = wordWrap is 0 or 1 ? wordWrap == 1 : null,
            TabStops = tabs,
        };
    }

    /// <summary>
    /// Reads 32 signed 16-bit positions from record byte 20 and skips non-positive ones; bytes 18
    /// and 19 give the start and length of a center-tab range, so 4 and 2 make columns 4 and 5
    /// center tabs and the rest left tabs.
    /// </summary>
    private static IReadOnlyList<WordStarTabStop> ReadTabStops(byte[] file, int styleOffset)
    {
        const int tableOffset = 20;
        const int columns = 32;
        if (styleOffset + tableOffset + columns * 2 > file.Length)
            return Array.Empty<WordStarTabStop>();

        byte centerTabIndex = file[styleOffset + 18];
        byte centerTabCount = file[styleOffset + 19];
        var tabs = new List<WordStarTabStop>();
        for (int index = 0; index < columns; index++)
        {
            int hmi = ReadI16(file, styleOffset + tableOffset + index * 2);
            if (hmi <= 0)
                continue;
            WordStarTabKind kind = index >= centerTabIndex
                && index < centerTabIndex + centerTabCount
                    ? WordStarTabKind.Center
                    : WordStarTabKind.Left;
            tabs.Add(new WordStarTabStop
            {
                PositionTwips = WordStarMeasurements.HmiToTwips(hmi),
                Kind = kind,
            });
        }
        return tabs;
    }

    /// <summary>
    /// The on word wins: a bit set in both words gives true and a bit set in neither gives null, so
    /// onWord 0 with offWord 0x40 gives Bold false.
    /// </summary>
    private static bool? Attribute(int onWord, int offWord, int bit)
    {
        int mask = 1 << bit;
        if ((onWord & mask) != 0)
            return true;
        if ((offWord & mask) != 0)
            return false;
        return null;
    }

    /// <summary>
    /// Reads at most 24 ASCII bytes, stopping early at a 0 or 0x3F byte.
    /// </summary>
    private static string ReadName(byte[] file, int offset)
    {
        int end = offset;
        while (end < offset + 24 && file[end] is not 0 and not 0x3F)
            end++;
        return Encoding.ASCII.GetString(file, offset, end - offset).Trim();
    }

    private static int ReadI16(byte[] file, int offset) =>
        (short)(file[offset] | (file[offset + 1] << 8));

    private static int ReadU16(byte[] file, int offset) =>
        file[offset] | (file[offset + 1] << 8);

    private static uint ReadU32(byte[] file, int offset) =>
        (uint)(file[offset] | (file[offset + 1] << 8) | (file[offset + 2] << 16) | (file[offset + 3] << 24));
}
