/*
 * Maps the numeric fields of WordStar typestyle, height and color values to CSS font-family lists,
 * point sizes and hex colors. A typestyle id selects a preference list; many lists start with a
 * printer face, followed by a Windows substitute and a generic family. InstalledFamily can later
 * reduce such a list to a single face from a fixed set of commonly installed Windows fonts. The
 * size and color helpers return null when a value can't be used, leaving the default to the
 * caller.
 */
namespace WpdConverter.Core.Conversion.WordStar;

internal static class WordStarFonts
{
    /// <summary>Generic CSS families skipped when picking an installed font.</summary>
    private static readonly HashSet<string> GenericFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        "serif", "sans-serif", "monospace", "cursive", "fantasy"
    };

    /// <summary>Typefaces commonly installed on Windows (Microsoft core + Office/Click-to-Run extras).</summary>
    private static readonly HashSet<string> InstalledWindowsFonts = new(StringComparer.OrdinalIgnoreCase)
    {
        "Arial", "Arial Black", "Arial Narrow", "Baskerville Old Face", "Book Antiqua", "Bookman Old Style",
        "Broadway", "Brush Script MT", "Calibri", "Cambria", "Candara", "Century Gothic", "Century Schoolbook",
        "Comic Sans MS", "Consolas", "Constantia", "Cooper Black", "Corbel", "Courier New",
        "Franklin Gothic Medium", "Garamond", "Georgia", "Impact", "Lucida Console", "Lucida Sans Unicode",
        "Mistral", "Palatino Linotype", "Rockwell", "Segoe Print", "Segoe Script", "Segoe UI", "Symbol",
        "Tahoma", "Times New Roman", "Trebuchet MS", "Verdana", "Webdings", "Wingdings", "Wingdings 2",
        "Wingdings 3"
    };

    /// <summary>
    /// Returns a CSS font-family list for a typestyle word. Only the low bits pick a specific face;
    /// ids missing from the table fall back to a family chosen from higher bits. Several ids share
    /// one list, for example 4, 12 and 91 all give "Arial".
    /// </summary>
    public static string FamilyFromTypestyle(int typestyleWord)
    {
        // The mask keeps bits 0 to 8, so ids range from 0 to 511. For example, 0x0C05 gives id 5,
        // which maps to "Times New Roman". The upper bits do not affect the specific-face lookup.
        var id = typestyleWord & 0x1FF;
        // The result is meant to be used directly as a CSS font-family value. Where the first name
        // is a printer or foundry face that is often unavailable, later names give a fallback. The
        // returned list can also be passed to InstalledFamily to pick a single face.
        return id switch
        {
            0 => "Line Printer, Courier New, monospace",
            1 => "Pica, Courier New, monospace",
            2 => "Elite, Courier New, monospace",
            3 or 48 => "Courier New",
            4 or 12 or 91 => "Arial",
            5 or 47 or 31 => "Times New Roman",
            6 or 130 => "Letter Gothic, Courier New, monospace",
            7 => "Segoe Script, cursive",
            8 => "Prestige Elite, Courier New, monospace",
            9 => "Helvetica, Arial, sans-serif",
            10 => "Times, Times New Roman, serif",
            11 => "Gothic, Century Gothic, sans-serif",
            13 => "Swiss, Arial, sans-serif",
            14 => "Dutch, Times New Roman, serif",
            15 => "Tms Rmn, Times New Roman, serif",
            16 => "Century Schoolbook, Times New Roman, serif",
            17 => "New Century Schoolbook, Times New Roman, serif",
            18 => "Garamond, Times New Roman, serif",
            19 => "Bookman, Palatino Linotype, serif",
            20 => "Bookman Old Style, Palatino Linotype, serif",
            21 => "Souvenir, Georgia, serif",
            22 => "Bodoni, Times New Roman, serif",
            23 => "Bodoni Black, Times New Roman, serif",
            24 => "Cooper Black, Georgia, serif",
            25 => "Clarendon, Georgia, serif",
            26 => "Korinna, Georgia, serif",
            27 => "Zapf Calligraphic, Palatino Linotype, serif",
            28 => "ITC Garamond, Times New Roman, serif",
            29 => "ITC Bookman, Palatino Linotype, serif",
            30 => "ITC Souvenir, Georgia, serif",
            32 => "Times Italic, Times New Roman, serif",
            33 => "Times Bold, Times New Roman, serif",
            34 => "Palatino, Palatino Linotype, serif",
            35 => "Palatino Italic, Palatino Linotype, serif",
            36 => "Palatino Bold, Palatino Linotype, serif",
            37 => "New Baskerville, Baskerville Old Face, serif",
            38 => "Baskerville, Baskerville Old Face, serif",
            39 => "Bembo, Times New Roman, serif",
            40 => "Caslon, Times New Roman, serif",
            41 => "Goudy Old Style, Palatino Linotype, serif",
            42 => "Goudy, Palatino Linotype, serif",
            43 => "Melior, Georgia, serif",
            44 => "Trump Medieval, Times New Roman, serif",
            45 or 46 => "Univers, Arial, sans-serif",
            49 => "Optima, Palatino Linotype, serif",
            50 => "Aachen, Impact, sans-serif",
            51 => "Antique Olive, Arial, sans-serif",
            52 => "Century Gothic, Arial, sans-serif",
            53 => "Avant Garde, Century Gothic, sans-serif",
            54 => "Brush Script MT, cursive",
            55 => "Dom Casual, comic sans ms, cursive",
            56 => "Hobo, Impact, sans-serif",
            57 => "Revue, Impact, sans-serif",
            58 => "Broadway, Impact, sans-serif",
            59 => "Peignot, Arial, sans-serif",
            60 => "Eurostile, Arial, sans-serif",
            61 => "Futura, Arial, sans-serif",
            62 => "Franklin Gothic, Arial, sans-serif",
            63 => "News Gothic, Arial, sans-serif",
            64 => "Trade Gothic, Arial, sans-serif",
            65 => "Helvetica Condensed, Arial Narrow, sans-serif",
            66 => "Helvetica Black, Arial Black, sans-serif",
            67 => "Univers Condensed, Arial Narrow, sans-serif",
            68 => "Compacta, Impact, sans-serif",
            69 => "Impact, sans-serif",
            70 => "Serifa, Georgia, serif",
            71 => "Glypha, Georgia, serif",
            72 => "Lubalin Graph, Courier New, monospace",
            73 => "Rockwell, Georgia, serif",
            74 => "Palatino Linotype, serif",
            75 => "ITC Benguiat, Georgia, serif",
            76 => "ITC Clearface, Georgia, serif",
            77 => "ITC Cheltenham, Georgia, serif",
            78 => "ITC Korinna, Georgia, serif",
            79 => "ITC Lubalin Graph, Courier New, monospace",
            80 => "ITC Zapf International, Palatino Linotype, serif",
            81 => "Zapf Chancery, cursive",
            82 => "ITC Zapf Chancery, cursive",
            83 => "Park Avenue, Segoe Script, cursive",
            84 => "Commercial Script, Segoe Script, cursive",
            85 => "Kaufmann, Segoe Script, cursive",
            86 => "Mistral, Segoe Script, cursive",
            87 => "Present Script, Segoe Script, cursive",
            88 => "University Roman, Palatino Linotype, serif",
            89 => "Old English, Palatino Linotype, serif",
            90 => "Cloister Black, Palatino Linotype, serif",
            92 => "Geneva, Arial, sans-serif",
            93 => "Chicago, Arial, sans-serif",
            94 => "Monaco, Courier New, monospace",
            95 => "New York, Times New Roman, serif",
            96 => "Wingdings, sans-serif",
            97 => "Symbol, serif",
            98 => "Zapf Dingbats, sans-serif",
            99 => "Courier, Courier New, monospace",
            100 => "Courier Bold, Courier New, monospace",
            101 => "Courier Italic, Courier New, monospace",
            102 => "Letter Gothic Bold, Courier New, monospace",
            103 => "Orator, Courier New, monospace",
            104 => "OCR-A, Courier New, monospace",
            105 => "OCR-B, Courier New, monospace",
            106 => "Prestige, Courier New, monospace",
            107 => "Prestige Elite Bold, Courier New, monospace",
            108 => "Script, Segoe Script, cursive",
            115 => "Gill Sans, Arial, sans-serif",
            116 => "Gill Sans Bold, Arial, sans-serif",
            117 => "Gill Sans Italic, Arial, sans-serif",
            118 => "Frutiger, Arial, sans-serif",
            119 => "Myriad, Arial, sans-serif",
            120 => "Minion, Times New Roman, serif",
            121 => "Adobe Garamond, Times New Roman, serif",
            122 => "Stone Serif, Times New Roman, serif",
            123 => "Stone Sans, Arial, sans-serif",
            124 => "Lucida Sans, Arial, sans-serif",
            125 => "Lucida Bright, Times New Roman, serif",
            126 => "Lucida Console, Consolas, monospace",
            127 => "Andale Mono, Consolas, monospace",
            128 or 129 => "Times New Roman, serif",
            131 => "Gothic 12cpi, Courier New, monospace",
            132 => "Gothic 15cpi, Courier New, monospace",
            140 => "CG Times, Times New Roman, serif",
            141 => "CG Times Bold, Times New Roman, serif",
            142 => "CG Times Italic, Times New Roman, serif",
            143 => "Univers Medium, Arial, sans-serif",
            144 => "Univers Bold, Arial, sans-serif",
            145 => "Univers Italic, Arial, sans-serif",
            150 => "Albertus, Palatino Linotype, serif",
            151 => "Antique Olive Compact, Arial, sans-serif",
            160 => "Coronet, Segoe Script, cursive",
            161 => "Marigold, Segoe Script, cursive",
            170 => "Clarendon Condensed, Georgia, serif",
            180 => "Wingdings 2, sans-serif",
            181 => "Wingdings 3, sans-serif",
            200 => "Times New Roman, serif",
            201 => "Arial, sans-serif",
            202 => "Courier New, monospace",
            210 => "Book Antiqua, Palatino Linotype, serif",
            211 => "Century Schoolbook, Times New Roman, serif",
            212 => "Bookman Old Style, Palatino Linotype, serif",
            220 => "Arial Black, sans-serif",
            221 => "Arial Narrow, sans-serif",
            230 => "Comic Sans MS, cursive",
            231 => "Trebuchet MS, Arial, sans-serif",
            232 => "Verdana, Arial, sans-serif",
            233 => "Tahoma, Arial, sans-serif",
            234 => "Georgia, serif",
            240 => "Calibri, Arial, sans-serif",
            241 => "Cambria, Times New Roman, serif",
            242 => "Candara, Arial, sans-serif",
            243 => "Consolas, Courier New, monospace",
            244 => "Constantia, Times New Roman, serif",
            _ => FamilyFromGenericBits(typestyleWord)
        };
    }

    /// <summary>
    /// Used only when the masked id has no entry in the table. It picks one of four broad styles so
    /// that an unknown id still gets a usable family.
    /// </summary>
    private static string FamilyFromGenericBits(int typestyleWord)
    {
        // Bits 10 and 11 give a value from 0 to 3. For example, 1324 masks to id 300, which is not
        // in the table. Then 1324 >> 10 is 1, so the result is "Times New Roman, serif".
        var generic = (typestyleWord >> 10) & 3;
        return generic switch
        {
            0 => "Arial, sans-serif",
            1 => "Times New Roman, serif",
            2 => "Segoe Script, cursive",
            _ => "Impact, sans-serif"
        };
    }

    /// <summary>First installed family in a CSS preference list; otherwise the last non-generic item.</summary>
    public static string InstalledFamily(string family)
    {
        // Splits on commas, strips spaces and single or double quotes, and drops generic keywords.
        // "'Helvetica', Arial, sans-serif" becomes [Helvetica, Arial].
        var names = family.Split(',')
            .Select(n => n.Trim().Trim('\'', '"'))
            .Where(n => n.Length > 0 && !GenericFamilies.Contains(n))
            .ToList();
        // A list made only of generic keywords, such as "serif" or "cursive", or an empty string,
        // leaves no names and falls back to this face.
        if (names.Count == 0) return "Times New Roman";
        // The matching name is returned as written in the list, because the set compares without
        // case. So "Dom Casual, comic sans ms, cursive" returns "comic sans ms". "Zapf Chancery,
        // cursive" has no installed name and returns "Zapf Chancery".
        return names.FirstOrDefault(InstalledWindowsFonts.Contains) ?? names[^1];
    }

    /// <summary>
    /// Converts a typestyle height field (1/20 pt) to CSS points.
    /// Below 4 pt the value is taken as whole points; outside 4–96 pt
    /// null is returned so the caller falls back to its default size.
    /// </summary>
    public static double? SizePtFromHeightVmi(int heightVmi)
    {
        // Zero and negative heights mean no usable size.
        if (heightVmi <= 0) return null;
        // For example, 240 twentieths give 12.0 pt and 250 give 12.5 pt.
        var pt = heightVmi / 20.0;
        // A raw value from 1 to 79 divides to under 4 pt, so it is read as whole points instead.
        // For example, 60 gives 60 pt, while 3 stays under 4 and is rejected on the next line.
        if (pt < 4) pt = heightVmi;
        // Twentieths above 1920 exceed 96 pt. For example, 2000 gives 100 pt, which returns null.
        if (pt is < 4 or > 96) return null;
        // Rounds to one decimal place, since twentieths of a point can have two decimals. For
        // example, 245 gives 12.25 before rounding.
        return Math.Round(pt, 1);
    }

    /// <summary>
    /// Only the low four bits select one of 16 fixed colors, and higher bits are ignored. For
    /// example, 0x1C masks to 12 and gives "#FF5555".
    /// </summary>
    public static string? ColorHex(int colorNumber) => (colorNumber & 0x0F) switch
    {
        0 => "#000000",
        1 => "#0000AA",
        2 => "#00AA00",
        3 => "#00AAAA",
        4 => "#AA0000",
        5 => "#AA00AA",
        6 => "#AA5500",
        7 => "#AAAAAA",
        8 => "#555555",
        9 => "#5555FF",
        10 => "#55FF55",
        11 => "#55FFFF",
        12 => "#FF5555",
        13 => "#FF55FF",
        14 => "#FFFF55",
        15 => "#FFFFFF",
        _ => null
    };
}
