namespace WpdConverter.Core.Conversion.Sam;

/// <summary>An Ami Pro document as read by <see cref="SamParser"/>.</summary>
internal sealed class SamDocument
{
    public string Version { get; set; } = "";

    /// <summary>The <c>[charset]</c> code as written; empty when the header has none.</summary>
    public string Charset { get; set; } = "";

    /// <summary>Style names from <c>[tag]</c> sections in the header.</summary>
    public List<string> Styles { get; } = [];

    public List<string> FieldNames { get; } = [];
    public List<SamTable> Tables { get; } = [];
    public SamPageLayout? PageLayout { get; set; }
    public List<SamParagraph> HeaderParagraphs { get; } = [];
    public List<SamParagraph> FooterParagraphs { get; } = [];
    public List<SamDocumentFrame> DocumentFrames { get; } = [];
    public List<SamDrawingFrame> DrawingFrames { get; } = [];
    public List<SamParagraph> Paragraphs { get; } = [];
    public List<SamEmbeddedObject> EmbeddedObjects { get; } = [];

    /// <summary>Full path of the style sheet found beside the document, if any.</summary>
    public string? StyleSheetPath { get; set; }

    public Dictionary<string, SamStyleDefinition> StyleDefinitions { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Frames are left out on purpose: the parser merges the style sheet's frames before it asks,
    /// and they must not keep the sheet's own body text from standing in for an empty document.
    /// </summary>
    public bool HasContent => Tables.Count > 0 || Paragraphs.Any(p => !p.IsBlank);

    public List<string> Warnings { get; } = [];
}

/// <summary>Character attributes switched by the <c>&lt;+x&gt;</c> / <c>&lt;-x&gt;</c> toggles.</summary>
[Flags]
internal enum SamTextFormat
{
    None = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    DoubleUnderline = 8,
    WordUnderline = 16,
    Superscript = 32,
    Subscript = 64,
    Strikethrough = 128,
}

internal sealed record SamRun(string Text, SamTextFormat Format);

internal sealed class SamParagraph
{
    /// <summary>The style named by a leading <c>@Style Name@</c>, or null when none is given.</summary>
    public string? StyleName { get; init; }

    public List<SamRun> Runs { get; } = [];

    public string Text => string.Concat(Runs.Select(r => r.Text));

    public bool IsBlank => string.IsNullOrWhiteSpace(Text);
}

/// <summary>A text frame from a <c>[frm]</c> section.</summary>
internal sealed class SamDocumentFrame
{
    public List<SamParagraph> Paragraphs { get; } = [];
}

/// <summary>A picture frame from a <c>[drw]</c> section; its picture lives in the embedded tail.</summary>
internal sealed class SamDrawingFrame
{
    public SamEmbeddedObject? Image { get; set; }
}

/// <summary>A table from a <c>[tbl]</c> section: one row per value line, cells split at tabs.</summary>
internal sealed class SamTable
{
    public List<List<SamParagraph>> Rows { get; } = [];
}

/// <summary>The <c>[lay]</c> section: the layout's name, then its settings as written.</summary>
internal sealed record SamPageLayout(string Name, IReadOnlyList<string> Settings);

/// <summary>A <c>[tag]</c> style definition: the style's name, then its settings as written.</summary>
internal sealed record SamStyleDefinition(string Name, IReadOnlyList<string> Settings);

/// <summary>
/// A binary object found by its signature; <see cref="Offset"/> is absolute in the (unpacked) file.
/// </summary>
internal sealed record SamEmbeddedObject(string Extension, int Offset, byte[] Data)
{
    public bool IsPicture => Extension is not ".ole";
}

/// <summary>What <see cref="SamLayoutParser.Parse"/> finds in the layout sections of a text.</summary>
internal sealed class SamLayout
{
    public SamPageLayout? PageLayout { get; set; }
    public List<SamParagraph> HeaderParagraphs { get; } = [];
    public List<SamParagraph> FooterParagraphs { get; } = [];
    public List<SamDocumentFrame> DocumentFrames { get; } = [];
    public List<SamDrawingFrame> DrawingFrames { get; } = [];
}

/// <summary>An Ami Pro style sheet (.sty) read by <see cref="SamStyParser"/>.</summary>
internal sealed class SamStyleSheet(string path, SamLayout layout)
{
    public string Path { get; } = path;
    public Dictionary<string, SamStyleDefinition> Styles { get; } = new(StringComparer.OrdinalIgnoreCase);
    public SamPageLayout? PageLayout => layout.PageLayout;
    public List<SamParagraph> HeaderParagraphs => layout.HeaderParagraphs;
    public List<SamParagraph> FooterParagraphs => layout.FooterParagraphs;
    public List<SamDocumentFrame> DocumentFrames => layout.DocumentFrames;

    /// <summary>The sheet's own body text, used when a document has none.</summary>
    public List<SamParagraph> FallbackParagraphs { get; } = [];

    public bool HasFallbackContent => FallbackParagraphs.Any(p => !p.IsBlank);
}
