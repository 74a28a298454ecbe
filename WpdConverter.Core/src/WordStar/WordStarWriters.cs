/*
 * Renders a parsed WordStarDocument as plain text, Markdown, HTML or RTF strings, writes it as a
 * DOCX package, and hands ODT to WordStarOdtWriter. Each writer walks doc.Paragraphs in order into
 * a local StringBuilder or Open XML tree, so nothing is kept between calls. The HTML, RTF and DOCX
 * writers first let WordStarBoxTables.TryRead claim a span of paragraphs as a table, then set
 * paragraphs with box-drawing characters in a monospaced font. Shared helpers pick running header
 * and footer lines, drop contents lists without text, and turn '#' in running lines into a page
 * number. RTF fills its font and colour tables before any run, since runs look up their indexes
 * there.
 */
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Net;

namespace WpdConverter.Core.Conversion.WordStar;

/// <summary>
/// Has no fields. Every method is static and works only on its arguments, so the writers can be
/// called in any order and more than once for the same document.
/// </summary>
internal static class WordStarWriters
{
    /// <summary>
    /// The output order is header lines, body paragraphs, footnotes, endnotes, contents, index,
    /// then footer lines. All running lines are written once, at the top or bottom, and formatting
    /// is dropped.
    /// </summary>
    public static string ToText(WordStarDocument doc)
    {
        var sb = new StringBuilder();
        // Trim strips leading and trailing whitespace from each running line, so any centring or
        // right alignment done with spaces is lost here.
        foreach (var h in AllHeaderLines(doc)) sb.AppendLine(h.Trim());
        foreach (var para in doc.Paragraphs)
        {
            // A page break shows only as one empty line before the paragraph. Each paragraph
            // itself ends with a single line break, so paragraphs are not separated by blank
            // lines.
            if (para.PageBreakBefore) sb.AppendLine();
            foreach (var run in para.Runs)
            {
                // The pattern fails for both a null and an empty byte array, so such a run falls
                // back to its Text. A real image becomes a placeholder such as "[graphic]" when it
                // has no name.
                if (run.ImagePng is { Length: > 0 })
                    sb.Append('[').Append(run.ImageName ?? "graphic").Append(']');
                else sb.Append(run.Text);
            }
            sb.AppendLine();
        }
        AppendNotesText(sb, "Footnotes", doc.Footnotes);
        AppendNotesText(sb, "Endnotes", doc.Endnotes);
        // All contents lists are flattened into one section, and each entry is printed with
        // WordStarTocEntry.ToString.
        AppendNamedText(sb, "Contents", TocLists(doc).SelectMany(l => l).Select(e => e.ToString()).ToArray());
        AppendNamedText(sb, "Index", doc.IndexEntries);
        // Footer lines come after the index, so they close the text output.
        foreach (var f in AllFooterLines(doc)) sb.AppendLine(f.Trim());
        return sb.ToString();
    }

    /// <summary>
    /// Writes only the body paragraphs. Running lines, notes, contents and index are left out. Each
    /// paragraph is followed by a blank line, as Markdown needs to keep paragraphs apart.
    /// </summary>
    public static string ToMarkdown(WordStarDocument doc)
    {
        var sb = new StringBuilder();
        foreach (var para in doc.Paragraphs)
        {
            // This check comes before the page-break check, so a page break on a blank-line
            // paragraph produces no output.
            if (para.IsBlankLine) continue;
            if (para.PageBreakBefore) sb.AppendLine();
            foreach (var run in para.Runs)
            {
                if (run.ImagePng is { Length: > 0 })
                {
                    var alt = run.ImageName ?? "graphic";
                    // The image is embedded as a base64 data URI, so the Markdown does not depend
                    // on any other file. The alt text is escaped like ordinary text.
                    sb.Append("![").Append(EscapeMd(alt)).Append("](data:image/png;base64,")
                        .Append(Convert.ToBase64String(run.ImagePng)).Append(')');
                    continue;
                }
                // EscapeMd escapes backslash, asterisk and underscore, the characters the emphasis
                // markers below are made of.
                var t = EscapeMd(run.Text);
                // Bold takes precedence over italic: a run that is both gets only "**". Strikeout
                // wraps outside, so a bold struck run "a" becomes "~~**a**~~".
                if (run.Bold) t = "**" + t + "**";
                else if (run.Italic) t = "*" + t + "*";
                if (run.Strikeout) t = "~~" + t + "~~";
                sb.Append(t);
            }
            sb.AppendLine().AppendLine();
        }
        // TrimEnd removes the trailing blank lines, and exactly one newline is added back. An
        // empty document yields just a newline.
        return sb.ToString().TrimEnd() + Environment.NewLine;
    }

    public static string ToHtml(WordStarDocument doc, bool includePageCss = true)
    {
        // ToPdfPageSetup supplies page size and margins in inches, which the @page rule below
        // uses.
        var page = doc.Page.ToPdfPageSetup();
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.Append("<html lang=\"en\"><head><meta charset=\"utf-8\"/>");
        sb.AppendLine("<title>WordStar document</title><style>");
        sb.AppendLine("body{font-family:Georgia,'Times New Roman',serif;font-size:12pt;color:#111;}");
        // Columns are emitted only for two or more. The gutter uses invariant culture with up to
        // three decimals, so 0.5 becomes "0.5in" whatever the machine's locale.
        if (doc.Page.ColumnCount > 1)
        {
            sb.Append("body{column-count:").Append(doc.Page.ColumnCount).Append(";column-gap:")
                .Append(doc.Page.ColumnGutterInches.ToString("0.###", CultureInfo.InvariantCulture)).Append("in;}");
            sb.AppendLine();
        }
        // LineHeightCss picks one value for the whole document. HtmlParagraphStyle can override it
        // per paragraph.
        sb.Append("body,p{line-height:").Append(LineHeightCss(doc.Page)).AppendLine(";}");
        sb.AppendLine("p{margin:0;white-space:pre-wrap;}");
        sb.AppendLine("pre.ws-table{font-family:Consolas,'Courier New',monospace;font-size:11pt;line-height:1.15;margin:0 0 0.75em 0;white-space:pre;}");
        sb.AppendLine("table.ws-box-table{border-collapse:collapse;margin:0 0 0.75em 0;font-family:Consolas,'Courier New',monospace;font-size:11pt;}");
        sb.AppendLine("table.ws-box-table th,table.ws-box-table td{border:1px solid #333;padding:0.2em 0.6em;text-align:left;}");
        sb.AppendLine("img.ws-graphic{max-width:100%;height:auto;display:block;margin:0.5em 0;}");
        sb.AppendLine("span.ws-missing-graphic{display:inline-block;border:1px dashed #888;padding:0.2em 0.5em;color:#555;font-size:10pt;}");
        sb.AppendLine("section.ws-toc,section.ws-index,section.ws-notes{margin:1.5em 0;padding-top:0.75em;}");
        sb.AppendLine("section.ws-toc{border-bottom:1px solid #ccc;}");
        sb.AppendLine("p.ws-toc-entry{display:flex;gap:1em;}p.ws-toc-entry span.ws-toc-text{flex:1 1 auto;}");
        sb.AppendLine("section.ws-index,section.ws-notes{border-top:1px solid #ccc;}");
        // HtmlRunningLine leaves the ws-page-number spans empty where '#' stood. This rule makes
        // them display "1" in the on-screen header and footer.
        sb.AppendLine("header span.ws-page-number::after,footer span.ws-page-number::after{content:\"1\";}");
        sb.AppendLine("header.ws-header-even,footer.ws-footer-even{opacity:0.85;}");
        // Turns off ink skipping so underlines run unbroken under descenders. The underline
        // element also sets the same property inline.
        if (doc.Page.ContinuousUnderline)
            sb.AppendLine("u{text-decoration-skip-ink:none;}");
        // The counter advances once per p element, so the numbers count paragraphs rather than
        // wrapped lines. Character-graphics blocks are pre elements and are not counted.
        if (doc.Page.LineNumbering)
        {
            sb.AppendLine("body.ws-line-numbers{counter-reset:wsline;}");
            sb.AppendLine("body.ws-line-numbers p{counter-increment:wsline;padding-left:2.4em;position:relative;}");
            sb.AppendLine("body.ws-line-numbers p::before{content:counter(wsline);position:absolute;left:0;color:#888;font-size:9pt;}");
        }
        if (includePageCss)
        {
            // The margin order is top, right, bottom, left, matching CSS shorthand. Every length
            // uses invariant culture so a comma decimal separator never appears in the CSS.
            sb.Append("@page{size:").Append(page.PageWidthInches.ToString("0.###", CultureInfo.InvariantCulture))
                .Append("in ").Append(page.PageHeightInches.ToString("0.###", CultureInfo.InvariantCulture)).Append("in;")
                .Append("margin:")
                .Append(page.MarginTopInches.ToString("0.###", CultureInfo.InvariantCulture)).Append("in ")
                .Append(page.MarginRightInches.ToString("0.###", CultureInfo.InvariantCulture)).Append("in ")
                .Append(page.MarginBottomInches.ToString("0.###", CultureInfo.InvariantCulture)).Append("in ")
                .Append(page.MarginLeftInches.ToString("0.###", CultureInfo.InvariantCulture)).Append("in;}");
            sb.AppendLine();
            // Adds margin boxes for printed running text. It also hides the ws-running header and
            // footer in print so the same text does not appear twice.
            AppendRunningPageBoxes(sb, doc);
            // Contents go on a named page, ws-toc, that clears all six margin boxes.
            // "counter-increment:page 0" keeps the page counter from advancing there. break-after
            // makes the body start on a new page.
            if (TocLists(doc).Count > 0)
            {
                sb.AppendLine("div.ws-contents{page:ws-toc;break-after:page;}div.ws-contents section.ws-toc{border-bottom:none;}");
                sb.AppendLine("@page ws-toc{counter-increment:page 0;@top-left{content:none;}@top-center{content:none;}@top-right{content:none;}@bottom-left{content:none;}@bottom-center{content:none;}@bottom-right{content:none;}}");
            }
        }
        sb.AppendLine("</style></head>");
        sb.Append("<body");
        // The body gets one class per active feature. With no features, no class attribute is
        // written at all.
        var classes = new List<string>();
        if (doc.Era == WordStarEra.Windows)
            classes.Add("ws-windows");
        if (doc.Page.LineNumbering)
            classes.Add("ws-line-numbers");
        if (classes.Count > 0)
            sb.Append(" class=\"").Append(string.Join(" ", classes)).Append('"');
        sb.AppendLine(">");
        // Only the all-pages lines get alignment and running style. The odd and even lines get
        // just their class, so they show with default alignment and font.
        AppendHtmlLines(sb, "header", AllHeaderLines(doc), "ws-running", doc.HeaderAlignment, doc.HeaderStyle);
        AppendHtmlLines(sb, "header", doc.OddHeaderLines, "ws-header-odd");
        AppendHtmlLines(sb, "header", doc.EvenHeaderLines, "ws-header-even");
        AppendHtmlContents(sb, doc);
        // When any paragraph carries the marker, the endnotes are printed at every marker
        // paragraph and not again at the end. Otherwise they follow the footnotes after the body.
        var hasInlineEndnotes = doc.Paragraphs.Any(p => p.PrintEndnotesHere);
        // Tracks an open pre element that collects consecutive character-graphics paragraphs.
        // Every other kind of output closes it first, so no p, div or table ever lands inside the
        // pre.
        var wsTableOpen = false;
        for (var i = 0; i < doc.Paragraphs.Count; i++)
        {
            var para = doc.Paragraphs[i];
            // The marker paragraph itself writes no text, only the endnotes section in its place.
            if (para.PrintEndnotesHere)
            {
                if (wsTableOpen) { sb.AppendLine("</pre>"); wsTableOpen = false; }
                AppendHtmlNotes(sb, "Endnotes", "ws-endnotes", doc.Endnotes);
                continue;
            }
            // TryRead reports how many paragraphs the table used up. The loop adds one of them
            // itself, so i moves forward by consumed - 1.
            if (WordStarBoxTables.TryRead(doc.Paragraphs, i, out var consumed, out var boxedRows))
            {
                if (wsTableOpen) { sb.AppendLine("</pre>"); wsTableOpen = false; }
                WordStarBoxTables.AppendHtml(sb, boxedRows);
                i += consumed - 1;
                continue;
            }
            // The open pre is closed before the break div. A character-graphics paragraph with a
            // page break therefore starts a new pre after the break.
            if (para.PageBreakBefore)
            {
                if (wsTableOpen) { sb.AppendLine("</pre>"); wsTableOpen = false; }
                sb.AppendLine("<div style=\"page-break-before:always\"></div>");
            }
            if (IsCharacterGraphicsParagraph(para))
            {
                // Consecutive graphics paragraphs share one pre and are joined by a bare newline,
                // which keeps their columns aligned. The first one has no leading newline.
                // Alignment and indent from HtmlParagraphStyle are not applied to these lines.
                if (!wsTableOpen)
                {
                    sb.Append("<pre class=\"ws-table\">");
                    wsTableOpen = true;
                }
                else sb.Append('\n');
                foreach (var run in para.Runs)
                    sb.Append(FormatHtmlRun(run, doc.Page.ContinuousUnderline));
                continue;
            }
            if (wsTableOpen) { sb.AppendLine("</pre>"); wsTableOpen = false; }
            // Returns an empty string when the paragraph has nothing to set. In that case the p
            // element gets no style attribute.
            var paraStyle = HtmlParagraphStyle(para, doc.Page);
            sb.Append("<p");
            if (paraStyle.Length > 0) sb.Append(" style=\"").Append(paraStyle).Append('"');
            sb.Append('>');
            // A blank line gets a non-breaking space so the empty p keeps one line of height.
            if (para.IsBlankLine) sb.Append("&nbsp;");
            foreach (var run in para.Runs)
                sb.Append(FormatHtmlRun(run, doc.Page.ContinuousUnderline));
            sb.AppendLine("</p>");
        }
        // Closes a pre that is still open when the last paragraph was character graphics.
        if (wsTableOpen) sb.AppendLine("</pre>");
        AppendHtmlNotes(sb, "Footnotes", "ws-footnotes", doc.Footnotes);
        if (!hasInlineEndnotes)
            AppendHtmlNotes(sb, "Endnotes", "ws-endnotes", doc.Endnotes);
        AppendNamedList(sb, "Index", "ws-index", doc.IndexEntries);
        // Document comments become HTML comments, so they travel with the page without being
        // shown. Their text is HTML-encoded first.
        foreach (var comment in doc.Comments)
            sb.Append("<!-- ").Append(WebUtility.HtmlEncode(comment.Text).Replace("-->", "-- >", StringComparison.Ordinal)).AppendLine(" -->");
        // Footers mirror the header calls: the all-pages lines with alignment and style, then the
        // odd and even lines by class only.
        AppendHtmlLines(sb, "footer", AllFooterLines(doc), "ws-running", doc.FooterAlignment, doc.FooterStyle);
        AppendHtmlLines(sb, "footer", doc.OddFooterLines, "ws-footer-odd");
        AppendHtmlLines(sb, "footer", doc.EvenFooterLines, "ws-footer-even");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// The font table starts with three fixed families, so \f0 is the body font and \f1 is the
    /// monospaced font used for character graphics. Families from runs and from the header and
    /// footer styles follow, each added only once. The colour table starts with black, then adds
    /// each distinct run colour.
    /// </summary>
    public static string ToRtf(WordStarDocument doc)
    {
        var fonts = new List<string> { "Times New Roman", "Courier New", "Arial" };
        foreach (var family in doc.Paragraphs.SelectMany(p => p.Runs)
                     .Select(r => r.FontFamily)
                     .Append(doc.HeaderStyle?.FontFamily)
                     .Append(doc.FooterStyle?.FontFamily))
        {
            // The comparison ignores case, so "arial" is not added next to "Arial". The lookups in
            // AppendRtfTextRun and AppendRtfHeaderFooter ignore case in the same way, so their
            // indexes match this list.
            if (!string.IsNullOrEmpty(family) && !fonts.Contains(family, StringComparer.OrdinalIgnoreCase))
                fonts.Add(family);
        }

        // The "\colortbl;" written below begins with an empty entry, which is the auto colour,
        // \cf0. List index i therefore maps to \cf(i+1), so black is \cf1.
        var colors = new List<string> { "#000000" };
        foreach (var para in doc.Paragraphs)
            foreach (var run in para.Runs)
                if (!string.IsNullOrEmpty(run.ColorHex) && !colors.Contains(run.ColorHex, StringComparer.OrdinalIgnoreCase))
                    colors.Add(run.ColorHex);

        var sb = new StringBuilder();
        sb.Append("{\\rtf1\\ansi\\deff0{\\fonttbl");
        for (var i = 0; i < fonts.Count; i++)
            sb.Append("{\\f").Append(i).Append(' ').Append(WordStarFonts.InstalledFamily(fonts[i])).Append(";}");
        sb.Append("}{\\colortbl;");
        foreach (var c in colors)
        {
            // ParseHexColor gives black for any value that is not six characters after the '#'.
            var (r, g, b) = ParseHexColor(c);
            sb.Append("\\red").Append(r).Append("\\green").Append(g).Append("\\blue").Append(b).Append(';');
        }
        sb.Append('}');
        var page = doc.Page.ToPdfPageSetup();
        // Twips clamps negative inches to 0 and rounds. At 1440 twips per inch, a 1.25 in margin
        // becomes \margl1800.
        sb.Append("\\paperw").Append(Twips(page.PageWidthInches))
            .Append("\\paperh").Append(Twips(page.PageHeightInches))
            .Append("\\margl").Append(Twips(page.MarginLeftInches))
            .Append("\\margr").Append(Twips(page.MarginRightInches))
            .Append("\\margt").Append(Twips(page.MarginTopInches))
            .Append("\\margb").Append(Twips(page.MarginBottomInches));
        if (doc.Page.Landscape)
            sb.Append("\\landscape");
        // Any odd or even running line turns on facing pages, so the \headerr, \headerl, \footerr
        // and \footerl groups below take effect.
        if (doc.OddHeaderLines.Count > 0 || doc.EvenHeaderLines.Count > 0 || doc.OddFooterLines.Count > 0 ||
            doc.EvenFooterLines.Count > 0)
            sb.Append("\\facingp");
        // Sets the defaults to \f0 at \fs24, which is 24 half-points, or 12pt.
        sb.Append("\\f0\\fs24 ");
        var tocLists = TocLists(doc);
        // The contents lists form their own section before the body. \sect ends it, so the body
        // section can restart its page numbers. Lists after the first are separated by an empty
        // paragraph.
        if (tocLists.Count > 0)
        {
            // The right tab for page numbers sits at the text width. For example, a 8.5 in page
            // with 1 in margins on each side gives 6.5 in, or 9360 twips.
            var tocRightTab = Twips(page.PageWidthInches - page.MarginLeftInches - page.MarginRightInches);
            sb.Append("\\sectd ");
            for (var listIndex = 0; listIndex < tocLists.Count; listIndex++)
            {
                if (listIndex > 0)
                    sb.Append("\\pard\\plain\\f0\\fs24\\par ");
                foreach (var entry in tocLists[listIndex])
                {
                    sb.Append("\\pard\\plain\\f0\\fs24");
                    if (entry.PageBreakBefore)
                        sb.Append("\\pagebb");
                    // RtfAlign ends in a space. TrimEnd removes it, because more control words may
                    // follow before the single space written next.
                    sb.Append(RtfAlign(entry.Alignment).TrimEnd());
                    if (entry.PageNumber is not null)
                        sb.Append("\\tqr\\tx").Append(tocRightTab);
                    sb.Append(' ');
                    foreach (var run in TocRuns(entry))
                        AppendRtfTextRun(sb, run, fonts, colors, false);
                    if (entry.PageNumber is { } pageNumber)
                        sb.Append("\\tab ").Append(pageNumber.ToString(CultureInfo.InvariantCulture));
                    sb.Append("\\par ");
                }
            }
            sb.Append("\\sect ");
        }
        // Header and footer distances are counted in lines at six per inch. For example, 3 lines
        // is 0.5 in, which is 720 twips.
        sb.Append("\\sectd\\headery").Append(Twips(doc.Page.HeaderMarginLines / 6d))
            .Append("\\footery").Append(Twips(doc.Page.FooterMarginLines / 6d));
        // The body restarts at FirstPageNumber whenever a contents section came before it.
        // Otherwise it restarts only when the first page number is not 1.
        if (tocLists.Count > 0 || doc.FirstPageNumber != 1)
            sb.Append("\\pgnrestart\\pgnstarts").Append(doc.FirstPageNumber);
        // The column gap is at least 120 twips. A gutter of 0.05 in gives 72 twips, which is
        // raised to 120.
        if (doc.Page.ColumnCount > 1)
            sb.Append("\\cols").Append(doc.Page.ColumnCount).Append("\\colsx")
                .Append(Math.Max(120, (int)(doc.Page.ColumnGutterInches * WordStarMeasurements.TwipsPerInch)));
        // Numbers every line, 360 twips (a quarter inch) from the text, and restarts the count on
        // each page.
        if (doc.Page.LineNumbering)
            sb.Append("\\linemod1\\linex360\\linerestart");
        // Continuous underline needs nothing here: each underlined run's \ul already underlines
        // the spaces between its words.
        sb.Append("\\pard\\plain\\f0\\fs24 ");
        // \header holds the all-pages lines. \headerr (right, odd pages) receives only the
        // odd-page lines, while \headerl (left, even pages) receives the all-pages lines followed
        // by the even-page lines. Footers follow the same pattern. An empty list writes no group.
        AppendRtfHeaderFooter(sb, "header", AllHeaderLines(doc), doc.HeaderAlignment, doc.HeaderStyle, fonts);
        AppendRtfHeaderFooter(sb, "headerr", doc.OddHeaderLines, doc.HeaderAlignment, doc.HeaderStyle, fonts);
        AppendRtfHeaderFooter(sb, "headerl", AllHeaderLines(doc).Concat(doc.EvenHeaderLines).ToArray(), doc.HeaderAlignment, doc.HeaderStyle, fonts);
        AppendRtfHeaderFooter(sb, "footer", AllFooterLines(doc), doc.FooterAlignment, doc.FooterStyle, fonts);
        AppendRtfHeaderFooter(sb, "footerr", doc.OddFooterLines, doc.FooterAlignment, doc.FooterStyle, fonts);
        AppendRtfHeaderFooter(sb, "footerl", AllFooterLines(doc).Concat(doc.EvenFooterLines).ToArray(), doc.FooterAlignment, doc.FooterStyle, fonts);
        for (var i = 0; i < doc.Paragraphs.Count; i++)
        {
            var para = doc.Paragraphs[i];
            // A table consumes several paragraphs. The loop's own increment adds one of them, so i
            // moves forward by consumed - 1.
            if (WordStarBoxTables.TryRead(doc.Paragraphs, i, out var consumed, out var boxedRows))
            {
                AppendRtfTable(sb, boxedRows);
                i += consumed - 1;
                continue;
            }
            // \pard resets all paragraph formatting, so nothing carries over from the previous
            // paragraph. \pagebb starts the paragraph on a new page.
            sb.Append("\\pard");
            if (para.PageBreakBefore) sb.Append("\\pagebb");
            sb.Append(' ');
            // \column breaks to the next column before any of the paragraph's text.
            if (para.ColumnBreakBefore)
                sb.Append("\\column ");
            sb.Append(RtfAlign(para.Alignment));
            if (para.LeftIndentTwips != 0)
                sb.Append("\\li").Append(para.LeftIndentTwips).Append(' ');
            if (para.RightIndentTwips != 0)
                sb.Append("\\ri").Append(para.RightIndentTwips).Append(' ');
            if (para.FirstLineIndentTwips != 0)
                sb.Append("\\fi").Append(para.FirstLineIndentTwips).Append(' ');
            // Stops are grouped by position, and the last stop defined at each position wins. They
            // are then written in ascending order, each with its kind and leader before its \tx.
            // For example, 720 Left, 720 Right and 360 become 360 Left, then 720 Right.
            foreach (var stop in para.TabStops.GroupBy(s => s.PositionTwips).Select(g => g.Last()).OrderBy(s => s.PositionTwips))
            {
                sb.Append(RtfTabKind(stop.Kind));
                // A '.' leader becomes dots and a '*' leader becomes middle dots. Any other leader
                // character writes no leader.
                if (stop.Leader == '.') sb.Append("\\tldot ");
                else if (stop.Leader == '*') sb.Append("\\tlmdot ");
                sb.Append("\\tx").Append(stop.PositionTwips).Append(' ');
            }
            // The paragraph's own multiple wins: 2 gives \sl480\slmult1, which is double spacing.
            // Otherwise the page VMI is used as an exact height in twips, then auto leading as
            // single spacing. With none of these, the reader's default applies.
            if (para.LineSpacing > 1)
                sb.Append("\\sl").Append(para.LineSpacing * 240).Append("\\slmult1 ");
            else if (doc.Page.LineHeightVmi > 0)
                sb.Append("\\sl").Append(doc.Page.LineHeightVmi).Append("\\slmult0 ");
            else if (doc.Page.AutoLeading)
                sb.Append("\\sl240\\slmult1 ");
            // Boxed paragraphs switch to \f1 at 10pt, and their runs are written with mono set so
            // they stay in that font. The font is switched back to \f0 at 12pt after the runs.
            var boxedParagraph = IsCharacterGraphicsParagraph(para);
            if (boxedParagraph)
                sb.Append("\\f1\\fs20 ");
            foreach (var run in para.Runs)
                if (run.ImagePng is { Length: > 0 })
                    AppendRtfPng(sb, run);
                else if (run.NoteKind is WordStarNoteKind.Footnote or WordStarNoteKind.Endnote)
                {
                    // The note is found by kind and number. When none matches, the footnote group
                    // is still written, but with an empty body.
                    var note = (run.NoteKind == WordStarNoteKind.Footnote ? doc.Footnotes : doc.Endnotes)
                        .FirstOrDefault(n => n.Number == run.NoteNumber);
                    // The superscript mark is written first, and the \footnote destination group
                    // follows it directly. The reader anchors the note at that point.
                    sb.Append("{\\super ").Append(EscapeRtf(run.Text)).Append("}{\\footnote\\pard\\plain ");
                    if (note is not null)
                        foreach (var noteRun in NoteRuns(note))
                            AppendRtfTextRun(sb, noteRun, fonts, colors, false);
                    sb.Append('}');
                }
                else AppendRtfTextRun(sb, run, fonts, colors, boxedParagraph);
            if (boxedParagraph)
                sb.Append("\\f0\\fs24 ");
            sb.Append("\\par ");
        }
        // Closes the group opened by "{\rtf1".
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Converts the pixel size to twips at 96 pixels per inch. At 1440 twips per inch that is 15
    /// twips per pixel, with 1 as the minimum. The PNG bytes are written as lowercase hex, two
    /// digits per byte, inside a \pict group.
    /// </summary>
    private static void AppendRtfPng(StringBuilder sb, WordStarRun run)
    {
        var data = run.ImagePng!;
        var wTwips = Math.Max(1, run.ImageWidthPx * WordStarMeasurements.TwipsPerInch / 96);
        var hTwips = Math.Max(1, run.ImageHeightPx * WordStarMeasurements.TwipsPerInch / 96);
        // Limits the width to 8640 twips, or 6 in at 1440 per inch, and scales the height in
        // proportion with integer division. For example, 800 by 600 px gives 12000 by 9000 twips,
        // which becomes 8640 by 6480.
        if (wTwips > 8640) { hTwips = Math.Max(1, hTwips * 8640 / wTwips); wTwips = 8640; }
        sb.Append("{\\pict\\pngblip\\picwgoal").Append(wTwips).Append("\\pichgoal").Append(hTwips).Append(' ');
        foreach (var b in data)
            sb.Append(b.ToString("x2"));
        sb.Append('}');
    }

    /// <summary>
    /// Parses "#RRGGBB" into three byte values, so "#FF8000" gives (255, 128, 0). TrimStart removes
    /// every leading '#'.
    /// </summary>
    private static (int r, int g, int b) ParseHexColor(string hex)
    {
        hex = hex.TrimStart('#');
        // Any length other than six after trimming falls back to black. With six characters that
        // are not all hex digits, int.Parse throws FormatException.
        if (hex.Length != 6) return (0, 0, 0);
        return (
            int.Parse(hex[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Builds the package in this order: styles, section properties, settings, header and footer
    /// parts, note parts, then body content. The section properties are built first so headers,
    /// footers and contents can use them. They are appended to the body last, because
    /// WordprocessingML requires the body's final sectPr to be its last child.
    /// </summary>
    public static void WriteDocx(WordStarDocument doc, string outputPath)
    {
        using var wordDoc = WordprocessingDocument.Create(outputPath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = wordDoc.AddMainDocumentPart();
        main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new Body());
        var body = main.Document.Body!;
        // Gives each inline image a unique drawing id, starting at 1 and increasing by one per
        // image.
        var nextDrawingId = 1u;
        AddDocxDefaultStyles(main);
        var page = doc.Page.ToPdfPageSetup();
        // Page size and margins are converted to twips and truncated by the casts. The size is at
        // least 1 and the margins are at least 0. Header and footer distances use six lines per
        // inch, as in the RTF writer.
        var bodySection = new SectionProperties(
            new PageSize
            {
                Width = (uint)Math.Max(1, page.PageWidthInches * WordStarMeasurements.TwipsPerInch),
                Height = (uint)Math.Max(1, page.PageHeightInches * WordStarMeasurements.TwipsPerInch),
                Orient = doc.Page.Landscape ? PageOrientationValues.Landscape : PageOrientationValues.Portrait
            },
            new PageMargin
            {
                Left = (uint)Math.Max(0, page.MarginLeftInches * WordStarMeasurements.TwipsPerInch),
                Right = (uint)Math.Max(0, page.MarginRightInches * WordStarMeasurements.TwipsPerInch),
                Top = (int)Math.Max(0, page.MarginTopInches * WordStarMeasurements.TwipsPerInch),
                Bottom = (int)Math.Max(0, page.MarginBottomInches * WordStarMeasurements.TwipsPerInch),
                Header = (uint)Math.Max(0, doc.Page.HeaderMarginLines / 6d * WordStarMeasurements.TwipsPerInch),
                Footer = (uint)Math.Max(0, doc.Page.FooterMarginLines / 6d * WordStarMeasurements.TwipsPerInch),
                Gutter = 0U
            });
        // Numbers every line and restarts the count on each new page.
        if (doc.Page.LineNumbering)
            bodySection.AppendChild(new LineNumberType
            {
                CountBy = 1,
                Restart = LineNumberRestartValues.NewPage
            });
        var hasContents = TocLists(doc).Count > 0;
        // The body section restarts numbering at FirstPageNumber when a contents section comes
        // before it, or when the first number is not 1.
        if (hasContents || doc.FirstPageNumber != 1)
            bodySection.AppendChild(new PageNumberType { Start = doc.FirstPageNumber });
        // Columns are always equal width. The gap is the gutter in twips, truncated, and written
        // as a string.
        if (doc.Page.ColumnCount > 1)
            bodySection.AppendChild(new Columns
            {
                ColumnCount = (short)doc.Page.ColumnCount,
                EqualWidth = true,
                Space = ((int)(doc.Page.ColumnGutterInches * WordStarMeasurements.TwipsPerInch)).ToString(CultureInfo.InvariantCulture)
            });

        // Even and odd headers are switched on only when such lines exist. Without this setting,
        // Word would ignore the Even header and footer parts added below.
        var hasOddEvenRunningLines = doc.OddHeaderLines.Count > 0 || doc.EvenHeaderLines.Count > 0 ||
                              doc.OddFooterLines.Count > 0 || doc.EvenFooterLines.Count > 0;
        var documentSettings = new Settings();
        if (hasOddEvenRunningLines)
            documentSettings.AppendChild(new EvenAndOddHeaders());
        // Compatibility mode 15 is written into the settings so Word opens the file in its current
        // layout mode rather than a compatibility mode.
        documentSettings.AppendChild(new Compatibility(new CompatibilitySetting
        {
            Name = CompatSettingNameValues.CompatibilityMode,
            Uri = "http://schemas.microsoft.com/office/word",
            Val = "15"
        }));
        main.AddNewPart<DocumentSettingsPart>().Settings = documentSettings;

        // The default header holds the all-pages lines plus the odd-page lines, and the even header
        // the all-pages lines plus the even-page lines. When even/odd headers are on, Word uses the
        // default header for odd pages.
        AddDocxHeader(main, bodySection, HeaderFooterValues.Default,
            AllHeaderLines(doc).Concat(doc.OddHeaderLines).ToArray(), doc.HeaderAlignment, doc.HeaderStyle);
        AddDocxHeader(main, bodySection, HeaderFooterValues.Even,
            AllHeaderLines(doc).Concat(doc.EvenHeaderLines).ToArray(), doc.HeaderAlignment, doc.HeaderStyle);
        AddDocxFooter(main, bodySection, HeaderFooterValues.Default,
            AllFooterLines(doc).Concat(doc.OddFooterLines).ToArray(), doc.FooterAlignment, doc.FooterStyle);
        AddDocxFooter(main, bodySection, HeaderFooterValues.Even,
            AllFooterLines(doc).Concat(doc.EvenFooterLines).ToArray(), doc.FooterAlignment, doc.FooterStyle);
        // Note parts are created only when notes exist. Body references use each note's Number as
        // the id, and Number shares that id space with the separators at -1 and 0.
        if (doc.Footnotes.Count > 0)
        {
            var footnotes = main.AddNewPart<FootnotesPart>();
            footnotes.Footnotes = CreateFootnotesPart(doc.Footnotes);
        }
        if (doc.Endnotes.Count > 0)
        {
            var endnotes = main.AddNewPart<EndnotesPart>();
            endnotes.Endnotes = CreateEndnotesPart(doc.Endnotes);
        }

        if (hasContents)
        {
            // The width between the margins, rounded to twips and at least one inch, becomes the
            // right tab position for contents page numbers.
            var textWidth = (int)Math.Round((page.PageWidthInches - page.MarginLeftInches -
                                             page.MarginRightInches) * WordStarMeasurements.TwipsPerInch);
            AppendDocxContents(body, doc, bodySection, Math.Max(WordStarMeasurements.TwipsPerInch, textWidth));
        }
        for (var i = 0; i < doc.Paragraphs.Count; i++)
        {
            if (WordStarBoxTables.TryRead(doc.Paragraphs, i, out var consumed, out var boxedRows))
            {
                body.AppendChild(CreateDocxTable(boxedRows));
                i += consumed - 1;
                continue;
            }
            var para = doc.Paragraphs[i];
            var wp = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            var pPr = new ParagraphProperties();
            var boxedPara = IsCharacterGraphicsParagraph(para);
            if (para.PageBreakBefore)
                pPr.AppendChild(new PageBreakBefore());
            ApplyDocxTabs(pPr, para);
            // DocxSpacing returns null when neither the paragraph nor the page sets a line height.
            // Boxed paragraphs then get single spacing with no space after.
            var spacing = DocxSpacing(para, doc.Page);
            if (spacing is not null)
                pPr.AppendChild(spacing);
            else if (boxedPara)
                pPr.AppendChild(new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto });
            ApplyDocxIndent(pPr, para);
            // Justification is always written, even for left alignment, unlike the contents
            // entries, which omit it for left.
            pPr.AppendChild(new Justification { Val = DocxAlign(para.Alignment) });
            wp.AppendChild(pPr);
            // The column break goes in its own run before the paragraph's content.
            if (para.ColumnBreakBefore)
                wp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(new Break { Type = BreakValues.Column }));
            foreach (var run in para.Runs)
                if (run.ImagePng is { Length: > 0 })
                    wp.AppendChild(CreateDocxImageRun(main, run, nextDrawingId++));
                else if (run.NoteKind == WordStarNoteKind.Footnote)
                    wp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(
                        new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }),
                        new FootnoteReference { Id = run.NoteNumber }));
                else if (run.NoteKind == WordStarNoteKind.Endnote)
                    wp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(
                        new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }),
                        new EndnoteReference { Id = run.NoteNumber }));
                else
                    wp.AppendChild(CreateDocxTextRun(run, boxedPara));
            body.AppendChild(wp);
        }
        // Index entries follow the body as plain, unformatted paragraphs with no heading.
        foreach (var entry in doc.IndexEntries)
            body.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new Text(XmlSafe(entry)))));
        // The body's section properties close the document and govern every paragraph after the
        // contents section.
        body.AppendChild(bodySection);
        main.Document.Save();
    }

    /// <summary>
    /// Separates the lists with an empty paragraph, except before the first when the body is still
    /// empty. Entries with page numbers get a right tab at the text width and a tab before the
    /// number. A final empty paragraph carries a sectPr cloned from the body's page size and
    /// margin, which ends the contents section. The '!' relies on WriteDocx having created both
    /// elements.
    /// </summary>
    private static void AppendDocxContents(Body body, WordStarDocument doc, SectionProperties bodySection,
        int textWidthTwips)
    {
        foreach (var list in TocLists(doc))
        {
            if (body.HasChildren)
                body.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());
            foreach (var entry in list)
            {
                var entryProperties = new ParagraphProperties();
                if (entry.PageBreakBefore)
                    entryProperties.AppendChild(new PageBreakBefore());
                if (entry.PageNumber is not null)
                    entryProperties.AppendChild(new Tabs(new TabStop
                    {
                        Val = TabStopValues.Right,
                        Position = textWidthTwips
                    }));
                // Left is Word's default, so no justification is written for it.
                if (entry.Alignment != WordStarAlignment.Left)
                    entryProperties.AppendChild(new Justification { Val = DocxAlign(entry.Alignment) });
                var wordEntry = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(entryProperties);
                foreach (var run in TocRuns(entry))
                    wordEntry.AppendChild(CreateDocxTextRun(run, false));
                if (entry.PageNumber is { } page)
                    wordEntry.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(
                        new TabChar(), new Text(page.ToString(CultureInfo.InvariantCulture))));
                body.AppendChild(wordEntry);
            }
        }
        body.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new ParagraphProperties(
            new SectionProperties(
                bodySection.GetFirstChild<PageSize>()!.CloneNode(true),
                bodySection.GetFirstChild<PageMargin>()!.CloneNode(true)))));
    }

    /// <summary>
    /// Sets the document defaults to Times New Roman at 12pt (24 half-points) with single spacing
    /// and no space after paragraphs. It also defines an empty Normal paragraph style as the
    /// default.
    /// </summary>
    private static void AddDocxDefaultStyles(MainDocumentPart main)
    {
        var stylesPart = main.AddNewPart<StyleDefinitionsPart>();
        stylesPart.Styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts { Ascii = "Times New Roman", HighAnsi = "Times New Roman", ComplexScript = "Times New Roman" },
                        new FontSize { Val = "24" },
                        new FontSizeComplexScript { Val = "24" })),
                new ParagraphPropertiesDefault(
                    new ParagraphPropertiesBaseStyle(
                        new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }))),
            new Style(
                new StyleName { Val = "Normal" },
                new PrimaryStyle())
            { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true });
    }

    /// <summary>
    /// Stores the PNG in its own image part and embeds it inline through the part's relationship
    /// id. The extent is given twice, in wp:extent and in a:xfrm, with the same EMU values.
    /// docPropId serves as both the DocProperties id and the picture's drawing id. The name falls
    /// back to "Picture N".
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Run CreateDocxImageRun(
        MainDocumentPart main, WordStarRun run, uint docPropId)
    {
        // Each call adds a new part, so identical images are stored once per run.
        var imagePart = main.AddImagePart(ImagePartType.Png);
        using (var imageData = new MemoryStream(run.ImagePng!))
            imagePart.FeedData(imageData);
        var relationshipId = main.GetIdOfPart(imagePart);
        var (cx, cy) = ImageExtentEmu(run.ImageWidthPx, run.ImageHeightPx);
        var name = XmlSafe(run.ImageName ?? $"Picture {docPropId}");
        var drawing = new Drawing(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = cx, Cy = cy },
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent
                {
                    LeftEdge = 0L,
                    TopEdge = 0L,
                    RightEdge = 0L,
                    BottomEdge = 0L
                },
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties { Id = docPropId, Name = name },
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                    new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks { NoChangeAspect = true }),
                new DocumentFormat.OpenXml.Drawing.Graphic(
                    new DocumentFormat.OpenXml.Drawing.GraphicData(
                            new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                                    new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties { Id = docPropId, Name = name },
                                    new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                                new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                                    new DocumentFormat.OpenXml.Drawing.Blip { Embed = relationshipId },
                                    new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                                new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                                    new DocumentFormat.OpenXml.Drawing.Transform2D(
                                        new DocumentFormat.OpenXml.Drawing.Offset { X = 0L, Y = 0L },
                                        new DocumentFormat.OpenXml.Drawing.Extents { Cx = cx, Cy = cy }),
                                    new DocumentFormat.OpenXml.Drawing.PresetGeometry(
                                        new DocumentFormat.OpenXml.Drawing.AdjustValueList())
                                    {
                                        Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle
                                    })))
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })
                    )
                {
                    DistanceFromTop = 0U,
                    DistanceFromBottom = 0U,
                    DistanceFromLeft = 0U,
                    DistanceFromRight = 0U
                });
        return new DocumentFormat.OpenXml.Wordprocessing.Run(drawing);
    }

    /// <summary>
    /// Uses 9525 EMU per pixel, which is 914400 EMU per inch at 96 dpi. A size of zero or less
    /// counts as 1 px. The width is capped at 5486400 EMU (6 in), with the height scaled to match:
    /// 1000 by 500 px gives 9525000 by 4762500, which becomes 5486400 by 2743200.
    /// </summary>
    internal static (long Cx, long Cy) ImageExtentEmu(int widthPx, int heightPx)
    {
        long cx = Math.Max(1, widthPx) * 9525L;
        long cy = Math.Max(1, heightPx) * 9525L;
        const long maxCx = 5486400L;
        if (cx > maxCx)
        {
            // Multiplying before dividing keeps precision in long arithmetic. The result is at
            // least 1 EMU.
            cy = Math.Max(1L, cy * maxCx / cx);
            cx = maxCx;
        }
        return (cx, cy);
    }

    /// <summary>
    /// ODT output is handled entirely by WordStarOdtWriter.
    /// </summary>
    public static void WriteOdt(WordStarDocument doc, string outputPath) => WordStarOdtWriter.Write(doc, outputPath);

    /// <summary>
    /// Wraps the encoded text from the inside out: strong, em, u, s, sup, sub, then the note link,
    /// then a style span outermost. For example, a bold italic run "x" gives
    /// "&lt;em&gt;&lt;strong&gt;x&lt;/strong&gt;&lt;/em&gt;".
    /// </summary>
    private static string FormatHtmlRun(WordStarRun run, bool continuousUnderline = false)
    {
        if (run.ImagePng is { Length: > 0 })
        {
            var alt = WebUtility.HtmlEncode(run.ImageName ?? "WordStar graphic");
            var base64 = Convert.ToBase64String(run.ImagePng);
            return $"<img class=\"ws-graphic\" src=\"data:image/png;base64,{base64}\" alt=\"{alt}\" />";
        }
        // A missing graphic shows only its placeholder text in a dashed span. Its other formatting
        // is ignored.
        if (run.MissingGraphic)
            return "<span class=\"ws-missing-graphic\">" + WebUtility.HtmlEncode(run.Text) + "</span>";
        // HTML has no tab stops, so each tab becomes four non-breaking spaces.
        var t = WebUtility.HtmlEncode(run.Text).Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;");
        if (run.Bold) t = "<strong>" + t + "</strong>";
        if (run.Italic) t = "<em>" + t + "</em>";
        if (run.Underline)
            t = continuousUnderline ? "<u style=\"text-decoration-skip-ink:none\">" + t + "</u>" : "<u>" + t + "</u>";
        if (run.Strikeout) t = "<s>" + t + "</s>";
        if (run.Superscript) t = "<sup>" + t + "</sup>";
        if (run.Subscript) t = "<sub>" + t + "</sub>";
        // The href points to the list item written by AppendHtmlNotes: footnote 3 links to "#fn3"
        // and gets the id "fnref3".
        if (run.NoteKind is WordStarNoteKind.Footnote or WordStarNoteKind.Endnote)
        {
            var prefix = run.NoteKind == WordStarNoteKind.Footnote ? "fn" : "en";
            t = $"<a href=\"#{prefix}{run.NoteNumber}\" id=\"{prefix}ref{run.NoteNumber}\">{t}</a>";
        }
        var styles = new List<string>();
        if (!string.IsNullOrEmpty(run.FontFamily))
            styles.Add("font-family:" + HtmlFontStack(run.FontFamily));
        // The size uses at most one decimal, so 10.5 gives "10.5pt" and 12 gives "12pt". A size of
        // zero or less adds nothing.
        if (run.FontSizePt is { } size && size > 0)
            styles.Add("font-size:" + size.ToString("0.#", CultureInfo.InvariantCulture) + "pt");
        if (!string.IsNullOrEmpty(run.ColorHex))
            styles.Add("color:" + run.ColorHex);
        if (styles.Count > 0)
            t = "<span style=\"" + WebUtility.HtmlEncode(string.Join(";", styles)) + "\">" + t + "</span>";
        return t;
    }

    /// <summary>
    /// A value containing a comma is returned as it is, as an existing stack. Known families get
    /// fallbacks, and any other name is single-quoted with inner quotes backslash-escaped: Bodoni
    /// gives "'Bodoni'".
    /// </summary>
    private static string HtmlFontStack(string family)
    {
        if (family.Contains(',')) return family;
        return family switch
        {
            "Courier New" => "'Courier New',Consolas,monospace",
            "Arial" => "Arial,Helvetica,sans-serif",
            "Times New Roman" => "'Times New Roman',Times,serif",
            "Univers" => "Univers,Arial,sans-serif",
            "Aachen" => "Aachen,Impact,sans-serif",
            _ => "'" + family.Replace("'", "\\'", StringComparison.Ordinal) + "'"
        };
    }

    /// <summary>
    /// Writes nothing for an empty list. Otherwise it writes a section with a heading and an
    /// ordered list, one item per note. Note runs go through FormatHtmlRun without the
    /// continuous-underline flag.
    /// </summary>
    private static void AppendHtmlNotes(StringBuilder sb, string title, string cssClass,
        IReadOnlyList<WordStarNote> notes)
    {
        if (notes.Count == 0) return;
        // The id prefix comes from the CSS class: "ws-endnotes" gives "en" and anything without
        // "end" gives "fn". These must match the prefixes FormatHtmlRun uses in the in-text links.
        var prefix = cssClass.Contains("end", StringComparison.Ordinal) ? "en" : "fn";
        sb.Append("<section class=\"ws-notes ").Append(cssClass).Append("\"><h2>")
            .Append(WebUtility.HtmlEncode(title)).AppendLine("</h2><ol>");
        foreach (var note in notes)
        {
            sb.Append("<li id=\"").Append(prefix).Append(note.Number).Append("\">");
            var runs = NoteRuns(note);
            if (runs.Count == 0) sb.Append(WebUtility.HtmlEncode(note.Text));
            else foreach (var run in runs) sb.Append(FormatHtmlRun(run));
            sb.Append("</li>");
        }
        sb.AppendLine("</ol></section>");
    }

    /// <summary>
    /// Each note appears as "3. text", after a blank line and the title. Only the note's plain Text
    /// is used, not its runs.
    /// </summary>
    private static void AppendNotesText(StringBuilder sb, string title, IReadOnlyList<WordStarNote> notes)
    {
        if (notes.Count == 0) return;
        sb.AppendLine();
        sb.AppendLine(title);
        foreach (var n in notes) sb.Append(n.Number).Append(". ").AppendLine(n.Text);
    }

    private static void AppendNamedText(StringBuilder sb, string title, IReadOnlyList<string> items)
    {
        if (items.Count == 0) return;
        sb.AppendLine();
        sb.AppendLine(title);
        foreach (var item in items) sb.AppendLine(item);
    }

    /// <summary>
    /// HeaderLines takes priority when it has any lines. Otherwise a single HeaderText is used,
    /// unless it is null or whitespace, which gives an empty list. Every header writer skips output
    /// when the list is empty. AllFooterLines follows the same rules.
    /// </summary>
    internal static IReadOnlyList<string> AllHeaderLines(WordStarDocument doc)
    {
        if (doc.HeaderLines.Count > 0) return doc.HeaderLines;
        return string.IsNullOrWhiteSpace(doc.HeaderText) ? Array.Empty<string>() : new[] { doc.HeaderText! };
    }

    internal static IReadOnlyList<string> AllFooterLines(WordStarDocument doc)
    {
        if (doc.FooterLines.Count > 0) return doc.FooterLines;
        return string.IsNullOrWhiteSpace(doc.FooterText) ? Array.Empty<string>() : new[] { doc.FooterText! };
    }

    /// <summary>
    /// Writes nothing for an empty list. Each line becomes its own p, with '#' turned into a
    /// page-number span. Left alignment adds no CSS, and a null style adds no font declarations.
    /// </summary>
    private static void AppendHtmlLines(StringBuilder sb, string tag, IReadOnlyList<string> lines,
        string? cssClass = null, WordStarAlignment alignment = WordStarAlignment.Left,
        WordStarRunningStyle? style = null)
    {
        if (lines.Count == 0) return;
        sb.Append('<').Append(tag);
        if (!string.IsNullOrEmpty(cssClass)) sb.Append(" class=\"").Append(cssClass).Append('"');
        var hfStyles = new List<string>();
        var alignCss = HtmlAlignStyle(alignment);
        if (alignCss.Length > 0)
            hfStyles.Add(alignCss);
        if (style is not null)
            hfStyles.Add(RunningFontCss(style));
        if (hfStyles.Count > 0)
            sb.Append(" style=\"").Append(WebUtility.HtmlEncode(string.Join(";", hfStyles))).Append('"');
        sb.Append('>');
        foreach (var line in lines)
            sb.Append("<p>")
                .Append(HtmlRunningLine(line))
                .Append("</p>");
        sb.Append("</").Append(tag).AppendLine(">");
    }

    private static void AppendRunningPageBoxes(StringBuilder sb, WordStarDocument doc)
    {
        var headers = AllHeaderLines(doc);
        var footers = AllFooterLines(doc);
        if (headers.Count == 0 && footers.Count == 0)
            return;
        sb.Append("@page{");
        if (headers.Count > 0)
        {
            sb.Append('@').Append(MarginBox("top", doc.HeaderAlignment))
                .Append("{content:").Append(CssRunningContent(headers)).Append(";white-space:pre;")
                .Append(RunningFontCss(doc.HeaderStyle)).Append(";vertical-align:bottom;}");
        }
        if (footers.Count > 0)
        {
            sb.Append('@').Append(MarginBox("bottom", doc.FooterAlignment))
                .Append("{content:").Append(CssRunningContent(footers)).Append(";white-space:pre;")
                .Append(RunningFontCss(doc.FooterStyle)).Append(";vertical-align:top;}");
        }
        sb.AppendLine("}");
        sb.AppendLine("@media print{header.ws-running,footer.ws-running{display:none;}}");
    }

    /// <summary>
    /// A font size is always written, defaulting to 10pt, so a null style gives "font-size:10pt".
    /// The family, bold, italic and underline are added only when set.
    /// </summary>
    private static string RunningFontCss(WordStarRunningStyle? style)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(style?.FontFamily))
            parts.Add("font-family:" + HtmlFontStack(style.FontFamily));
        parts.Add("font-size:" + (style?.FontSizePt ?? 10).ToString("0.#", CultureInfo.InvariantCulture) + "pt");
        if (style?.Bold == true) parts.Add("font-weight:bold");
        if (style?.Italic == true) parts.Add("font-style:italic");
        if (style?.Underline == true) parts.Add("text-decoration:underline");
        return string.Join(";", parts);
    }

    /// <summary>
    /// Justify falls back to the left box, since a margin box holds a single line position. ("top",
    /// Center) gives "top-center".
    /// </summary>
    private static string MarginBox(string edge, WordStarAlignment alignment) => alignment switch
    {
        WordStarAlignment.Left or WordStarAlignment.Justify => edge + "-left",
        WordStarAlignment.Center => edge + "-center",
        WordStarAlignment.Right => edge + "-right",
        _ => throw UnhandledAlignment(alignment)
    };

    /// <summary>
    /// Each '#' becomes counter(page), and the lines are joined by "\A", a CSS newline that
    /// white-space:pre renders as a line break. "Page #" gives "\"Page \" counter(page)". A lone
    /// "#" splits into two empty segments, giving just counter(page). An empty list yields an empty
    /// string literal.
    /// </summary>
    private static string CssRunningContent(IReadOnlyList<string> lines)
    {
        var parts = new List<string>();
        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0) parts.Add("\"\\A\"");
            var segments = lines[i].Split('#');
            for (var s = 0; s < segments.Length; s++)
            {
                if (segments[s].Length > 0)
                    parts.Add("\"" + CssString(segments[s]) + "\"");
                if (s < segments.Length - 1)
                    parts.Add("counter(page)");
            }
        }
        return parts.Count == 0 ? "\"\"" : string.Join(" ", parts);
    }

    /// <summary>
    /// Escapes text for a double-quoted CSS string: quotes and backslashes get a backslash, and
    /// control characters become spaces.
    /// </summary>
    private static string CssString(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                // '<' is written as the hex escape \3C, and the trailing space ends the escape so
                // the next character is not read as a hex digit.
                case '<': sb.Append("\\3C "); break;
                default: sb.Append(ch < 32 ? ' ' : ch); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes nothing for an empty list. Entries reuse HtmlRunningLine, so a '#' in an index entry
    /// also becomes a page-number span.
    /// </summary>
    private static void AppendNamedList(StringBuilder sb, string title, string cssClass, IReadOnlyList<string> items)
    {
        if (items.Count == 0) return;
        sb.Append("<section class=\"").Append(cssClass).Append("\"><h2>").Append(WebUtility.HtmlEncode(title)).Append("</h2><ul>");
        foreach (var item in items) sb.Append("<li>").Append(HtmlRunningLine(item)).Append("</li>");
        sb.AppendLine("</ul></section>");
    }
    /// <summary>
    /// The main contents list comes first, then the extra lists. A list is kept only if at least
    /// one entry has text. Callers therefore treat a count above zero as real contents, and
    /// AppendHtmlContents relies on it when it calls First.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<WordStarTocEntry>> TocLists(WordStarDocument doc) =>
        new[] { doc.TableOfContents }.Concat(doc.ExtraTablesOfContents)
            .Where(l => l.Any(e => e.Text.Length > 0)).ToArray();
    /// <summary>
    /// Returns the entry's own runs when it has any. Otherwise, non-empty Text becomes one plain
    /// run. When both are empty, the empty Runs list comes back.
    /// </summary>
    internal static IReadOnlyList<WordStarRun> TocRuns(WordStarTocEntry entry)
    {
        if (entry.Runs.Count > 0 || entry.Text.Length == 0)
            return entry.Runs;
        return new[] { new WordStarRun { Text = entry.Text } };
    }
    /// <summary>
    /// Wraps all lists in one ws-contents div, which the contents page CSS targets. Headings are
    /// numbered from the second list on: "Contents", "Contents 2" and so on.
    /// </summary>
    private static void AppendHtmlContents(StringBuilder sb, WordStarDocument doc)
    {
        var lists = TocLists(doc);
        if (lists.Count == 0) return;
        sb.AppendLine("<div class=\"ws-contents\">");
        for (var listIndex = 0; listIndex < lists.Count; listIndex++)
        {
            var entries = lists[listIndex];
            sb.Append("<section class=\"ws-toc\">");
            // The heading is skipped when the first entry with text is centred.
            if (entries.First(e => e.Text.Length > 0).Alignment != WordStarAlignment.Center)
                sb.Append("<h2>")
                    .Append(listIndex == 0 ? "Contents" : "Contents " + (listIndex + 1))
                    .Append("</h2>");
            foreach (var entry in entries)
            {
                var styles = new List<string>();
                if (entry.PageBreakBefore)
                    styles.Add("break-before:page");
                // An entry with a page number becomes a flex row of a text span and a page-number
                // span. Its alignment is applied only when there is no page number.
                if (entry.PageNumber is null &&
                    HtmlAlignStyle(entry.Alignment) is { Length: > 0 } alignCss)
                    styles.Add(alignCss);
                sb.Append(entry.PageNumber is null ? "<p" : "<p class=\"ws-toc-entry\"");
                if (styles.Count > 0)
                    sb.Append(" style=\"").Append(string.Join(";", styles)).Append('"');
                sb.Append('>');
                if (entry.PageNumber is not null)
                    sb.Append("<span class=\"ws-toc-text\">");
                var runs = TocRuns(entry);
                // An entry without runs still gets a non-breaking space, so it keeps one line of
                // height.
                if (runs.Count == 0)
                    sb.Append("&nbsp;");
                foreach (var run in runs)
                    sb.Append(FormatHtmlRun(run));
                if (entry.PageNumber is { } page)
                    sb.Append("</span><span class=\"ws-toc-page\">")
                        .Append(page)
                        .Append("</span>");
                sb.AppendLine("</p>");
            }
            sb.AppendLine("</section>");
        }
        sb.AppendLine("</div>");
    }

    /// <summary>
    /// Splits on '#', encodes each piece, and joins the pieces with empty page-number spans. "p. #"
    /// gives "p. " followed by one span.
    /// </summary>
    private static string HtmlRunningLine(string line) =>
        string.Join("<span class=\"ws-page-number\"></span>", line.Split('#').Select(WebUtility.HtmlEncode));

    /// <summary>
    /// Collects inline CSS for one paragraph. An empty result means no style attribute is written.
    /// </summary>
    private static string HtmlParagraphStyle(WordStarParagraph para, WordStarPageSetup page)
    {
        var styles = new List<string>();
        var align = HtmlAlignStyle(para.Alignment);
        if (align.Length > 0) styles.Add(align);
        // The paragraph's multiple is scaled by 1.35, the document's base line height, so 2 gives
        // 2.7. Otherwise, auto leading sets 1.2. The page VMI is not repeated here, since the body
        // rule from LineHeightCss already applies it.
        if (para.LineSpacing > 1)
            styles.Add("line-height:" + (para.LineSpacing * 1.35).ToString("0.##", CultureInfo.InvariantCulture));
        else if (page.AutoLeading)
            styles.Add("line-height:1.2");
        if (para.LeftIndentTwips != 0)
            styles.Add("margin-left:" + TwipsToInchesCss(para.LeftIndentTwips));
        if (para.RightIndentTwips != 0)
            styles.Add("margin-right:" + TwipsToInchesCss(para.RightIndentTwips));
        if (para.FirstLineIndentTwips != 0)
            styles.Add("text-indent:" + TwipsToInchesCss(para.FirstLineIndentTwips));
        if (para.ColumnBreakBefore)
            styles.Add("break-before:column");
        // Turning word wrap off keeps each line on one line as written.
        if (!para.WordWrap) styles.Add("white-space:pre");
        return string.Join(";", styles);
    }

    /// <summary>
    /// Converts at 1440 twips per inch, so 720 gives "0.5in".
    /// </summary>
    private static string TwipsToInchesCss(int twips) =>
        (twips / 1440d).ToString("0.###", CultureInfo.InvariantCulture) + "in";

    /// <summary>
    /// Left maps to an empty string, which callers read as "write nothing". Any value outside the
    /// enum throws.
    /// </summary>
    private static string HtmlAlignStyle(WordStarAlignment alignment) => alignment switch
    {
        WordStarAlignment.Left => "",
        WordStarAlignment.Justify => "text-align:justify",
        WordStarAlignment.Center => "text-align:center",
        WordStarAlignment.Right => "text-align:right",
        _ => throw UnhandledAlignment(alignment)
    };

    /// <summary>
    /// Left and hard tabs need no qualifier, because left is RTF's default tab kind. The returned
    /// words end in a space, as the caller appends \tx after them.
    /// </summary>
    private static string RtfTabKind(WordStarTabKind kind) => kind switch
    {
        WordStarTabKind.Left or WordStarTabKind.Hard => "",
        WordStarTabKind.Right => "\\tqr ",
        WordStarTabKind.Center => "\\tqc ",
        WordStarTabKind.Decimal => "\\tqdec ",
        _ => throw UnhandledTabKind(kind)
    };

    /// <summary>
    /// Writes one {\header...} style group with one paragraph per line. The font and size come from
    /// the running style: a family missing from the table falls back to \f0, and a null size gives
    /// \fs24.
    /// </summary>
    private static void AppendRtfHeaderFooter(StringBuilder sb, string control, IReadOnlyList<string> lines,
        WordStarAlignment alignment, WordStarRunningStyle? style, List<string> fonts)
    {
        if (lines.Count == 0) return;
        // Uses the same case-insensitive lookup as AppendRtfTextRun, so the index matches the font
        // table ToRtf built.
        var fontIndex = string.IsNullOrEmpty(style?.FontFamily)
            ? 0
            : Math.Max(0, fonts.FindIndex(f => f.Equals(style.FontFamily, StringComparison.OrdinalIgnoreCase)));
        sb.Append("{\\").Append(control).Append("\\pard\\plain").Append(RtfAlign(alignment).TrimEnd())
            .Append("\\f").Append(fontIndex).Append("\\fs")
            .Append((int)Math.Round((style?.FontSizePt ?? 12) * 2));
        if (style?.Bold ?? false) sb.Append("\\b");
        if (style?.Italic ?? false) sb.Append("\\i");
        if (style?.Underline ?? false) sb.Append("\\ul");
        sb.Append(' ');
        foreach (var line in lines)
        {
            AppendRtfRunningLine(sb, line);
            sb.Append("\\par ");
        }
        sb.Append('}');
    }

    /// <summary>
    /// Clamps negative inches to 0 and rounds to the nearest twip. At 1440 per inch, 0.75 gives
    /// 1080.
    /// </summary>
    private static int Twips(double inches) => (int)Math.Round(Math.Max(0, inches) * WordStarMeasurements.TwipsPerInch);

    /// <summary>
    /// Each cell is given a fixed width of one inch, whatever its text. Header cells are bold. The
    /// trailing \pard leaves table mode so the next paragraph is not read as part of the table.
    /// </summary>
    private static void AppendRtfTable(StringBuilder sb, IReadOnlyList<WordStarBoxTables.Row> rows)
    {
        foreach (var row in rows)
        {
            sb.Append("\\trowd\\trgaph70 ");
            // Cell right edges fall at 1, 2, 3 inches and so on, so a three-cell row ends at three
            // inches.
            var position = WordStarMeasurements.TwipsPerInch;
            foreach (var _ in row.Cells)
            {
                sb.Append("\\cellx").Append(position).Append(' ');
                position += WordStarMeasurements.TwipsPerInch;
            }
            sb.Append("\\pard\\intbl ");
            foreach (var cell in row.Cells)
            {
                if (cell.Header)
                    sb.Append("{\\b ").Append(EscapeRtf(cell.Text)).Append('}');
                else
                    sb.Append(EscapeRtf(cell.Text));
                sb.Append("\\cell ");
            }
            sb.Append("\\row ");
        }
        sb.Append("\\pard ");
    }

    private static string RtfAlign(WordStarAlignment alignment) => alignment switch
    {
        WordStarAlignment.Left => "\\ql ",
        WordStarAlignment.Justify => "\\qj ",
        WordStarAlignment.Center => "\\qc ",
        WordStarAlignment.Right => "\\qr ",
        _ => throw UnhandledAlignment(alignment)
    };

    /// <summary>
    /// Justify maps to Word's Both value. Any value outside the enum throws.
    /// </summary>
    private static JustificationValues DocxAlign(WordStarAlignment alignment) => alignment switch
    {
        WordStarAlignment.Left => JustificationValues.Left,
        WordStarAlignment.Justify => JustificationValues.Both,
        WordStarAlignment.Center => JustificationValues.Center,
        WordStarAlignment.Right => JustificationValues.Right,
        _ => throw UnhandledAlignment(alignment)
    };

    private static InvalidOperationException UnhandledAlignment(WordStarAlignment alignment) =>
        new($"Unhandled WordStar alignment: {alignment}.");

    private static InvalidOperationException UnhandledTabKind(WordStarTabKind kind) =>
        new($"Unhandled WordStar tab kind: {kind}.");

    /// <summary>
    /// Adds a new HeaderPart per call and links it from the section with the given type. An empty
    /// list adds no part, so Word shows no header of that type. AddDocxFooter below works the same
    /// way for footers.
    /// </summary>
    private static void AddDocxHeader(MainDocumentPart main, SectionProperties sect, HeaderFooterValues type,
        IReadOnlyList<string> lines, WordStarAlignment alignment, WordStarRunningStyle? style)
    {
        if (lines.Count == 0) return;
        var part = main.AddNewPart<HeaderPart>();
        var header = new Header();
        foreach (var line in lines)
            header.AppendChild(CreateRunningParagraph(line, alignment, style));
        part.Header = header;
        var headerRef = new HeaderReference { Type = type, Id = main.GetIdOfPart(part) };
        InsertSectionReference(sect, headerRef);
    }

    private static void AddDocxFooter(MainDocumentPart main, SectionProperties sect, HeaderFooterValues type,
        IReadOnlyList<string> lines, WordStarAlignment alignment, WordStarRunningStyle? style)
    {
        if (lines.Count == 0) return;
        var part = main.AddNewPart<FooterPart>();
        var footer = new Footer();
        foreach (var line in lines)
            footer.AppendChild(CreateRunningParagraph(line, alignment, style));
        part.Footer = footer;
        var footerRef = new FooterReference { Type = type, Id = main.GetIdOfPart(part) };
        InsertSectionReference(sect, footerRef);
    }

    /// <summary>
    /// The schema requires header and footer references to come first in sectPr. WriteDocx has
    /// already appended the page size and margins, so each reference is placed before the first
    /// element that is not a reference. That keeps the references in call order.
    /// </summary>
    private static void InsertSectionReference(SectionProperties sect, OpenXmlElement reference)
    {
        var first = sect.ChildElements.FirstOrDefault(c => c is not HeaderReference && c is not FooterReference);
        if (first is null)
            sect.AppendChild(reference);
        else
            sect.InsertBefore(reference, first);
    }

    /// <summary>
    /// Writes indentation only when at least one value is non-zero. A negative first-line indent
    /// becomes a hanging indent of the same size, so -360 gives Hanging 360.
    /// </summary>
    private static void ApplyDocxIndent(ParagraphProperties pPr, WordStarParagraph para)
    {
        if (para.LeftIndentTwips == 0 && para.RightIndentTwips == 0 && para.FirstLineIndentTwips == 0)
            return;
        var ind = new Indentation();
        if (para.LeftIndentTwips != 0)
            ind.Left = para.LeftIndentTwips.ToString(CultureInfo.InvariantCulture);
        if (para.RightIndentTwips != 0)
            ind.Right = para.RightIndentTwips.ToString(CultureInfo.InvariantCulture);
        if (para.FirstLineIndentTwips > 0)
            ind.FirstLine = para.FirstLineIndentTwips.ToString(CultureInfo.InvariantCulture);
        else if (para.FirstLineIndentTwips < 0)
            ind.Hanging = Math.Abs(para.FirstLineIndentTwips).ToString(CultureInfo.InvariantCulture);
        pPr.AppendChild(ind);
    }

    /// <summary>
    /// Uses the same deduplication as the RTF writer: the last stop at each position wins, and the
    /// stops are sorted ascending.
    /// </summary>
    private static void ApplyDocxTabs(ParagraphProperties pPr, WordStarParagraph para)
    {
        if (para.TabStops.Count == 0) return;
        var tabs = new Tabs();
        foreach (var stop in para.TabStops.GroupBy(s => s.PositionTwips).Select(g => g.Last())
                     .OrderBy(s => s.PositionTwips))
        {
            var tab = new TabStop
            {
                Val = DocxTabKind(stop.Kind),
                Position = stop.PositionTwips
            };
            if (stop.Leader == '.') tab.Leader = TabStopLeaderCharValues.Dot;
            else if (stop.Leader == '*') tab.Leader = TabStopLeaderCharValues.MiddleDot;
            tabs.AppendChild(tab);
        }
        pPr.AppendChild(tabs);
    }

    private static TabStopValues DocxTabKind(WordStarTabKind kind) => kind switch
    {
        WordStarTabKind.Left or WordStarTabKind.Hard => TabStopValues.Left,
        WordStarTabKind.Right => TabStopValues.Right,
        WordStarTabKind.Center => TabStopValues.Center,
        WordStarTabKind.Decimal => TabStopValues.Decimal,
        _ => throw UnhandledTabKind(kind)
    };

    /// <summary>
    /// Every edge and inner line has a single border of size 4, in eighths of a point. The grid
    /// splits 9360 twips equally over the widest row, so four cells give 2340 twips each. Shorter
    /// rows just have fewer cells. An empty row list gives a one-column grid with no rows.
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Table CreateDocxTable(
        IReadOnlyList<WordStarBoxTables.Row> rows)
    {
        var table = new DocumentFormat.OpenXml.Wordprocessing.Table(
            new TableProperties(
                new TableWidth { Type = TableWidthUnitValues.Auto },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4 },
                    new LeftBorder { Val = BorderValues.Single, Size = 4 },
                    new BottomBorder { Val = BorderValues.Single, Size = 4 },
                    new RightBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })));
        var grid = new TableGrid();
        var columns = Math.Max(1, rows.Count == 0 ? 1 : rows.Max(r => r.Cells.Count));
        for (var i = 0; i < columns; i++)
            grid.AppendChild(new GridColumn { Width = (9360 / columns).ToString(CultureInfo.InvariantCulture) });
        table.AppendChild(grid);
        foreach (var row in rows)
        {
            var tableRow = new TableRow();
            foreach (var cell in row.Cells)
            {
                var run = new DocumentFormat.OpenXml.Wordprocessing.Run(
                    new Text(XmlSafe(cell.Text)) { Space = SpaceProcessingModeValues.Preserve });
                if (cell.Header)
                    run.RunProperties = new RunProperties(new Bold());
                tableRow.AppendChild(new TableCell(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(run)));
            }
            table.AppendChild(tableRow);
        }
        return table;
    }

    /// <summary>
    /// Applies the first rule that matches: the VMI in twentieths of a point (240 gives "12pt"),
    /// then auto leading at 1.2, then the page multiple times 1.35, then a default of 1.35.
    /// </summary>
    private static string LineHeightCss(WordStarPageSetup page)
    {
        if (page.LineHeightVmi > 0)
            return (page.LineHeightVmi / 20d).ToString("0.##", CultureInfo.InvariantCulture) + "pt";
        if (page.AutoLeading)
            return "1.2";
        if (page.LineSpacing > 1)
            return (page.LineSpacing * 1.35).ToString("0.##", CultureInfo.InvariantCulture);
        return "1.35";
    }

    /// <summary>
    /// The paragraph's multiple wins, at 240 per line, so 2 gives "480" with Auto. Otherwise, a
    /// page VMI is used as an exact height. Null leaves the default style's single spacing in
    /// place, so auto leading adds nothing here.
    /// </summary>
    private static SpacingBetweenLines? DocxSpacing(WordStarParagraph para, WordStarPageSetup page)
    {
        if (para.LineSpacing > 1)
            return new SpacingBetweenLines { Line = (para.LineSpacing * 240).ToString(CultureInfo.InvariantCulture), LineRule = LineSpacingRuleValues.Auto };
        if (page.LineHeightVmi > 0)
            return new SpacingBetweenLines { Line = page.LineHeightVmi.ToString(CultureInfo.InvariantCulture), LineRule = LineSpacingRuleValues.Exact };
        return null;
    }

    /// <summary>
    /// Returns the note's runs when it has any. Otherwise it returns one plain run made from Text,
    /// so callers always get at least one run.
    /// </summary>
    internal static IReadOnlyList<WordStarRun> NoteRuns(WordStarNote note)
    {
        if (note.Runs.Count > 0)
            return note.Runs;
        return new[] { new WordStarRun { Text = note.Text } };
    }

    /// <summary>
    /// Switches on the font, size, colour and styles, writes the text, then switches each style off
    /// in reverse order. This keeps the paragraph state clean for the next run. A missing graphic
    /// is shown in italics.
    /// </summary>
    private static void AppendRtfTextRun(StringBuilder sb, WordStarRun run, List<string> fonts, List<string> colors,
        bool mono)
    {
        var fontIndex = 0;
        // Mono forces \f1, the fixed monospaced entry. Otherwise the run's family is looked up
        // without regard to case, and \f0 is used when it is not found.
        if (mono)
            fontIndex = 1;
        else if (!string.IsNullOrEmpty(run.FontFamily))
            fontIndex = Math.Max(0, fonts.FindIndex(f => f.Equals(run.FontFamily, StringComparison.OrdinalIgnoreCase)));
        sb.Append("\\f").Append(fontIndex).Append(' ');
        if (run.FontSizePt is { } size && size > 0)
            sb.Append("\\fs").Append((int)Math.Round(size * 2)).Append(' ');
        if (!string.IsNullOrEmpty(run.ColorHex))
        {
            // Adds one for the empty auto entry at the start of the colour table. A colour missing
            // from the list writes no \cf.
            var colorIndex = colors.FindIndex(c => c.Equals(run.ColorHex, StringComparison.OrdinalIgnoreCase));
            if (colorIndex >= 0) sb.Append("\\cf").Append(colorIndex + 1).Append(' ');
        }
        if (run.Bold) sb.Append("\\b ");
        if (run.Italic || run.MissingGraphic) sb.Append("\\i ");
        if (run.Underline) sb.Append("\\ul ");
        if (run.Strikeout) sb.Append("\\strike ");
        if (run.Superscript) sb.Append("\\super ");
        if (run.Subscript) sb.Append("\\sub ");
        sb.Append(EscapeRtf(run.Text));
        // A single \nosupersub ends both superscript and subscript.
        if (run.Subscript) sb.Append("\\nosupersub ");
        if (run.Superscript) sb.Append("\\nosupersub ");
        if (run.Strikeout) sb.Append("\\strike0 ");
        if (run.Underline) sb.Append("\\ul0 ");
        if (run.Italic || run.MissingGraphic) sb.Append("\\i0 ");
        if (run.Bold) sb.Append("\\b0 ");
        // \cf0 goes back to the auto colour after every run, so the next run never inherits this
        // run's colour; a sized run goes back to the paragraph's size (\fs20 in a boxed one).
        sb.Append("\\cf0 ");
        if (run.FontSizePt is > 0) sb.Append(mono ? "\\fs20 " : "\\fs24 ");
    }

    /// <summary>
    /// Each '#' becomes a PAGE field with "1" as its cached result. Readers show "1" until they
    /// update the field.
    /// </summary>
    private static void AppendRtfRunningLine(StringBuilder sb, string line)
    {
        var segments = line.Split('#');
        for (var i = 0; i < segments.Length; i++)
        {
            sb.Append(EscapeRtf(segments[i]));
            if (i < segments.Length - 1)
                sb.Append("{\\field{\\*\\fldinst PAGE}{\\fldrslt 1}}");
        }
    }

    /// <summary>
    /// Left alignment writes no paragraph properties. Each '#' becomes a complex PAGE field, made
    /// of begin, instruction, separate, cached "1" and end, with each part in its own run carrying
    /// the same style. Empty text segments are skipped.
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Paragraph CreateRunningParagraph(string line,
        WordStarAlignment alignment, WordStarRunningStyle? style)
    {
        var paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
        if (alignment != WordStarAlignment.Left)
            paragraph.AppendChild(new ParagraphProperties(new Justification { Val = DocxAlign(alignment) }));
        var segments = line.Split('#');
        for (var i = 0; i < segments.Length; i++)
        {
            if (segments[i].Length > 0)
                paragraph.AppendChild(RunningRun(style, new Text(XmlSafe(segments[i]))
                { Space = SpaceProcessingModeValues.Preserve }));
            if (i < segments.Length - 1)
            {
                paragraph.AppendChild(RunningRun(style, new FieldChar { FieldCharType = FieldCharValues.Begin }));
                paragraph.AppendChild(RunningRun(style, new FieldCode(" PAGE ") { Space = SpaceProcessingModeValues.Preserve }));
                paragraph.AppendChild(RunningRun(style, new FieldChar { FieldCharType = FieldCharValues.Separate }));
                paragraph.AppendChild(RunningRun(style, new Text("1")));
                paragraph.AppendChild(RunningRun(style, new FieldChar { FieldCharType = FieldCharValues.End }));
            }
        }
        return paragraph;
    }

    /// <summary>
    /// A null style gives a bare run. Otherwise the run gets the style's installed font, bold,
    /// italic, size in half-points and underline.
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Run RunningRun(WordStarRunningStyle? style, OpenXmlElement content)
    {
        if (style is null)
            return new DocumentFormat.OpenXml.Wordprocessing.Run(content);
        var props = new RunProperties();
        if (!string.IsNullOrEmpty(style.FontFamily))
        {
            var installed = XmlSafe(WordStarFonts.InstalledFamily(style.FontFamily));
            props.AppendChild(new RunFonts { Ascii = installed, HighAnsi = installed });
        }
        if (style.Bold) props.AppendChild(new Bold());
        if (style.Italic) props.AppendChild(new Italic());
        if (style.FontSizePt is { } size && size > 0)
            props.AppendChild(new FontSize { Val = ((int)Math.Round(size * 2)).ToString(CultureInfo.InvariantCulture) });
        if (style.Underline)
            props.AppendChild(new Underline { Val = UnderlineValues.Single });
        return new DocumentFormat.OpenXml.Wordprocessing.Run(props, content);
    }

    /// <summary>
    /// Mono forces Courier New at 10pt (20 half-points) and ignores the run's own font and size.
    /// Colours are written without '#'. When a run is both, superscript wins over subscript.
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Run CreateDocxTextRun(WordStarRun run, bool mono)
    {
        var props = new RunProperties();
        if (mono)
        {
            props.AppendChild(new RunFonts { Ascii = "Courier New", HighAnsi = "Courier New" });
        }
        else if (!string.IsNullOrEmpty(run.FontFamily))
        {
            var installed = XmlSafe(WordStarFonts.InstalledFamily(run.FontFamily));
            props.AppendChild(new RunFonts { Ascii = installed, HighAnsi = installed });
        }
        if (run.Bold) props.AppendChild(new Bold());
        if (run.Italic || run.MissingGraphic) props.AppendChild(new Italic());
        if (run.Strikeout) props.AppendChild(new Strike());
        if (!string.IsNullOrEmpty(run.ColorHex))
            props.AppendChild(new Color { Val = run.ColorHex.TrimStart('#') });
        if (mono)
            props.AppendChild(new FontSize { Val = "20" });
        else if (run.FontSizePt is { } size && size > 0)
            props.AppendChild(new FontSize { Val = ((int)Math.Round(size * 2)).ToString(CultureInfo.InvariantCulture) });
        if (run.Underline)
            props.AppendChild(new Underline { Val = UnderlineValues.Single });
        if (run.Superscript)
            props.AppendChild(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript });
        else if (run.Subscript)
            props.AppendChild(new VerticalTextAlignment { Val = VerticalPositionValues.Subscript });
        // Preserve keeps leading and trailing spaces, which Word would otherwise drop. XmlSafe
        // removes characters that XML cannot hold.
        return new DocumentFormat.OpenXml.Wordprocessing.Run(props,
            new Text(XmlSafe(run.Text)) { Space = SpaceProcessingModeValues.Preserve });
    }

    /// <summary>
    /// The separator at id -1 and the continuation separator at id 0 come first. Each note then
    /// becomes one paragraph with its Number as id, which the FootnoteReference in the body points
    /// to.
    /// </summary>
    private static Footnotes CreateFootnotesPart(IReadOnlyList<WordStarNote> notes)
    {
        var footnotes = new Footnotes(
            new Footnote(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new SeparatorMark())))
            { Type = FootnoteEndnoteValues.Separator, Id = -1 },
            new Footnote(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new ContinuationSeparatorMark())))
            { Type = FootnoteEndnoteValues.ContinuationSeparator, Id = 0 });
        foreach (var note in notes)
        {
            var paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            foreach (var run in NoteRuns(note))
                paragraph.AppendChild(CreateDocxTextRun(run, false));
            footnotes.AppendChild(new Footnote(paragraph) { Id = note.Number });
        }
        return footnotes;
    }

    /// <summary>
    /// Built the same way as the footnotes part, with separators at -1 and 0 and one paragraph per
    /// note keyed by Number.
    /// </summary>
    private static Endnotes CreateEndnotesPart(IReadOnlyList<WordStarNote> notes)
    {
        var endnotes = new Endnotes(
            new Endnote(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new SeparatorMark())))
            { Type = FootnoteEndnoteValues.Separator, Id = -1 },
            new Endnote(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new ContinuationSeparatorMark())))
            { Type = FootnoteEndnoteValues.ContinuationSeparator, Id = 0 });
        foreach (var note in notes)
        {
            var paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            foreach (var run in NoteRuns(note))
                paragraph.AppendChild(CreateDocxTextRun(run, false));
            endnotes.AppendChild(new Endnote(paragraph) { Id = note.Number });
        }
        return endnotes;
    }

    /// <summary>
    /// Counts '|' and box-drawing and block characters across all runs, and returns true as soon as
    /// two are found. A run with an image returns false, but only if it is reached before the count
    /// hits two. So "a | b | c" is true, and a single "|" is false.
    /// </summary>
    internal static bool IsCharacterGraphicsParagraph(WordStarParagraph para)
    {
        var boxChars = 0;
        foreach (var run in para.Runs)
        {
            if (run.ImagePng is { Length: > 0 })
                return false;
            foreach (var ch in run.Text)
            {
                // U+2500 to U+259F covers the Unicode box-drawing and block-element blocks.
                if (ch == '|' || (ch >= 0x2500 && ch <= 0x259F))
                    boxChars++;
                if (boxChars >= 2)
                    return true;
            }
        }
        return false;
    }

    /// <summary>Removes XML-illegal control characters (except TAB/LF/CR).</summary>
    private static string XmlSafe(string? text)
    {
        // Null and empty values come back unchanged, so a null input returns null.
        if (string.IsNullOrEmpty(text)) return text!;
        var sb = new StringBuilder(text.Length);
        var changed = false;
        foreach (var c in text)
        {
            // char.IsControl covers both U+0000 to U+001F and U+007F to U+009F. When nothing is
            // removed, the original string instance is returned rather than a copy.
            if (c == '\t' || c == '\n' || c == '\r' || !char.IsControl(c))
                sb.Append(c);
            else
                changed = true;
        }
        return changed ? sb.ToString() : text;
    }

    /// <summary>
    /// Backslashes are escaped first, so the backslashes added for '*' and '_' are not doubled.
    /// </summary>
    private static string EscapeMd(string text) =>
        text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("*", "\\*", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    private static string EscapeRtf(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '\\': sb.Append("\\\\"); break;
                case '{': sb.Append("\\{"); break;
                case '}': sb.Append("\\}"); break;
                case '\t': sb.Append("\\tab "); break;
                default:
                    if (ch > 127) sb.Append("\\u").Append((int)ch).Append('?');
                    else sb.Append(ch);
                    break;
            }
        }
        return sb.ToString();
    }
}
