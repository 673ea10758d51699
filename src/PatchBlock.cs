/*
 * Finds, writes, updates and removes a marked block in YAML and Markdown text, bounded by a begin
 * line and an end line matched by regular expressions. Every entry point splits the text with
 * Lines, locates the block with Find and rebuilds the result with Join. Output therefore always
 * has \n line endings, no byte-order mark and exactly one final newline. A YAML block is cut into
 * rows by Rows and keyed by KeyOf, and MergeYaml does a three-way merge of the file's block, the
 * newly supplied block and the block written last time; Carry keeps a re-signed Authorization
 * value. A Markdown block is replaced whole or appended, and a null existing text is treated as no
 * file content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Octopus.Setup
{
    static class PatchBlock
    {
        // The note inside the begin lines says what the marked layer is, so that it can be
        // told apart from hand-written patches. Finding the block never looks at it: the begin
        // and end lines are the whole contract.
        const string Note = "written by Octopus Setup; the lines down to \"<<< Octopus layer\" are replaced when Octopus updates";

        /// <summary>
        /// The end lines carry no version, so a block written by any version is closed by them.
        /// </summary>
        public const string YamlEndLine = "# <<< Octopus layer";
        public const string MarkdownEndLine = "<!-- <<< Octopus layer -->";

        // Written with the line, so that the output of Octopus Setup traces back to a version.
        public static string YamlBeginLine(string version)
        {
            return "# >>> Octopus layer " + version + ": " + Note + ".";
        }

        public static string MarkdownBeginLine(string version)
        {
            // Same text as the YAML begin line, but inside an HTML comment so that it does not
            // render.
            return "<!-- >>> Octopus layer " + version + ": " + Note + ". -->";
        }

        /// <summary>
        /// Anchored at column 0, so an indented marker line is not recognised; the word boundary
        /// stops a longer word after the layer name from matching. The begin and end patterns
        /// differ only in the arrow.
        /// </summary>
        static readonly Regex YamlBegin = new Regex(@"^#\s*>>>\s*Octopus layer\b");
        static readonly Regex YamlEnd = new Regex(@"^#\s*<<<\s*Octopus layer\b");

        static readonly Regex MarkdownBegin = new Regex(@"^<!--\s*>>>\s*Octopus layer\b");
        static readonly Regex MarkdownEnd = new Regex(@"^<!--\s*<<<\s*Octopus layer\b");

        public static List<string> Lines(string text)
        {
            // Null or empty text gives an empty list.
            if (string.IsNullOrEmpty(text)) return new List<string>();
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
            // CRLF and lone CR both become breaks, and only one trailing empty element is dropped:
            // "a\r\nb\n" gives [a, b], while "a\n\n" gives [a, ""] and keeps the blank last line.
            if (lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            // A file saved as UTF-8 by an editor that says so gets a byte-order mark. Left on line
            // one it hides the first line from matching. The mark, and only the mark, is taken
            // off the first line: everything else the editor put there is the file's.
            if (lines.Count > 0 && lines[0].Length > 0 && lines[0][0] == '\uFEFF') lines[0] = lines[0].Substring(1);
            return lines;
        }

        static string Join(IEnumerable<string> lines)
        {
            // Trailing newlines are trimmed and exactly one is added, so ["a", "", ""] gives "a\n"
            // and an empty list gives "\n".
            return string.Join("\n", lines).TrimEnd('\n') + "\n";
        }

        /// <summary>
        /// Result of Find. With no begin line, Begin stays null, every line is in Before, and Block
        /// and After are empty; End stays null for an unclosed block.
        /// </summary>
        sealed class Sections
        {
            // The begin line, the lines inside the block, the end line if there is one.
            public string Begin;
            public string End;
            public bool Found { get { return Begin != null; } }
            public List<string> Before = new List<string>();
            public List<string> Block = new List<string>();
            public List<string> After = new List<string>();
        }

        static Sections Find(List<string> lines, Regex begin, Regex end)
        {
            // Only the first begin line counts, and the end line is searched for only below it, so
            // an end line above the begin line stays in Before.
            var start = lines.FindIndex(l => begin.IsMatch(l));
            if (start < 0) return new Sections { Before = lines };
            // A block that is not closed: everything below the begin line is the block's.
            var stop = lines.FindIndex(start + 1, l => end.IsMatch(l));
            var sections = new Sections
            {
                Before = lines.Take(start).ToList(),
                Begin = lines[start],
            };
            if (stop < 0)
            {
                sections.Block = lines.Skip(start + 1).ToList();
                return sections;
            }
            sections.Block = lines.Skip(start + 1).Take(stop - start - 1).ToList();
            sections.End = lines[stop];
            sections.After = lines.Skip(stop + 1).ToList();
            return sections;
        }

        // --- The YAML block is a list, and it is merged by row ------------------------------
        //
        // Rows the update brings replace the block's; a row the member added themselves, that
        // the last written block did not have, is kept and moves below the block.

        static bool IsContent(string line)
        {
            // Blank lines and comment lines, indented or not, are not content.
            return line.Trim().Length > 0 && !line.TrimStart().StartsWith("#");
        }

        static bool IsTop(string line)
        {
            // A top-level line starts in column 0 with something other than whitespace or '#',
            // e.g. "- id: x"; an item indented by even one space is not top-level.
            return line.Length > 0 && !char.IsWhiteSpace(line[0]) && line[0] != '#';
        }

        static int Indent(string line)
        {
            // Counts leading spaces only, so a tab-indented line counts as 0.
            return line.Length - line.TrimStart(' ').Length;
        }

        // A top-level item and everything down to the next one is a row, and it is kept
        // whole; a comment amid the items, or blank lines, follow the item above them.
        public static (List<Row> Rows, List<string> Free) Rows(List<string> lines)
        {
            var rows = new List<Row>();
            var free = new List<string>();
            Row row = null;
            // Blank and comment lines wait in free until the next content line: a new top-level
            // line takes them at the start of its row, and an indented content line adds them to
            // the current row. Content before any top-level line also waits, so it joins the first
            // row; whatever is still waiting at the end comes back as Free.
            foreach (var line in lines)
            {
                if (IsTop(line))
                {
                    row = new Row();
                    row.Lines.AddRange(free);
                    free.Clear();
                    row.Lines.Add(line);
                    rows.Add(row);
                }
                else if (!IsContent(line) || row == null)
                {
                    free.Add(line);
                }
                else
                {
                    row.Lines.AddRange(free);
                    free.Clear();
                    row.Lines.Add(line);
                }
            }
            // Two rows with the same key, which happens, have to be told apart here.
            var seen = new Dictionary<string, int>();
            foreach (var r in rows)
            {
                var key = KeyOf(r);
                seen[key] = seen.TryGetValue(key, out var n) ? n + 1 : 1;
                // Later rows with the same key get '#' and their count, e.g. two "id:a" rows
                // become "id:a" and "id:a#2"; this keeps keys unique for the ToDictionary calls in
                // MergeYaml.
                r.Key = seen[key] == 1 ? key : key + "#" + seen[key];
            }
            return (rows, free);
        }

        // The value of a YAML scalar: its quotes are not part of it, and neither is a comment
        // after it, so that the same id written either way ends up as the same row.
        static string Scalar(string text)
        {
            // Only a '#' preceded by whitespace starts a comment, so "'abc'  # note" gives abc
            // while "a#b" stays whole; quotes are stripped only when the first and last characters
            // are the same quote.
            var t = Regex.Replace(text, @"\s+#.*$", "").Trim();
            return t.Length >= 2 && (t[0] == '\'' || t[0] == '"') && t[t.Length - 1] == t[0]
                ? t.Substring(1, t.Length - 2) : t;
        }

        static string KeyOf(Row row)
        {
            // In order: "- id: x" gives "id:x"; "- insert:" with a nested "  - id: y" gives
            // "insert:y"; a "- " item with a line "  id: z" indented exactly two spaces gives
            // "id:z"; anything else gives "raw:" plus the trimmed first line. Every row from Rows
            // holds a top-level line, so First always finds one.
            var first = row.Lines.First(IsTop);
            var item = Regex.Match(first, @"^-\s+id\s*:\s*(.+)$");
            if (item.Success) return "id:" + Scalar(item.Groups[1].Value);
            // The row's lines after its top-level line, leaving out the blank or comment lines
            // Rows placed before it.
            var tail = row.Lines.SkipWhile(l => l != first).Skip(1).ToList();
            if (Regex.IsMatch(first, @"^-\s+insert\s*:\s*$"))
            {
                foreach (var l in tail)
                {
                    // Under insert: the first nested id names the row.
                    var id = Regex.Match(l, @"^\s+-\s+id\s*:\s*(.+)$");
                    if (id.Success) return "insert:" + Scalar(id.Groups[1].Value);
                }
                // One without an id.
                return "insert:";
            }
            if (first.StartsWith("- "))
            {
                foreach (var l in tail)
                {
                    // A whole mapping: its id under.
                    var id = Regex.Match(l, @"^  id\s*:\s*(.+)$");
                    if (id.Success) return "id:" + Scalar(id.Groups[1].Value);
                }
            }
            return "raw:" + first.Trim();
        }

        // The lines under `name:`, as far as they are indented below it: all lines for no
        // name, none when there is no such line.
        static (int Start, int Stop) Scope(List<string> lines, string name)
        {
            if (string.IsNullOrEmpty(name)) return (0, lines.Count);
            for (var i = 0; i < lines.Count; i++)
            {
                // The name line must be indented and have nothing after the colon. The range runs
                // over blank lines, comment lines and lines indented deeper than the name: under "
                // request:" at indent 2, lines at indent 4 belong to it, and the next content line
                // at indent 2 ends it. Only the first such name line counts.
                var m = Regex.Match(lines[i], @"^(\s+)" + Regex.Escape(name) + @"\s*:\s*$");
                if (!m.Success) continue;
                var indent = m.Groups[1].Value.Length;
                var stop = i + 1;
                while (stop < lines.Count && (!IsContent(lines[stop]) || Indent(lines[stop]) > indent)) stop++;
                return (i + 1, stop);
            }
            return (0, 0);
        }

        // The value of the Authorization header in the lines under `under`, whether flow
        // style ({Authorization: …, Content-Type: …}) or block style.
        public static string Authorization(List<string> lines, string under)
        {
            var (from, to) = Scope(lines, under);
            for (var i = from; i < to; i++)
            {
                // Each line is tried as block style first, so a line that is itself
                // "Authorization:" returns here, giving null when its value is empty.
                var m = Regex.Match(lines[i], @"^(\s+)Authorization\s*:\s*(.*?)\s*$");
                if (m.Success)
                {
                    // A plain scalar that carries across lines: a folded value "x: a\n  b" is
                    // "a b", so continuation lines are read back, not the to-end-of-line tail.
                    var value = m.Groups[2].Value;
                    var indent = m.Groups[1].Value.Length;
                    int j = i + 1;
                    while (j < to && IsContent(lines[j]) && Indent(lines[j]) > indent)
                    {
                        value = (value + " " + lines[j].Trim()).Trim();
                        j++;
                    }
                    return value.Length > 0 ? value : null;
                }
                // Flow style: the value stops at the first comma or closing brace, so "
                // headers: {Authorization: Bearer x, Content-Type: y}" gives "Bearer x".
                m = Regex.Match(lines[i], @"[{,]\s*Authorization\s*:\s*([^,}]+?)\s*[,}]");
                if (m.Success) return m.Groups[1].Value;
            }
            return null;
        }

        // The same entry when the member has re-signed it: their Authorization value is put
        // into the new entry's Authorization header.
        static Row Carry(Row theirs, Row mine, KeyRow key, List<string> notes)
        {
            Row With(List<string> s) { return new Row { Key = theirs.Key, Lines = s }; }
            // Three places in the new row's key.Under scope are tried in order. The first is an
            // existing block-style Authorization line, rewritten at its own indentation, its
            // continuation lines dropped. The second is a "headers:" line: a bare one gets
            // Authorization inserted directly under it two spaces deeper, a flow-style one
            // ({…}) gets it first inside the braces, in place of any there. The third is the
            // key.After field, with a new headers block inserted after its deeper-indented lines.
            // If the member's row has no value, the new row is returned unchanged.
            var authorization = Authorization(mine.Lines, key.Under);
            if (authorization == null) return theirs;
            // Works on a copy, so the new row is left untouched when no place is found.
            var lines = new List<string>(theirs.Lines);
            var (from, to) = Scope(lines, key.Under);
            for (var i = from; i < to; i++)
            {
                var m = Regex.Match(lines[i], @"^(\s+)Authorization\s*:");
                if (m.Success)
                {
                    lines[i] = m.Groups[1].Value + "Authorization: " + authorization;
                    while (i + 1 < to && IsContent(lines[i + 1]) && Indent(lines[i + 1]) > m.Groups[1].Value.Length) { lines.RemoveAt(i + 1); to--; }
                    return With(lines);
                }
            }
            for (var i = from; i < to; i++)
            {
                var m = Regex.Match(lines[i], @"^(\s+)headers\s*:\s*$");
                if (m.Success)
                {
                    lines.Insert(i + 1, m.Groups[1].Value + "  Authorization: " + authorization);
                    return With(lines);
                }
                m = Regex.Match(lines[i], @"^(\s+headers\s*:\s*\{)(.*)$");
                if (m.Success)
                {
                    var rest = Regex.Replace(m.Groups[2].Value, @"^\s*Authorization\s*:[^,}]*,?\s*|,\s*Authorization\s*:[^,}]*", "").TrimStart();
                    lines[i] = m.Groups[1].Value + "Authorization: " + authorization + (rest.StartsWith("}") ? "" : ", ") + rest;
                    return With(lines);
                }
            }
            for (var i = from; i < to; i++)
            {
                var m = Regex.Match(lines[i], @"^(\s+)" + Regex.Escape(key.After) + @"\s*:");
                if (m.Success)
                {
                    var field = m.Groups[1].Value;
                    var end = i + 1;
                    while (end < to && IsContent(lines[end]) && Indent(lines[end]) > field.Length) end++;
                    lines.Insert(end, field + "headers:");
                    lines.Insert(end + 1, field + "  Authorization: " + authorization);
                    return With(lines);
                }
            }
            notes.Add(theirs.Key + ": nowhere to put the sign-in key (no " + key.After + "): the member has to sign in again");
            return theirs;
        }

        // All rows of the new block, the ones the file already had in its place and the ones
        // it had of its own; the known rows are decided by their own line, never by the block.
        public static string MergeYaml(string existing, string theirsBlock, string baseBlock,
            string version, IList<KeyRow> keyRows, List<string> notes)
        {
            // existing is the whole file, theirsBlock the rows the update brings, and baseBlock
            // the rows written last time, or null.
            var theirs = Rows(Lines(theirsBlock));
            IEnumerable<string> Wrap(IEnumerable<Row> rows)
            {
                return new[] { YamlBeginLine(version) }.Concat(rows.SelectMany(r => r.Lines))
                    .Concat(theirs.Free).Append(YamlEndLine);
            }
            // Checked first, so even a first write with no file throws when a new row has a "raw:"
            // key.
            if (theirs.Rows.Any(r => r.Key.StartsWith("raw:")))
                throw new InvalidDataException("the layer's patch has a top-level line that is not an entry");
            if (existing == null) return Join(Wrap(theirs.Rows));
            var located = Find(Lines(existing), YamlBegin, YamlEnd);
            if (!located.Found)
            {
                var before = located.Before;
                // A lone "[]" is the empty list: kept above the block, it would stand in front
                // of the list the block begins.
                var content = before.Where(IsContent).ToList();
                if (content.Count == 1 && content[0].Trim() == "[]")
                {
                    before = before.Where(l => l.Trim() != "[]").ToList();
                }
                else if (content.Any(l => l.StartsWith("[") || l.StartsWith("{")))
                {
                    // A flow-style list ([...] or {...}): there is no way to tell its rows
                    // apart.
                    throw new InvalidDataException("the file is a flow-style YAML list ([...]); the Octopus layer needs one entry per line: rewrite the file, or move it away");
                }
                // Blank lines at the end do not end up above the block.
                while (before.Count > 0 && before[before.Count - 1].Trim().Length == 0) before.RemoveAt(before.Count - 1);
                // One blank line separates the file's own lines from the appended block.
                if (before.Count > 0) before.Add("");
                return Join(before.Concat(Wrap(theirs.Rows)));
            }
            // Keys are unique after Rows, so ToDictionary cannot throw on repeated ids.
            var mine = Rows(located.Block).Rows;
            var mineByKey = mine.ToDictionary(r => r.Key);
            var baseByKey = baseBlock == null ? null : Rows(Lines(baseBlock)).Rows.ToDictionary(r => r.Key);
            var merged = new List<Row>();
            foreach (var entry in theirs.Rows)
            {
                mineByKey.TryGetValue(entry.Key, out var fromFile);
                Row fromBase = null;
                baseByKey?.TryGetValue(entry.Key, out fromBase);
                // For each new row, in order: if the file lacks it, the new row goes in; if the
                // update left it as in the base, the file's row stays; if the file left it as in
                // the base, or equals the new row, the new row goes in. With base T0, file T0 and
                // update T1 the result is T1; with file T2 and update T0 it is T2. Without a base,
                // only an equal row avoids the both-changed case.
                if (fromFile == null) { merged.Add(entry); continue; }
                if (fromBase != null && entry.Text == fromBase.Text) { merged.Add(fromFile); continue; }
                if ((fromBase != null && fromFile.Text == fromBase.Text) || fromFile.Text == entry.Text)
                {
                    merged.Add(entry);
                    continue;
                }
                // Both sides changed it: the Authorization value of a key row is carried into
                // the version the layer brings; everything else the member had is replaced.
                var key = keyRows.FirstOrDefault(k => "id:" + k.Id == entry.Key);
                merged.Add(key == null ? entry : Carry(entry, fromFile, key, notes));
                if (key == null) notes.Add(entry.Key + ": changed in the file and by the update; the update's version replaces it");
            }
            var theirKeys = new HashSet<string>(theirs.Rows.Select(r => r.Key));
            var kept = new List<Row>();
            // Without a base, every file row the update does not bring is kept below the block.
            foreach (var entry in mine.Where(r => !theirKeys.Contains(r.Key)))
            {
                if (baseByKey != null && baseByKey.TryGetValue(entry.Key, out var baseRow))
                {
                    // It was in the last-written block, and the update has called it off.
                    if (baseRow.Text != entry.Text) notes.Add(entry.Key + ": the update drops this row, with the changes made to it");
                    continue;
                }
                notes.Add(entry.Key + ": not written by Octopus; it moves below the Octopus block");
                kept.Add(entry);
            }
            // Kept rows come straight after the end line, ahead of whatever followed the old
            // block.
            return Join(located.Before.Concat(Wrap(merged))
                .Concat(kept.SelectMany(r => r.Lines))
                .Concat(located.After));
        }

        // The ids the layer brings that the file already has outside the block.
        public static List<string> Collisions(string existing, string theirsBlock)
        {
            if (existing == null) return new List<string>();
            // Only "id:" keys are compared, including the "#n" suffix Rows gives repeats. Before
            // and After are keyed separately, each counting its own repeats; with no block, the
            // whole file is Before.
            var ids = new HashSet<string>(Rows(Lines(theirsBlock)).Rows.Select(r => r.Key)
                .Where(k => k.StartsWith("id:")));
            var located = Find(Lines(existing), YamlBegin, YamlEnd);
            return Rows(located.Before).Rows.Concat(Rows(located.After).Rows)
                .Select(r => r.Key).Where(ids.Contains).ToList();
        }

        // The file without the given rows outside the block; the block itself stays as it is.
        public static string WithoutRows(string existing, ICollection<string> keys)
        {
            var located = Find(Lines(existing), YamlBegin, YamlEnd);
            List<string> Kept(List<string> part)
            {
                var (rows, free) = Rows(part);
                // A part with no rows comes back line for line. Otherwise the kept rows' lines
                // come first and the trailing free lines follow; keys are compared in the form
                // Rows gives, as Collisions returns them.
                return rows.Count == 0 ? part
                    : rows.Where(r => !keys.Contains(r.Key)).SelectMany(r => r.Lines).Concat(free).ToList();
            }
            if (!located.Found) return Join(Kept(located.Before));
            return Join(Kept(located.Before)
                .Concat(new[] { located.Begin }.Concat(located.Block)
                    .Concat(located.End == null ? new string[0] : new[] { located.End }))
                .Concat(Kept(located.After)));
        }

        public static string RemoveYaml(string existing)
        {
            if (existing == null) return null;
            var located = Find(Lines(existing), YamlBegin, YamlEnd);
            // With no block, the same string is returned without passing through Join.
            if (!located.Found) return existing;
            var remaining = located.Before.Concat(located.After).ToList();
            // A file left with no entries gets the empty list back.
            if (!remaining.Any(IsContent)) remaining.Add("[]");
            return Join(remaining);
        }

        public static bool HasYamlBlock(string existing)
        {
            // True for an unclosed block too, since Found needs only a begin line.
            return existing != null && Find(Lines(existing), YamlBegin, YamlEnd).Found;
        }

        // --- Markdown is appended to, as one more part of the layer -----------------------

        public static string MergeMarkdown(string existing, string theirs, string version)
        {
            var block = new List<string> { MarkdownBeginLine(version) };
            // Nothing from the old block is kept; the new text goes in whole between the markers.
            block.AddRange(Lines(theirs));
            block.Add(MarkdownEndLine);
            if (existing == null) return Join(block);
            var located = Find(Lines(existing), MarkdownBegin, MarkdownEnd);
            // A block found is replaced in place; an unclosed one is replaced down to the end of
            // the file, since After is empty. Otherwise the block is appended after one blank
            // line, as MergeYaml does.
            if (located.Found) return Join(located.Before.Concat(block).Concat(located.After));
            var before = located.Before.ToList();
            while (before.Count > 0 && before[before.Count - 1].Trim().Length == 0) before.RemoveAt(before.Count - 1);
            if (before.Count > 0) before.Add("");
            return Join(before.Concat(block));
        }

        public static string RemoveMarkdown(string existing)
        {
            if (existing == null) return null;
            var located = Find(Lines(existing), MarkdownBegin, MarkdownEnd);
            if (!located.Found) return existing;
            // Unlike RemoveYaml, nothing is added back to a file left empty.
            var remaining = located.Before.Concat(located.After).ToList();
            if (!remaining.Any(l => l.Trim().Length > 0)) return null; // it was only the layer
            return Join(remaining);
        }

        public static bool HasMarkdownBlock(string existing)
        {
            return existing != null && Find(Lines(existing), MarkdownBegin, MarkdownEnd).Found;
        }
    }
}
