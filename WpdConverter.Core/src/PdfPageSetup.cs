namespace WpdConverter.Core.Conversion;

/// <summary>Paper size and margins for PDF printing, in inches.</summary>
public sealed record PdfPageSetup(
    double PageWidthInches,
    double PageHeightInches,
    double MarginLeftInches,
    double MarginTopInches,
    double MarginRightInches,
    double MarginBottomInches)
{
    /// <summary>
    /// This is a double, so int twips divide without truncation: 720 twips gives 0.5, not 0.
    /// </summary>
    private const double TwipsPerInch = 1440;

    /// <summary>
    /// For example, 12240 by 15840 twips gives an 8.5 by 11 inch page.
    /// </summary>
    public static PdfPageSetup FromTwips(int pageWidth, int pageHeight, int marginLeft, int marginTop, int marginRight, int marginBottom) =>
        new(pageWidth / TwipsPerInch,
            pageHeight / TwipsPerInch,
            marginLeft / TwipsPerInch,
            marginTop / TwipsPerInch,
            marginRight / TwipsPerInch,
            marginBottom / TwipsPerInch);
}
