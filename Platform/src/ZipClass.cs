namespace Platform
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    public static class ZipClass
    {
        /// <summary>
        /// Unpacks every entry of the zip into dir, replacing files, and reports each entry's name,
        /// its number, its size and the size of all entries.
        /// </summary>
        public static void UnZip7(string zipFile, string dir, Action<string, int, long, long> progress)
        {
            using (var zip = ZipFile.OpenRead(zipFile))
            {
                var total = zip.Entries.Sum(o => o.Length);
                var count = 0;
                foreach (var entry in zip.Entries)
                {
                    count++;
                    var target = Path.Combine(dir, entry.FullName);
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(target);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                    progress?.Invoke(entry.FullName, count, entry.Length, total);
                }
            }
        }
    }
}
