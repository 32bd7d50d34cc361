/*
 * Reads and rewrites one ini file on every call and keeps no cache. A read scans every trimmed
 * line and tracks the latest section header. A write loads all lines into a list, edits that list
 * and saves it whole. Section and key names match without regard to case, and both methods rely on
 * isKey to recognise a key's line.
 */
namespace Platform
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Reads and writes "key=value" lines under "[section]" headers of one ini file.
    /// </summary>
    public class IniClass
    {
        private readonly string path;

        public IniClass(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The value, or "" when the file, section or key is missing.
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            // A missing file gives "" instead of throwing, so a caller cannot tell an absent key
            // from one whose value is empty.
            if (!File.Exists(path)) return "";
            string current = null;
            foreach (var line in File.ReadAllLines(path).Select(o => o.Trim()))
            {
                // Every header line resets current, even one that does not match, so later keys
                // are judged against the section they really sit in.
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2).Trim();
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && isKey(line, key))
                    return line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return "";
        }

        private static bool isKey(string line, string key)
        {
            // The key is only the text before the first '=', so "a=b=c" has the key "a" and the
            // value "b=c".
            return line.Contains("=") && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces the key's line, or adds it (and its section) when missing.
        /// </summary>
        public void IniWriteValue(string section, string key, string value)
        {
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int sectionAt = lines.FindIndex(o => string.Equals(o.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (sectionAt < 0)
            {
                lines.Add("[" + section + "]");
                sectionAt = lines.Count - 1;
            }
            // The section body runs up to the next line that starts with "[" after trimming, or to
            // the file's end. For ["[A]","x=1","[B]"], writing A/y gives end 2, and the new line
            // goes before "[B]".
            int end = lines.FindIndex(sectionAt + 1, o => o.Trim().StartsWith("["));
            if (end < 0) end = lines.Count;
            // The count end - sectionAt - 1 keeps the search inside that body, so a same-named key
            // in a later section is not replaced.
            int keyAt = lines.FindIndex(sectionAt + 1, end - sectionAt - 1, o => isKey(o, key));
            if (keyAt >= 0) lines[keyAt] = key + "=" + value;
            else lines.Insert(end, key + "=" + value);
            File.WriteAllLines(path, lines);
        }
    }
}
