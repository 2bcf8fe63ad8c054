/*
 * Turns G-code text into blocks, one per source line that holds code or a comment, each carrying
 * its words and a number wherever the value is a plain literal. Read folds line endings and hands
 * each line, with its 1-based number, to ParseLine. ParseLine first moves comments aside, then
 * notes a leading block-delete slash, and then cuts what is left into letter-plus-value words.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ShopToolkit.Core;

/// <summary>
/// Splits a program into lines and words. Pure functions, no file access.
/// </summary>
public static class GCodeReader
{
    public static List<Block> Read(string text)
    {
        var blocks = new List<Block>();
        // CRLF is folded first so one break is not read as two lines; a lone CR then also counts
        // as a break.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var b = ParseLine(lines[i], i + 1);
            if (b != null) blocks.Add(b);
        }
        return blocks;
    }

    public static Block ParseLine(string line, int lineNumber)
    {
        var b = new Block { LineNumber = lineNumber, Text = line };
        var code = new StringBuilder();
        var comment = new StringBuilder();
        int parenDepth = 0;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // A semicolon outside parentheses ends the code, and the rest of the line is comment.
            if (parenDepth == 0 && c == ';')
            {
                comment.Append(line.Substring(i + 1));
                break;
            }
            if (c == '(')
            {
                // Parentheses nest, so "(a(b)c)" stays one comment; the paren characters are
                // dropped, and text from several paren comments on one line is joined with no
                // separator.
                parenDepth++;
                continue;
            }
            if (c == ')')
            {
                // An unmatched ')' is ignored rather than driving the depth negative.
                if (parenDepth > 0) parenDepth--;
                continue;
            }
            if (parenDepth > 0)
                comment.Append(c);
            else
                code.Append(c);
        }

        b.Comment = comment.Length > 0 ? comment.ToString().Trim() : null;

        var s = code.ToString().Trim();
        if (s.StartsWith("/"))
        {
            b.BlockDelete = true;
            s = s.Substring(1);
        }
        // A lone "%" tape marker counts as empty code.
        if (s.Length == 0 || s == "%")
        {
            // A line with only a comment still belongs in the model.
            return b.Comment != null ? b : null;
        }

        int pos = 0;
        while (pos < s.Length)
        {
            char letter = char.ToUpperInvariant(s[pos]);
            if (char.IsWhiteSpace(letter)) { pos++; continue; }
            if (letter < 'A' || letter > 'Z') { pos++; continue; }

            pos++;
            int valueStart = pos;
            int bracket = 0;
            // A value runs up to the next letter outside square brackets, so "G01X1.5F.2" yields G
            // "01", X "1.5" and F ".2", while "X[#1*SIN[30]]" keeps its bracketed letters.
            while (pos < s.Length)
            {
                char c = s[pos];
                if (c == '[') { bracket++; pos++; continue; }
                if (c == ']') { bracket--; pos++; continue; }
                if (bracket != 0) { pos++; continue; }
                if (char.IsLetter(c)) break;
                pos++;
            }

            // Spaces inside a value are removed, so "X 1.5" reads as 1.5.
            string raw = s.Substring(valueStart, pos - valueStart).Replace(" ", "");
            var w = new Word { Letter = letter, Raw = raw };

            // A word holding a variable or expression has no literal value.
            if (raw.IndexOf('#') < 0 && raw.IndexOf('[') < 0
                && double.TryParse(raw, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out var v))
                w.Value = v;

            b.Words.Add(w);
        }
        return b;
    }
}
