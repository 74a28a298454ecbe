namespace WpdConverter.Core.Conversion.WordStar;

// The first member of each enum is the model's default.

public enum WordStarAlignment
{
    Left,
    Justify,
    Center,
    Right,
}

public enum WordStarTabKind
{
    Left,
    /// <summary>A hard tab: a fixed stop that the text is not aligned around.</summary>
    Hard,
    Right,
    Center,
    Decimal,
}

public enum WordStarNoteKind
{
    Footnote,
    Endnote,
    /// <summary>An annotation or comment; kept out of the printed text.</summary>
    Comment,
}

/// <summary>How footnotes or endnotes are numbered (.F# / .E# in DOS releases).</summary>
public enum WordStarNoteNumberFormat
{
    Arabic,
    Letters,
    Roman,
    Symbols,
}

public enum WordStarPageParity
{
    All,
    Odd,
    Even,
}

public enum WordStarEra
{
    /// <summary>DOS WordStar, releases 3.x to 7.0.</summary>
    Dos,
    WordStar2000,
    Windows,
}
