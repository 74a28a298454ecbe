using System.Text;

namespace WpdConverter.Core.Conversion.Sam;

/// <summary>Reads the inline codes of one Ami Pro body paragraph.</summary>
internal static class SamInlineParser
{
    /// <summary>
    /// Turns one paragraph (line breaks already removed) into runs. Returns null for a layout
    /// section such as <c>[frm]</c>: Ami Pro writes a literal '[' as <c>&lt;[&gt;</c>, so a raw
    /// '[' at the start of a paragraph always opens a section that the layout and table readers
    /// own.
    /// </summary>
    public static SamParagraph? ParseParagraph(string raw, Action<string>? warn)
    {
        if (raw.StartsWith('['))
        {
            return null;
        }

        var i = 0;
        string? style = null;
        // "@@" is an escaped '@', so only a single '@' can open a style name.
        if (raw.StartsWith('@') && !raw.StartsWith("@@", StringComparison.Ordinal))
        {
            var end = raw.IndexOf('@', 1);
            if (end > 0)
            {
                style = raw[1..end];
                i = end + 1;
            }
        }

        var paragraph = new SamParagraph { StyleName = style };
        var text = new StringBuilder();
        var format = SamTextFormat.None;
        void Flush()
        {
            if (text.Length > 0)
            {
                paragraph.Runs.Add(new SamRun(text.ToString(), format));
                text.Clear();
            }
        }

        while (i < raw.Length)
        {
            var c = raw[i];
            if (c == '@' && i + 1 < raw.Length && raw[i + 1] == '@')
            {
                text.Append('@');
                i += 2;
                continue;
            }

            if (c != '<')
            {
                text.Append(c);
                i++;
                continue;
            }

            if (i + 1 < raw.Length && raw[i + 1] == '<')
            {
                text.Append('<');
                i += 2;
                continue;
            }

            var close = FindCodeEnd(raw, i);
            if (close < 0)
            {
                // A code left open (a frame anchor whose contents run on past a blank line) hides
                // the rest of the paragraph rather than leaking its settings into the text.
                warn?.Invoke($"unclosed inline code in paragraph: {Shorten(raw[i..])}");
                break;
            }

            var code = raw[(i + 1)..close];
            i = close + 1;
            if (code == "[")
            {
                text.Append('[');
            }
            else if (code == ";")
            {
                text.Append('>');
            }
            else if (code.Length == 2 && code[0] is '+' or '-' && ToggleFormat(code[1]) is { } toggled)
            {
                Flush();
                format = code[0] == '+' ? format | toggled : format & ~toggled;
            }
        }

        Flush();
        return paragraph;
    }

    private static SamTextFormat? ToggleFormat(char c) => c switch
    {
        '!' => SamTextFormat.Bold,
        '"' => SamTextFormat.Italic,
        '#' => SamTextFormat.Underline,
        ')' => SamTextFormat.DoubleUnderline,
        '$' => SamTextFormat.WordUnderline,
        '&' => SamTextFormat.Superscript,
        '\'' => SamTextFormat.Subscript,
        '%' => SamTextFormat.Strikethrough,
        _ => null,
    };

    /// <summary>
    /// Index of the '>' that closes the code opened at <paramref name="start"/>, counting nested
    /// codes (frame anchors hold formatted text); -1 when the paragraph ends first.
    /// </summary>
    private static int FindCodeEnd(string raw, int start)
    {
        var depth = 0;
        for (var i = start; i < raw.Length; i++)
        {
            if (raw[i] == '<' && i + 1 < raw.Length && raw[i + 1] == '<')
            {
                i++;
            }
            else if (raw[i] == '<')
            {
                depth++;
            }
            else if (raw[i] == '>' && --depth == 0)
            {
                return i;
            }
        }

        return -1;
    }

    private static string Shorten(string s) => s.Length <= 40 ? s : s[..40] + "…";
}
