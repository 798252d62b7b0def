/*
 * Rewrites markdown line by line so pipe tables are set off from surrounding prose by blank lines.
 * A single pass tracks two states: whether it is inside a fenced code block, whose lines are
 * copied verbatim, and whether it is inside a table. A table starts at a line containing a pipe
 * that is followed by a delimiter row; a blank line goes before it unless the previous output line
 * is already blank, and after it when a pipe-less line or an opening fence follows directly. The
 * result uses CRLF if any CRLF appeared in the input, else LF.
 */
namespace Shared.Formatting
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Normalizes the blank lines markdown needs around GFM pipe tables.
    /// </summary>
    /// <remarks>
    /// Models frequently emit a heading or bold lead-in directly above the header row,
    /// where strict parsers keep the run as plain text. A blank line is inserted before
    /// each table and after it when prose follows directly; fenced code blocks are left
    /// untouched.
    /// </remarks>
    internal static class MarkdownTableSpacing
    {
        /// <summary>
        /// Inserts the blank lines needed so tables render as tables.
        /// </summary>
        /// <param name="src">Markdown source.</param>
        /// <returns>The normalized source.</returns>
        internal static string Normalize(string src)
        {
            // Null, empty or pipe-free input is returned as is, so line endings are left untouched
            // on that path.
            if (string.IsNullOrEmpty(src) || src.IndexOf('|') < 0)
            {
                return src;
            }

            // With mixed endings, every line is rejoined with CRLF, so lone LF lines become CRLF
            // too.
            string newline = src.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            string[] lines = src.Replace("\r\n", "\n").Split('\n');
            List<string> output = new List<string>(lines.Length + 8);

            bool inFence = false;
            char fenceChar = '\0';
            int fenceLen = 0;
            bool inTable = false;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string lead = line.TrimStart();

                if (TryFenceMarker(lead, out char fenceMark, out int fenceRun))
                {
                    if (!inFence)
                    {
                        // An opening fence directly after table rows ends the table with a
                        // separating blank line.
                        if (inTable && LastNonBlank(output))
                        {
                            output.Add(string.Empty);
                        }

                        inTable = false;
                        inFence = true;
                        fenceChar = fenceMark;
                        fenceLen = fenceRun;
                    }
                    else if (fenceMark == fenceChar && fenceRun >= fenceLen)
                    {
                        // Closing needs the same character and a run at least as long; after an
                        // opening of four backticks, a line of three backticks stays inside the
                        // fence.
                        inFence = false;
                    }

                    output.Add(line);
                    continue;
                }

                if (inFence)
                {
                    output.Add(line);
                    continue;
                }

                bool blank = lead.Length == 0;
                bool hasPipe = lead.Contains('|');
                bool isDelimiterRow = IsTableDelimiterRow(line);

                if (!inTable)
                {
                    bool nextIsDelimiter = i + 1 < lines.Length && IsTableDelimiterRow(lines[i + 1]);
                    // For "**Totals**" then "| a | b |" then "|---|---|", the bold line is copied,
                    // then a blank line is inserted before "| a | b |" and the table starts.
                    if (hasPipe && nextIsDelimiter && !isDelimiterRow)
                    {
                        if (LastNonBlank(output))
                        {
                            output.Add(string.Empty);
                        }

                        output.Add(line);
                        inTable = true;
                    }
                    else
                    {
                        output.Add(line);
                    }
                }
                else if (blank)
                {
                    // A blank line ends the table without adding another.
                    inTable = false;
                    output.Add(line);
                }
                else if (hasPipe)
                {
                    // Any line with a pipe continues the table, including the delimiter row
                    // itself.
                    output.Add(line);
                }
                else
                {
                    // Prose directly after table rows gets a separating blank line.
                    output.Add(string.Empty);
                    inTable = false;
                    output.Add(line);
                }
            }

            return string.Join(newline, output);
        }

        /// <summary>
        /// Whitespace-only lines count as blank, so no second blank line is added after one.
        /// </summary>
        private static bool LastNonBlank(List<string> lines) =>
            lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0;

        private static bool TryFenceMarker(string lead, out char ch, out int len)
        {
            ch = '\0';
            len = 0;

            if (lead.Length < 3)
            {
                return false;
            }

            char c = lead[0];
            if (c != '`' && c != '~')
            {
                return false;
            }

            int run = 0;
            while (run < lead.Length && lead[run] == c)
            {
                run++;
            }

            // A backtick run followed by another backtick on the line, as in "```code```", is not
            // treated as a fence; tilde fences have no such rule.
            if (run < 3 || (c == '`' && lead.AsSpan(run).IndexOf('`') >= 0))
            {
                return false;
            }

            ch = c;
            len = run;
            return true;
        }

        private static bool IsTableDelimiterRow(string line)
        {
            string t = line.Trim();
            if (t.Length == 0)
            {
                return false;
            }

            // One optional leading and one trailing pipe are stripped, so "|---|:-:|" and
            // "---|:-:" both yield the cells "---" and ":-:".
            if (t[0] == '|')
            {
                t = t.Substring(1);
            }

            if (t.Length > 0 && t[t.Length - 1] == '|')
            {
                t = t.Substring(0, t.Length - 1);
            }

            // A lone "|" or "||" reduces to nothing and is not a delimiter row.
            if (t.Length == 0)
            {
                return false;
            }

            // A line without pipes, such as "---", becomes a single cell and can pass as a
            // one-cell delimiter row.
            string[] cells = t.Split('|');
            for (int c = 0; c < cells.Length; c++)
            {
                string cell = cells[c].Trim();
                if (cell.Length == 0)
                {
                    return false;
                }

                bool hasDash = false;
                for (int i = 0; i < cell.Length; i++)
                {
                    char ch = cell[i];
                    if (ch == '-')
                    {
                        hasDash = true;
                    }
                    else if (ch != ':' || (i != 0 && i != cell.Length - 1))
                    {
                        return false;
                    }
                }

                // A cell of colons only, such as ":" or "::", is rejected.
                if (!hasDash)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
