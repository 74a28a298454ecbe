namespace WpdConverter.Core.Conversion;

/// <summary>Output formats a conversion can ask for; Auto lets the converter choose.</summary>
public enum OutputFormat
{
    Auto,
    Txt,
    Html,
    Markdown,
    Docx,
    Rtf,
    Odt,
    Pdf,
    Epub,
}

public static class OutputFormatExtensions
{
    /// <summary>The file extension, with its leading dot; Auto converts to DOCX.</summary>
    public static string GetExtension(this OutputFormat format) => format switch
    {
        OutputFormat.Txt => ".txt",
        OutputFormat.Html => ".html",
        OutputFormat.Markdown => ".md",
        OutputFormat.Rtf => ".rtf",
        OutputFormat.Odt => ".odt",
        OutputFormat.Pdf => ".pdf",
        OutputFormat.Epub => ".epub",
        _ => ".docx",
    };
}
