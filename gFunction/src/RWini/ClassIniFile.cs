/*
 * Reads and writes single values in an INI file, loading the whole file as a list of lines on
 * every call. GetString and WriteString share FindKey, which finds the first header matching the
 * section, then the first key=value line before the next header, and reports where that section's
 * entries end. GetString falls back to its default when the file, section or key is missing.
 * WriteString replaces the found line, inserts after the section's last non-blank line, or appends
 * a new section. It then rewrites the whole file with Encoding.Default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RWini
{
    /// <summary>
    /// 读写INI文件：Windows-style [section] / key=value lines, names matched whatever their case.
    /// </summary>
    public class ClassIniFile
    {
        private string m_FileName;

        public ClassIniFile(string xFileName)
        {
            m_FileName = xFileName;
        }

        private List<string> ReadLines()
        {
            if (!File.Exists(m_FileName))
                return new List<string>();
            return new List<string>(File.ReadAllLines(m_FileName, Encoding.Default));
        }

        private static bool IsSection(string xLine, string xSection)
        {
            string t = xLine.Trim();
            // The name is trimmed inside the brackets, so "[ Comm ]" matches section "comm".
            return t.StartsWith("[") && t.EndsWith("]")
                && t.Substring(1, t.Length - 2).Trim().Equals(xSection, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds the line of key in section: its index, or -1 with sectionLine set to the section's
        /// header (-1 when absent) and endLine to the line after its last entry.
        /// </summary>
        private static int FindKey(List<string> lines, string xSection, string xKey, out int sectionLine, out int endLine)
        {
            sectionLine = -1;
            endLine = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (sectionLine < 0)
                {
                    if (IsSection(t, xSection)) { sectionLine = i; endLine = i + 1; }
                    continue;
                }
                // Any line starting with [ ends the section, even one that is not a well-formed
                // header.
                if (t.StartsWith("[")) break;
                // Blank lines don't move endLine, but comment lines do. Example: header at 3,
                // entries at 4 and 5, blank at 6, next header at 7 gives endLine 6, so a new key
                // is inserted at 6, before the blank line.
                if (t.Length > 0) endLine = i + 1;
                int eq = t.IndexOf('=');
                // The test eq > 0 rejects lines that begin with =, and lines starting with ; are
                // comments that never match.
                if (eq > 0 && !t.StartsWith(";") && t.Substring(0, eq).Trim().Equals(xKey, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public string GetString(string xSection, string xKey, string xDefault)
        {
            List<string> lines = ReadLines();
            int sectionLine, endLine;
            int i = FindKey(lines, xSection, xKey, out sectionLine, out endLine);
            if (i < 0)
                return xDefault;
            string t = lines[i].Trim();
            // The value is everything after the first =, trimmed, so "Port = 80=1" gives "80=1".
            return t.Substring(t.IndexOf('=') + 1).Trim();
        }

        public void WriteString(string xSection, string xKey, string xValue)
        {
            List<string> lines = ReadLines();
            int sectionLine, endLine;
            int i = FindKey(lines, xSection, xKey, out sectionLine, out endLine);
            // The key is written as passed, so "PORT=1" found by the case-blind match is rewritten
            // as "Port=..." when xKey is "Port".
            string entry = xKey + "=" + xValue;
            if (i >= 0)
                lines[i] = entry;
            else if (sectionLine >= 0)
                lines.Insert(endLine, entry);
            else
            {
                // No header matched, so the section is appended at the end. When the file does not
                // exist, it holds only these two lines.
                lines.Add("[" + xSection + "]");
                lines.Add(entry);
            }
            File.WriteAllLines(m_FileName, lines.ToArray(), Encoding.Default);
        }
    }
}
