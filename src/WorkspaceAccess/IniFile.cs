/*
 * Reads and rewrites an ini file one line at a time. Each public call loads the whole file through
 * ReadLines. It then finds the section's line range with FindSection and the key inside that range
 * with FindKey, and writes the full list back whenever it changes something. Only the path is kept
 * between calls, so every call sees the file as it is on disk at that moment. A missing file reads
 * as empty: Read gives "" and Write creates the file with just the new section and key.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DataFlex
{
    /// <summary>
    /// Windows ini file (.sws, Config.ws) read and written in managed code,
    /// with the rules of the Windows profile API: section and key names
    /// compare without case, values are trimmed, other lines are kept as they are.
    /// </summary>
    public class IniFile
    {
        private string filePath;

        public IniFile(string iniPath)
        {
            // The path is resolved against the current directory once, here, so a later change of
            // working directory (the tests make one) does not change which file is used.
            filePath = new Uri(Path.GetFullPath(iniPath)).LocalPath;
        } // constructor

        private List<string> ReadLines()
        {
            if (!File.Exists(filePath))
            {
                return new List<string>();
            }
            return new List<string>(File.ReadAllLines(filePath));
        } // ReadLines

        private static string SectionName(string line)
        {
            string trimmed = line.Trim();
            // A line counts as a header only if, once trimmed, it both starts with "[" and ends
            // with "]". "[ Libraries ]" gives "Libraries", while "[Libraries] ; note" is not a
            // header.
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                return trimmed.Substring(1, trimmed.Length - 2).Trim();
            }
            return null;
        } // SectionName

        private static string KeyName(string line)
        {
            int pos = line.IndexOf('=');
            // Lines without "=" and lines starting with ";" have no key. The name is the text
            // before the first "=", trimmed, so " Lib1 = x" gives "Lib1", and "=x" gives an empty
            // name.
            if (pos < 0 || line.TrimStart().StartsWith(";"))
            {
                return null;
            }
            return line.Substring(0, pos).Trim();
        } // KeyName

        // lines of the section: from the line after its header to the next header
        private static bool FindSection(List<string> lines, string section, out int start, out int end)
        {
            start = -1;
            end = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string name = SectionName(lines[i]);
                if (name == null)
                {
                    continue;
                }
                // Once the wanted section has been found, the next header of any name ends it, so
                // only the first of two same-named sections is ever used. If no header follows,
                // end stays at lines.Count.
                if (start >= 0)
                {
                    end = i;
                    break;
                }
                if (string.Equals(name, section, StringComparison.OrdinalIgnoreCase))
                {
                    start = i + 1;
                }
            }
            return start >= 0;
        } // FindSection

        private static int FindKey(List<string> lines, string key, int start, int end)
        {
            for (int i = start; i < end; i++)
            {
                // The first matching line in the range wins. A line without a key gives null,
                // which never equals a non-null key.
                if (string.Equals(KeyName(lines[i]), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        } // FindKey

        public string Read(string key, string section)
        {
            List<string> lines = ReadLines();
            int start, end;
            if (!FindSection(lines, section, out start, out end))
            {
                return "";
            }
            int line = FindKey(lines, key, start, end);
            if (line < 0)
            {
                return "";
            }
            // The value is everything after the first "=", trimmed, so "Version = 19.1 " gives
            // "19.1". A missing section or key gives "", never null.
            return lines[line].Substring(lines[line].IndexOf('=') + 1).Trim();
        } // Read

        public void Write(string key, string value, string section)
        {
            List<string> lines = ReadLines();
            int start, end;
            if (!FindSection(lines, section, out start, out end))
            {
                // A missing section is appended at the end of the file. Setting start and end to
                // the count makes an empty range, so the key lands right after the new header.
                lines.Add("[" + section + "]");
                start = end = lines.Count;
            }
            int line = FindKey(lines, key, start, end);
            if (line >= 0)
            {
                // The whole line is replaced using the caller's spelling of the key, so the old
                // key's case and spacing are lost.
                lines[line] = key + "=" + value;
            }
            else
            {
                // new key after the last non-blank line of the section
                int pos = end;
                // Blank lines at the end of the section stay after the new key. For
                // "[Libraries](6), blank(7), [Projects](8)", the range is 7..8, pos steps back to
                // 7, and Lib1 is inserted at 7, leaving the blank line before [Projects].
                while (pos > start && string.IsNullOrWhiteSpace(lines[pos - 1]))
                {
                    pos--;
                }
                lines.Insert(pos, key + "=" + value);
            }
            // WriteAllLines ends every line with Environment.NewLine, so the file's original line
            // endings are not kept.
            File.WriteAllLines(filePath, lines);
        } // Write

        public string[] GetKeys(string section)
        {
            List<string> keys = new List<string>();
            List<string> lines = ReadLines();
            int start, end;
            if (FindSection(lines, section, out start, out end))
            {
                for (int i = start; i < end; i++)
                {
                    string name = KeyName(lines[i]);
                    // Keys come back in file order, duplicates included, and empty names are
                    // skipped.
                    if (!string.IsNullOrEmpty(name))
                    {
                        keys.Add(name);
                    }
                }
            }
            return keys.ToArray();
        } // GetKeys

        public void DeleteKey(string key, string section)
        {
            List<string> lines = ReadLines();
            int start, end;
            if (!FindSection(lines, section, out start, out end))
            {
                return;
            }
            int line = FindKey(lines, key, start, end);
            if (line >= 0)
            {
                // Only the first matching line is removed, and the file is written only when
                // something was removed.
                lines.RemoveAt(line);
                File.WriteAllLines(filePath, lines);
            }
        } // DeleteKey

    } // Class IniFile

}
