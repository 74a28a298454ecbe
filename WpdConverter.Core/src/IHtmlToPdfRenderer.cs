namespace WpdConverter.Core.Conversion;

/// <summary>Prints an HTML page to a PDF file; the host application supplies one.</summary>
public interface IHtmlToPdfRenderer
{
    /// <summary>False when the renderer cannot work on this machine.</summary>
    bool IsAvailable { get; }

    /// <summary>Writes <paramref name="outputPath"/>; false when no PDF was written.</summary>
    Task<bool> RenderAsync(string html, string outputPath, PdfPageSetup pageSetup, CancellationToken cancellationToken = default);
}
