/*
 * Builds an OpenDocument text package from a parsed WordStar document. Write assembles the body
 * XML first (contents lists, box tables, paragraphs with their runs, images and notes, then index
 * entries), while one shared OdtStyles instance interns the paragraph and text styles and records
 * the fonts that body needs. Only after the body is complete are content.xml and styles.xml
 * serialized from that shared state, so the automatic styles and font declarations must be written
 * after the body. OdtText turns raw strings into escaped ODF text, compressing runs of spaces. The
 * zip gets an uncompressed mimetype entry first, then content, styles, manifest and pictures.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace WpdConverter.Core.Conversion.WordStar;

// Writes an .odt from the parsed WordStar document: mimetype stored first, styles.xml carries the
// page layout and the contents master page so the first contents page gets no headers/footers.
internal static class WordStarOdtWriter
{
    /// <summary>
    /// Used twice: as the body of the mimetype entry and as the media type of the manifest's root
    /// "/" entry.
    /// </summary>
    private const string MimeType = "application/vnd.oasis.opendocument.text";
    /// <summary>
    /// Master page with no header or footer elements. It is attached only to the first contents
    /// paragraph, so that page prints without running heads.
    /// </summary>
    private const string ContentsMasterPage = "WSContents";
    /// <summary>
    /// The master page that carries the running heads. Body paragraphs reach it only through
    /// TakeBodyMasterPage, at most once per document.
    /// </summary>
    private const string BodyMasterPage = "Standard";

    /// <summary>
    /// Starts with a space so it can follow an element name directly. It is spliced into the root
    /// element of both content.xml and styles.xml.
    /// </summary>
    private const string Namespaces = " xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\""
        + " xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\""
        + " xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\""
        + " xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\""
        + " xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\""
        + " xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\""
        + " xmlns:svg=\"urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0\""
        + " xmlns:xlink=\"http://www.w3.org/1999/xlink\"";

    public static void Write(WordStarDocument doc, string outputPath)
    {
        var pictures = new List<(string Path, byte[] Bytes)>();
        var styles = new OdtStyles();
        PdfPageSetup pdf = doc.Page.ToPdfPageSetup();
        // Printable width is the page width minus both side margins, floored at one inch. For
        // example, an 8.5in page with 1in margins gives 6.5in, which becomes the right tab stop
        // for contents page numbers.
        double textWidthIn = Math.Max(1.0, pdf.PageWidthInches - pdf.MarginLeftInches - pdf.MarginRightInches);

        var body = new StringBuilder();
        IReadOnlyList<IReadOnlyList<WordStarTocEntry>> contents = WordStarWriters.TocLists(doc);
        // Numbering restarts when a contents section precedes the body or the document starts at
        // another page. For example, with no contents and FirstPageNumber 1, no master page is
        // attached to the body and the numbering continues from the start.
        bool restartNumbering = contents.Count > 0 || doc.FirstPageNumber != 1;
        AppendContents(body, contents, styles, textWidthIn);

        bool firstBodyParagraph = true;
        for (int i = 0; i < doc.Paragraphs.Count; i++)
        {
            // A recognized box table spans several source paragraphs. Adding consumed - 1 to i
            // lets the loop's own increment land on the first paragraph after the table. For
            // example, i = 10 with consumed = 4 continues at 14.
            if (WordStarBoxTables.TryRead(doc.Paragraphs, i, out int consumed, out IReadOnlyList<WordStarBoxTables.Row> rows))
            {
                // A table cannot carry a master page, so an empty paragraph goes before it to hold
                // the master page and the page-number restart when this is the first body element.
                string? tableMasterPage = TakeBodyMasterPage(ref firstBodyParagraph, ref restartNumbering);
                if (tableMasterPage is not null)
                    body.Append("<text:p text:style-name=\"")
                        .Append(styles.Paragraph(string.Empty, null, null, tableMasterPage, doc.FirstPageNumber))
                        .Append("\"/>");
                AppendTable(body, rows, styles);
                i += consumed - 1;
                continue;
            }

            WordStarParagraph para = doc.Paragraphs[i];
            // Character-graphics paragraphs put Courier New 10pt on the paragraph style. Their
            // runs get mono = true so the run styles leave out the family and size and do not
            // override it.
            bool monospace = WordStarWriters.IsCharacterGraphicsParagraph(para);
            string? masterPage = TakeBodyMasterPage(ref firstBodyParagraph, ref restartNumbering);
            string paragraphStyle = styles.Paragraph(ParagraphProperties(para, doc.Page), TabStops(para),
                monospace ? "style:font-name=\"Courier New\" fo:font-size=\"10pt\"" : null, masterPage,
                masterPage is not null ? doc.FirstPageNumber : null);
            // Registered so that Courier New appears in the font-face declarations.
            if (monospace) styles.UseFont("Courier New");
            body.Append("<text:p text:style-name=\"").Append(paragraphStyle).Append("\">");
            // One OdtText spans all runs of the paragraph, so space handling carries across span
            // boundaries. Because a new one starts after-space, leading spaces in a paragraph are
            // all written as <text:s>.
            var text = new OdtText(body);
            foreach (WordStarRun run in para.Runs)
                AppendRun(body, text, run, monospace, pictures, doc, styles);
            body.Append("</text:p>");
        }

        // Index entries follow the body as unstyled Standard paragraphs, each with its own text
        // state.
        foreach (string entry in doc.IndexEntries)
        {
            body.Append("<text:p text:style-name=\"Standard\">");
            new OdtText(body).Append(entry);
            body.Append("</text:p>");
        }

        // content.xml is assembled only here, after the body loop, because the font faces and
        // automatic styles are complete only once every paragraph and run has been styled.
        var content = new StringBuilder();
        content.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        content.Append("<office:document-content").Append(Namespaces).Append(" office:version=\"1.2\">");
        // These are the fonts known so far. The fonts BuildStyles registers afterwards appear only
        // in the declarations of styles.xml.
        styles.AppendFontFaces(content);
        content.Append("<office:automatic-styles>").Append(styles.AutomaticStylesXml()).Append("</office:automatic-styles>");
        content.Append("<office:body><office:text>").Append(body).Append("</office:text></office:body></office:document-content>");

        // BuildStyles adds the running-head fonts to the same set before emitting its own
        // font-face declarations.
        string stylesXml = BuildStyles(doc, pdf, styles);

        var manifest = new StringBuilder();
        manifest.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>")
                .Append("<manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.2\">")
                .Append("<manifest:file-entry manifest:full-path=\"/\" manifest:version=\"1.2\" manifest:media-type=\"").Append(MimeType).Append("\"/>")
                .Append("<manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/>")
                .Append("<manifest:file-entry manifest:full-path=\"styles.xml\" manifest:media-type=\"text/xml\"/>");
        // Each embedded picture gets a manifest entry with the same path used for its zip entry.
        foreach ((string picturePath, _) in pictures)
            manifest.Append("<manifest:file-entry manifest:full-path=\"").Append(picturePath).Append("\" manifest:media-type=\"image/png\"/>");
        manifest.Append("</manifest:manifest>");

        // ZipFile.Open in Create mode will not overwrite an existing file, so any previous output
        // is removed first.
        if (File.Exists(outputPath)) File.Delete(outputPath);
        using ZipArchive zip = ZipFile.Open(outputPath, ZipArchiveMode.Create);
        // ODF packaging requires mimetype to be the first entry, stored uncompressed and written
        // as plain ASCII with no newline, so readers can detect the type from the start of the
        // file.
        using (Stream mime = zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open())
        {
            byte[] bytes = Encoding.ASCII.GetBytes(MimeType);
            mime.Write(bytes, 0, bytes.Length);
        }
        WriteEntry(zip, "content.xml", content.ToString());
        WriteEntry(zip, "styles.xml", stylesXml);
        WriteEntry(zip, "META-INF/manifest.xml", manifest.ToString());
        // Picture bytes are written last, under the same paths that content.xml references and the
        // manifest lists.
        foreach ((string picturePath, byte[] bytes) in pictures)
        {
            using Stream entry = zip.CreateEntry(picturePath, CompressionLevel.Optimal).Open();
            entry.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Each contents list becomes a run of paragraphs, and an empty Standard paragraph separates
    /// consecutive lists. The first entry written gets the ContentsMasterPage. Entries that have a
    /// page number get a right tab stop at the text width, and the number is written after a tab so
    /// it sits flush right.
    /// </summary>
    private static void AppendContents(StringBuilder body, IReadOnlyList<IReadOnlyList<WordStarTocEntry>> contents, OdtStyles styles, double textWidthIn)
    {
        bool first = true;
        foreach (IReadOnlyList<WordStarTocEntry> list in contents)
        {
            // The separator is written only between lists, never before the first written entry.
            if (!first) body.Append("<text:p text:style-name=\"Standard\"/>");
            foreach (WordStarTocEntry entry in list)
            {
                string paragraphProps = "fo:text-align=\"" + FoAlign(entry.Alignment) + "\""
                    + (entry.PageBreakBefore ? " fo:break-before=\"page\"" : string.Empty);
                string? tabStops = entry.PageNumber is null ? null
                    : "<style:tab-stops><style:tab-stop style:position=\"" + Inches(textWidthIn) + "\" style:type=\"right\"/></style:tab-stops>";
                // Only the first entry carries the master page. Later entries with the same
                // alignment, break and tab stops reuse one interned style.
                string paragraphStyle = styles.Paragraph(paragraphProps, tabStops, null, first ? ContentsMasterPage : null, null);
                first = false;
                body.Append("<text:p text:style-name=\"").Append(paragraphStyle).Append("\">");
                var text = new OdtText(body);
                foreach (WordStarRun run in WordStarWriters.TocRuns(entry))
                    AppendStyledText(body, text, run, false, styles);
                if (entry.PageNumber is int page)
                {
                    body.Append("<text:tab/>");
                    // The tab element is written directly into the body. The page number then goes
                    // through the same OdtText so it is escaped like the entry text.
                    text.Append(page.ToString(CultureInfo.InvariantCulture));
                }
                body.Append("</text:p>");
            }
        }
    }

    // Paragraph properties shared by every paragraph: alignment, indents, line spacing, breaks.
    private static string ParagraphProperties(WordStarParagraph para, WordStarPageSetup page)
    {
        // Indents are stored in twips, and 1440 twips make an inch, so 720 twips becomes "0.5in".
        // Zero indents are left out.
        var sb = new StringBuilder();
        sb.Append("fo:text-align=\"").Append(FoAlign(para.Alignment)).Append('"');
        if (para.LeftIndentTwips != 0)
            sb.Append(" fo:margin-left=\"").Append(Inches(para.LeftIndentTwips / 1440.0)).Append('"');
        if (para.RightIndentTwips != 0)
            sb.Append(" fo:margin-right=\"").Append(Inches(para.RightIndentTwips / 1440.0)).Append('"');
        if (para.FirstLineIndentTwips != 0)
            sb.Append(" fo:text-indent=\"").Append(Inches(para.FirstLineIndentTwips / 1440.0)).Append('"');
        // Explicit spacing above single wins and is written as a percentage, so 2 becomes 200%.
        // Otherwise a positive VMI is divided by 20 and written in points, so 240 gives "12pt".
        if (para.LineSpacing > 1)
            sb.Append(" fo:line-height=\"").Append(para.LineSpacing * 100).Append("%\"");
        else if (page.LineHeightVmi > 0)
            sb.Append(" fo:line-height=\"").Append((page.LineHeightVmi / 20.0).ToString("0.##", CultureInfo.InvariantCulture)).Append("pt\"");
        // A page break takes precedence, so a column break is written only when there is no page
        // break.
        if (para.PageBreakBefore) sb.Append(" fo:break-before=\"page\"");
        else if (para.ColumnBreakBefore) sb.Append(" fo:break-before=\"column\"");
        return sb.ToString();
    }

    // Tab stops are written relative to the paragraph's left indent. Duplicate positions keep the last entry.
    private static string? TabStops(WordStarParagraph para)
    {
        if (para.TabStops.Count == 0) return null;
        var sb = new StringBuilder("<style:tab-stops>");
        // Stops are grouped by position and only the last of each group is kept, then sorted. For
        // example, a left stop and then a right stop both at 1440 twips give one right stop.
        foreach (WordStarTabStop tabStop in para.TabStops.GroupBy(static s => s.PositionTwips).Select(static g => g.Last()).OrderBy(static s => s.PositionTwips))
        {
            // ODF measures tab positions from the paragraph indent, so the left indent is
            // subtracted and the result clamped at zero. For example, a stop at 2880 with an
            // indent of 720 gives 1.5in, and a stop left of the indent lands at 0.
            double position = Math.Max(0, tabStop.PositionTwips - para.LeftIndentTwips) / 1440.0;
            sb.Append("<style:tab-stop style:position=\"").Append(Inches(position)).Append('"');
            string type = TabType(tabStop.Kind);
            // Left is the ODF default, so the type attribute is written only for other kinds.
            if (type != "left") sb.Append(" style:type=\"").Append(type).Append('"');
            if (tabStop.Kind == WordStarTabKind.Decimal) sb.Append(" style:char=\".\"");
            if (tabStop.Leader is { } leader)
                sb.Append(" style:leader-style=\"dotted\" style:leader-text=\"").Append(leader == '*' ? "·" : ".").Append('"');
            sb.Append("/>");
        }
        return sb.Append("</style:tab-stops>").ToString();
    }

    private static void AppendRun(StringBuilder body, OdtText text, WordStarRun run, bool mono, List<(string Path, byte[] Bytes)> pictures, WordStarDocument doc, OdtStyles styles)
    {
        // A run is handled as exactly one of an image, a footnote or endnote, or plain styled
        // text, in that order of precedence.
        if (run.ImagePng is { Length: > 0 } png)
        {
            // Numbering from the current count plus one gives image1.png, image2.png and so on,
            // unique within the document.
            string picturePath = $"Pictures/image{pictures.Count + 1}.png";
            pictures.Add((picturePath, png));
            (long widthEmu, long heightEmu) = WordStarWriters.ImageExtentEmu(run.ImageWidthPx, run.ImageHeightPx);
            // EMU values are divided by 914400, the EMUs in one inch, so 1828800 becomes "2in".
            // The frame is anchored as a character so it flows with the text.
            body.Append("<draw:frame draw:name=\"Image").Append(pictures.Count)
                .Append("\" text:anchor-type=\"as-char\" svg:width=\"").Append(Inches(widthEmu / 914400.0))
                .Append("\" svg:height=\"").Append(Inches(heightEmu / 914400.0))
                .Append("\"><draw:image xlink:href=\"").Append(picturePath)
                .Append("\" xlink:type=\"simple\" xlink:show=\"embed\" xlink:actuate=\"onLoad\"/></draw:frame>");
            // Marks the text state as not after a space, so a space that follows the frame is
            // written literally instead of as <text:s>.
            text.AfterInline();
        }
        else if (run.NoteKind is WordStarNoteKind.Footnote or WordStarNoteKind.Endnote)
        {
            // The note is looked up by number in the list for its kind. If none matches, the note
            // is still written, with its citation and an empty body paragraph.
            WordStarNote? note = (run.NoteKind == WordStarNoteKind.Footnote ? doc.Footnotes : doc.Endnotes)
                .FirstOrDefault(n => n.Number == run.NoteNumber);
            string noteClass = run.NoteKind == WordStarNoteKind.Footnote ? "footnote" : "endnote";
            // The id joins the class and the number, for example "footnote3". The citation shows
            // the run's number.
            body.Append("<text:note text:id=\"").Append(noteClass).Append(run.NoteNumber).Append("\" text:note-class=\"")
                .Append(noteClass).Append("\">").Append("<text:note-citation>").Append(run.NoteNumber).Append("</text:note-citation>")
                .Append("<text:note-body><text:p text:style-name=\"Standard\">");
            if (note is not null)
            {
                // The note body is its own paragraph, so it gets its own text state instead of
                // sharing the surrounding paragraph's.
                var noteText = new OdtText(body);
                foreach (WordStarRun noteRun in WordStarWriters.NoteRuns(note))
                    AppendStyledText(body, noteText, noteRun, false, styles);
            }
            body.Append("</text:p></text:note-body></text:note>");
            text.AfterInline();
        }
        else AppendStyledText(body, text, run, mono, styles);
    }

    private static void AppendStyledText(StringBuilder body, OdtText text, WordStarRun run, bool mono, OdtStyles styles)
    {
        // Empty runs are skipped so no empty spans are written. A null style means the run is
        // written without a span.
        if (run.Text.Length == 0) return;
        string? textStyle = styles.Text(run, mono);
        if (textStyle is not null) body.Append("<text:span text:style-name=\"").Append(textStyle).Append("\">");
        text.Append(run.Text);
        if (textStyle is not null) body.Append("</text:span>");
    }

    private static void AppendTable(StringBuilder body, IReadOnlyList<WordStarBoxTables.Row> rows, OdtStyles styles)
    {
        // The column count is the widest row, at least one. Shorter rows are padded with empty
        // cells. For example, rows of 3 and 2 cells give 3 columns, and the second row's last cell
        // holds an empty paragraph.
        int columns = rows.Count == 0 ? 1 : Math.Max(1, rows.Max(static row => row.Cells.Count));
        string tableStyle = styles.Table();
        string cellStyle = styles.TableCell();
        // A bold run is built only so the bold text style is interned, and that style is reused
        // for header cells.
        string? boldStyle = styles.Text(new WordStarRun { Text = " ", Bold = true }, false);
        // Tables are named Table1, Table2 and so on through the per-document counter.
        body.Append("<table:table table:name=\"Table").Append(styles.NextTableNumber()).Append("\" table:style-name=\"").Append(tableStyle).Append("\">");
        // One column element with a repeat count covers all columns, since every cell shares one
        // style.
        body.Append("<table:table-column table:number-columns-repeated=\"").Append(columns).Append("\"/>");
        foreach (WordStarBoxTables.Row row in rows)
        {
            body.Append("<table:table-row>");
            for (int c = 0; c < columns; c++)
            {
                body.Append("<table:table-cell table:style-name=\"").Append(cellStyle).Append("\" office:value-type=\"string\">")
                    .Append("<text:p text:style-name=\"Standard\">");
                if (c < row.Cells.Count)
                {
                    WordStarBoxTables.Cell cell = row.Cells[c];
                    if (cell.Header) body.Append("<text:span text:style-name=\"").Append(boldStyle).Append("\">");
                    new OdtText(body).Append(cell.Text);
                    if (cell.Header) body.Append("</text:span>");
                }
                body.Append("</text:p></table:table-cell>");
            }
            body.Append("</table:table-row>");
        }
        body.Append("</table:table>");
    }

    private static string BuildStyles(WordStarDocument doc, PdfPageSetup pdf, OdtStyles styles)
    {
        // Odd-page lines are added to the ordinary header, while even-page lines go with the
        // all-pages lines to header-left further down.
        string[] headerLines = WordStarWriters.AllHeaderLines(doc).Concat(doc.OddHeaderLines).ToArray();
        // The header and footer flags also count even-page lines, so a document with only
        // even-page heads still gets a header or footer band.
        string[] footerLines = WordStarWriters.AllFooterLines(doc).Concat(doc.OddFooterLines).ToArray();
        bool headers = headerLines.Length > 0 || doc.EvenHeaderLines.Count > 0;
        bool footers = footerLines.Length > 0 || doc.EvenFooterLines.Count > 0;
        // Times New Roman is always declared, because the default paragraph style below names it.
        styles.UseFont("Times New Roman");
        // Header and footer fonts are mapped to installed families before they are declared, the
        // same mapping AppendRunningStyle uses.
        if (!string.IsNullOrEmpty(doc.HeaderStyle?.FontFamily)) styles.UseFont(WordStarFonts.InstalledFamily(doc.HeaderStyle!.FontFamily!));
        if (!string.IsNullOrEmpty(doc.FooterStyle?.FontFamily)) styles.UseFont(WordStarFonts.InstalledFamily(doc.FooterStyle!.FontFamily!));

        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.Append("<office:document-styles").Append(Namespaces).Append(" office:version=\"1.2\">");
        styles.AppendFontFaces(sb);
        sb.Append("<office:styles>");
        sb.Append("<style:default-style style:family=\"paragraph\">")
          .Append("<style:paragraph-properties fo:margin-top=\"0in\" fo:margin-bottom=\"0in\" style:tab-stop-distance=\"0.5in\"/>")
          .Append("<style:text-properties style:font-name=\"Times New Roman\" fo:font-size=\"12pt\"/>")
          .Append("</style:default-style>");
        sb.Append("<style:style style:name=\"Standard\" style:family=\"paragraph\" style:class=\"text\"/>");
        AppendRunningStyle(sb, "WSHeader", doc.HeaderAlignment, doc.HeaderStyle);
        AppendRunningStyle(sb, "WSFooter", doc.FooterAlignment, doc.FooterStyle);
        sb.Append("</office:styles>");

        // Running heads are pulled out of the printable area into their own band (WordStar's headers
        // live in the top margin, which the printable area would otherwise cover).
        double headerOffset = doc.Page.HeaderMarginLines / 6.0;
        // Header and footer margins are given in lines at six lines per inch, so 3 lines gives
        // 0.5in.
        double footerOffset = doc.Page.FooterMarginLines / 6.0;
        double headerBand = RunningLineHeightInches(doc.HeaderStyle) * Math.Max(1, headerLines.Length);
        double footerBand = RunningLineHeightInches(doc.FooterStyle) * Math.Max(1, footerLines.Length);
        // The page margin is moved up by the header gap and the band so the body still starts at
        // the original margin. For example, a 1in top margin, a 3-line header margin and one 12pt
        // line give 1 − 0.5 − 0.2 = 0.3in, and header, band and gap end at 1in. The result is
        // floored at 0.2in.
        double topMargin = headers ? Math.Max(0.2, pdf.MarginTopInches - headerOffset - headerBand) : pdf.MarginTopInches;
        double bottomMargin = footers ? Math.Max(0.2, pdf.MarginBottomInches - footerOffset - footerBand) : pdf.MarginBottomInches;
        sb.Append("<office:automatic-styles><style:page-layout style:name=\"pm1\"><style:page-layout-properties")
          .Append(" fo:page-width=\"").Append(Inches(pdf.PageWidthInches)).Append('"')
          .Append(" fo:page-height=\"").Append(Inches(pdf.PageHeightInches)).Append('"')
          .Append(" style:print-orientation=\"").Append(doc.Page.Landscape ? "landscape" : "portrait").Append('"')
          .Append(" fo:margin-top=\"").Append(Inches(topMargin)).Append('"')
          .Append(" fo:margin-bottom=\"").Append(Inches(bottomMargin)).Append('"')
          .Append(" fo:margin-left=\"").Append(Inches(pdf.MarginLeftInches)).Append('"')
          .Append(" fo:margin-right=\"").Append(Inches(pdf.MarginRightInches)).Append('"');
        // A columns child forces the properties element to be closed explicitly, while the
        // single-column case closes it in place.
        if (doc.Page.ColumnCount > 1)
            sb.Append("><style:columns fo:column-count=\"").Append(doc.Page.ColumnCount).Append("\" fo:column-gap=\"").Append(Inches(doc.Page.ColumnGutterInches)).Append("\"/></style:page-layout-properties>");
        else sb.Append("/>");
        // The header's bottom margin and the footer's top margin are the gaps subtracted above,
        // and min-height 0 lets each band shrink to its lines.
        sb.Append("<style:header-style><style:header-footer-properties fo:min-height=\"0in\" fo:margin-bottom=\"").Append(Inches(headerOffset)).Append("\"/></style:header-style>")
          .Append("<style:footer-style><style:header-footer-properties fo:min-height=\"0in\" fo:margin-top=\"").Append(Inches(footerOffset)).Append("\"/></style:footer-style>")
          .Append("</style:page-layout></office:automatic-styles>");

        sb.Append("<office:master-styles><style:master-page style:name=\"").Append(BodyMasterPage).Append("\" style:page-layout-name=\"pm1\">");
        AppendRunningLines(sb, "header", "WSHeader", headerLines);
        // header-left holds the all-pages lines plus the even-page lines, while header holds the
        // all-pages lines plus the odd-page lines. Footers follow the same split.
        AppendRunningLines(sb, "header-left", "WSHeader", WordStarWriters.AllHeaderLines(doc).Concat(doc.EvenHeaderLines).ToArray());
        AppendRunningLines(sb, "footer", "WSFooter", footerLines);
        AppendRunningLines(sb, "footer-left", "WSFooter", WordStarWriters.AllFooterLines(doc).Concat(doc.EvenFooterLines).ToArray());
        sb.Append("</style:master-page>");
        // Same page layout as the body master page, but with no header or footer, which is what
        // leaves the contents page bare.
        sb.Append("<style:master-page style:name=\"").Append(ContentsMasterPage).Append("\" style:page-layout-name=\"pm1\"/>");
        sb.Append("</office:master-styles></office:document-styles>");
        return sb.ToString();
    }

    /// <summary>
    /// A line is taken as 1.2 times the font size, converted from points to inches. The default
    /// 12pt gives 0.2in.
    /// </summary>
    private static double RunningLineHeightInches(WordStarRunningStyle? style) => (style?.FontSizePt ?? 12d) * 1.2 / 72.0;

    private static void AppendRunningStyle(StringBuilder sb, string name, WordStarAlignment alignment, WordStarRunningStyle? style)
    {
        // The class extra parents Standard and sets only the alignment. Text properties are added
        // only when a running style exists and yields any properties.
        sb.Append("<style:style style:name=\"").Append(name).Append("\" style:family=\"paragraph\" style:parent-style-name=\"Standard\" style:class=\"extra\">")
          .Append("<style:paragraph-properties fo:text-align=\"").Append(FoAlign(alignment)).Append("\"/>");
        if (style is not null)
        {
            string? font = string.IsNullOrEmpty(style.FontFamily) ? null : WordStarFonts.InstalledFamily(style.FontFamily!);
            string textProps = OdtStyles.TextProperties(font, style.FontSizePt, style.Bold, style.Italic, style.Underline, false, false, false, null);
            if (textProps.Length > 0) sb.Append("<style:text-properties ").Append(textProps).Append("/>");
        }
        sb.Append("</style:style>");
    }

    // A running head is one paragraph per line: text plus <text:page-number> for each page-number
    // field ('#' in the WordStar header), which renders as the current page number.
    private static void AppendRunningLines(StringBuilder sb, string element, string styleName, IReadOnlyList<string> lines)
    {
        // With no lines, the element is left out entirely, so that page side has no header or
        // footer.
        if (lines.Count == 0) return;
        sb.Append("<style:").Append(element).Append('>');
        foreach (string line in lines)
        {
            sb.Append("<text:p text:style-name=\"").Append(styleName).Append("\">");
            var text = new OdtText(sb);
            // Splitting on '#' puts one page-number field between each pair of segments. "Page #
            // of" gives "Page ", a field, then " of", and "##" gives two adjacent fields.
            string[] segments = line.Split('#');
            for (int s = 0; s < segments.Length; s++)
            {
                text.Append(segments[s]);
                if (s < segments.Length - 1)
                {
                    sb.Append("<text:page-number text:select-page=\"current\">1</text:page-number>");
                    // The field counts as inline content, so a space right after it is written
                    // literally.
                    text.AfterInline();
                }
            }
            sb.Append("</text:p>");
        }
        sb.Append("</style:").Append(element).Append('>');
    }

    /// <summary>
    /// ODF's start and end are used for left and right. An alignment outside these four throws
    /// rather than writing an invalid value.
    /// </summary>
    private static string FoAlign(WordStarAlignment alignment) => alignment switch
    {
        WordStarAlignment.Left => "start",
        WordStarAlignment.Justify => "justify",
        WordStarAlignment.Center => "center",
        WordStarAlignment.Right => "end",
        _ => throw new InvalidOperationException($"Unhandled WordStar alignment: {alignment}.")
    };

    /// <summary>
    /// Hard tabs are written as left stops. Decimal tabs map to char alignment, with the character
    /// set in TabStops.
    /// </summary>
    private static string TabType(WordStarTabKind kind) => kind switch
    {
        WordStarTabKind.Left or WordStarTabKind.Hard => "left",
        WordStarTabKind.Right => "right",
        WordStarTabKind.Center => "center",
        WordStarTabKind.Decimal => "char",
        _ => throw new InvalidOperationException($"Unhandled WordStar tab kind: {kind}.")
    };

    /// <summary>
    /// Uses the invariant culture with up to four decimals and no trailing zeros, so 0.5 gives
    /// "0.5in" and 1.0 gives "1in".
    /// </summary>
    private static string Inches(double value) => value.ToString("0.####", CultureInfo.InvariantCulture) + "in";

    private static void WriteEntry(ZipArchive zip, string name, string text)
    {
        using Stream stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // UTF-8 without a byte-order mark. The writer is declared after the stream, so it is
        // disposed and flushed before the entry stream closes.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(text);
    }

    // The body master page (with the document's first page number) is applied once, to the first
    // body paragraph, and only when numbering restarts after the contents or at another first page.
    private static string? TakeBodyMasterPage(ref bool first, ref bool restart)
    {
        // The first call clears the flag whether or not it returns a master page, so every later
        // call returns null.
        if (!first) return null;
        first = false;
        return restart ? BodyMasterPage : null;
    }

    // Appends text content: runs of spaces become <text:s/>, tabs and line feeds become elements,
    // XML special characters are escaped and characters XML cannot carry are dropped.
    private sealed class OdtText
    {
        /// <summary>
        /// Shared with the caller's builder. Elements the caller appends between calls interleave
        /// with this text.
        /// </summary>
        private readonly StringBuilder output;
        /// <summary>
        /// True at the start and after tabs, line breaks and flushed spaces, meaning a literal
        /// space there would be collapsed by ODF.
        /// </summary>
        private bool afterSpace;
        private int pendingSpaces;

        public OdtText(StringBuilder sb)
        {
            output = sb;
            afterSpace = true;
        }

        /// <summary>
        /// Append always flushes before returning, so between calls the only state carried over is
        /// afterSpace, and this resets it after inline content.
        /// </summary>
        public void AfterInline()
        {
            FlushSpaces();
            afterSpace = false;
        }

        public void Append(string text)
        {
            foreach (char c in text)
            {
                if (c == ' ')
                {
                    pendingSpaces++;
                    continue;
                }
                FlushSpaces();
                switch (c)
                {
                    // Carriage returns are dropped. Any spaces before them have already been
                    // flushed.
                    case '\r':
                        continue;
                    case '\t':
                        output.Append("<text:tab/>");
                        // A tab or line break counts like whitespace, so a following space must be
                        // written as <text:s>.
                        afterSpace = true;
                        continue;
                    case '\n':
                        output.Append("<text:line-break/>");
                        afterSpace = true;
                        continue;
                    case '&':
                        output.Append("&amp;");
                        break;
                    case '<':
                        output.Append("&lt;");
                        break;
                    case '>':
                        output.Append("&gt;");
                        break;
                    default:
                        // Remaining control characters and U+FFFE and U+FFFF cannot appear in XML,
                        // so they are dropped without writing anything.
                        if (char.IsControl(c) || c == '\uFFFE' || c == '\uFFFF') continue;
                        output.Append(c);
                        break;
                }
                afterSpace = false;
            }
            FlushSpaces();
        }

        private void FlushSpaces()
        {
            // When the previous output was ordinary text, one literal space is written and only
            // the rest become <text:s>. For example, "a   b" gives a, a space, <text:s
            // text:c="2"/>, then b. Otherwise all of them become <text:s> elements.
            if (pendingSpaces == 0) return;
            int count = pendingSpaces;
            pendingSpaces = 0;
            if (!afterSpace)
            {
                output.Append(' ');
                count--;
            }
            if (count == 1) output.Append("<text:s/>");
            else if (count > 1) output.Append("<text:s text:c=\"").Append(count).Append("\"/>");
            afterSpace = true;
        }
    }

    // Collects the styles a document needs and interns identical ones. Every paragraph style
    // parents the "Standard" style.
    private sealed class OdtStyles
    {
        /// <summary>
        /// Keyed by the full property string, so identical formatting shares one name. Names run
        /// T1, T2 and so on in creation order.
        /// </summary>
        private readonly Dictionary<string, string> textStyles = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by every Paragraph input joined with '|', so the same layout with and without a
        /// master page or restart gives two styles.
        /// </summary>
        private readonly Dictionary<string, string> paragraphStyles = new(StringComparer.Ordinal);
        /// <summary>
        /// Sorted and compared without regard to case, so families differing only in case are
        /// declared once, in a stable order.
        /// </summary>
        private readonly SortedSet<string> fonts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Style definitions accumulate here in creation order and become content.xml's automatic
        /// styles.
        /// </summary>
        private readonly StringBuilder xml = new();
        private bool tableStylesAdded;
        private int tableCount;

        public void UseFont(string family) => fonts.Add(family);

        public int NextTableNumber() => ++tableCount;

        // Returns null when the run needs no extra character formatting (matches the Standard style).
        public string? Text(WordStarRun run, bool mono)
        {
            // Monospace runs carry no family or size, so the paragraph's Courier New 10pt applies.
            // Runs marked MissingGraphic are shown in italic.
            string? family = mono || string.IsNullOrEmpty(run.FontFamily) ? null : WordStarFonts.InstalledFamily(run.FontFamily!);
            string properties = TextProperties(family, mono ? null : run.FontSizePt, run.Bold, run.Italic || run.MissingGraphic,
                run.Underline, run.Strikeout, run.Superscript, run.Subscript, run.ColorHex);
            // An empty property string means the run matches Standard and gets no span.
            if (properties.Length == 0) return null;
            if (textStyles.TryGetValue(properties, out string? name)) return name;
            if (family is not null) fonts.Add(family);
            name = "T" + (textStyles.Count + 1);
            textStyles[properties] = name;
            xml.Append("<style:style style:name=\"").Append(name).Append("\" style:family=\"text\"><style:text-properties ")
               .Append(properties).Append("/></style:style>");
            return name;
        }

        // Paragraph styles parent "Standard". Page breaks, the master page and a page-number restart
        // ride on the style.
        public string Paragraph(string paragraphProps, string? tabStops, string? textProps, string? masterPage, int? pageNumber)
        {
            string key = paragraphProps + "|" + tabStops + "|" + textProps + "|" + masterPage + "|" + pageNumber;
            if (paragraphStyles.TryGetValue(key, out string? name)) return name;
            name = "P" + (paragraphStyles.Count + 1);
            paragraphStyles[key] = name;
            xml.Append("<style:style style:name=\"").Append(name).Append("\" style:family=\"paragraph\" style:parent-style-name=\"Standard\"");
            if (masterPage is not null) xml.Append(" style:master-page-name=\"").Append(masterPage).Append('"');
            xml.Append("><style:paragraph-properties");
            if (paragraphProps.Length > 0) xml.Append(' ').Append(paragraphProps);
            // A restart number is written only when given, and Write passes one only alongside the
            // body master page.
            if (pageNumber is int restart) xml.Append(" style:page-number=\"").Append(restart).Append('"');
            if (tabStops is null) xml.Append("/>");
            else xml.Append('>').Append(tabStops).Append("</style:paragraph-properties>");
            if (textProps is not null) xml.Append("<style:text-properties ").Append(textProps).Append("/>");
            xml.Append("</style:style>");
            return name;
        }

        public string Table()
        {
            AddTableStyles();
            return "WSTable";
        }

        public string TableCell()
        {
            AddTableStyles();
            return "WSTableCell";
        }

        private void AddTableStyles()
        {
            // Both table styles are appended together, once per document, on whichever of Table or
            // TableCell is called first.
            if (tableStylesAdded) return;
            tableStylesAdded = true;
            xml.Append("<style:style style:name=\"WSTable\" style:family=\"table\"><style:table-properties table:align=\"left\" fo:margin-bottom=\"0.1in\"/></style:style>")
               .Append("<style:style style:name=\"WSTableCell\" style:family=\"table-cell\"><style:table-cell-properties fo:padding=\"0.04in\" fo:border=\"0.5pt solid #333333\"/></style:style>");
        }

        public string AutomaticStylesXml() => xml.ToString();

        public void AppendFontFaces(StringBuilder sb)
        {
            sb.Append("<office:font-face-decls>");
            foreach (string family in fonts)
            {
                // Ampersands and double quotes are escaped for the attribute. svg:font-family
                // wraps the name in single quotes after removing any apostrophes from it.
                string escaped = family.Replace("&", "&amp;", StringComparison.Ordinal).Replace("\"", "&quot;", StringComparison.Ordinal);
                sb.Append("<style:font-face style:name=\"").Append(escaped).Append("\" svg:font-family=\"'")
                  .Append(escaped.Replace("'", "", StringComparison.Ordinal)).Append("'\"/>");
            }
            sb.Append("</office:font-face-decls>");
        }

        public static string TextProperties(string? family, double? sizePt, bool bold, bool italic, bool underline, bool strikeout, bool superscript, bool subscript, string? color)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(family)) parts.Add("style:font-name=\"" + family!.Replace("&", "&amp;", StringComparison.Ordinal).Replace("\"", "&quot;", StringComparison.Ordinal) + "\"");
            // Size uses at most one decimal, so 10.5 gives "10.5pt" and 12 gives "12pt". A null or
            // non-positive size is left out.
            if (sizePt is > 0) parts.Add("fo:font-size=\"" + sizePt.Value.ToString("0.#", CultureInfo.InvariantCulture) + "pt\"");
            if (bold) parts.Add("fo:font-weight=\"bold\"");
            if (italic) parts.Add("fo:font-style=\"italic\"");
            if (underline) parts.Add("style:text-underline-style=\"solid\" style:text-underline-width=\"auto\" style:text-underline-color=\"font-color\"");
            if (strikeout) parts.Add("style:text-line-through-style=\"solid\"");
            // Superscript wins when both positions are set.
            if (superscript) parts.Add("style:text-position=\"super 58%\"");
            else if (subscript) parts.Add("style:text-position=\"sub 58%\"");
            // Only a seven-character value starting with '#' is accepted, and it is lowercased.
            // Any other color is ignored.
            if (!string.IsNullOrEmpty(color) && color!.Length == 7 && color[0] == '#') parts.Add("fo:color=\"" + color.ToLowerInvariant() + "\"");
            // An empty result means no property applied, which Text treats as needing no style.
            return string.Join(" ", parts);
        }
    }
}
