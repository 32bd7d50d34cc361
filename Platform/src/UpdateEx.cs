namespace Platform
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;

    using IUpdate;

    public static class UpdateEx
    {
        /// <summary>
        /// MD5 of the file's bytes in Base64; the update server hashes its files the same way.
        /// </summary>
        public static string GetHashBase64String(FileInfo file)
        {
            using (var md5 = MD5.Create())
            using (var stream = file.OpenRead())
                return Convert.ToBase64String(md5.ComputeHash(stream));
        }

        /// <summary>
        /// Compares the server's hashes (relative path to hash) with the files beside the program.
        /// Files missing or different map to null; a hash of ComData.DELETED removes the local file,
        /// and a file that cannot be removed maps to a warning. Null when nothing differs.
        /// </summary>
        public static Dictionary<string, string> GetUpdateFile(Dictionary<string, string> fileHashes)
        {
            var need = new Dictionary<string, string>();
            foreach (var kv in fileHashes)
            {
                var local = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, kv.Key));
                if (kv.Value == ComData.DELETED)
                {
                    if (!local.Exists) continue;
                    try
                    {
                        local.Delete();
                    }
                    catch (Exception e)
                    {
                        need[kv.Key] = "无法删除文件 " + kv.Key + ": " + e.Message;
                    }
                }
                else if (!local.Exists || GetHashBase64String(local) != kv.Value)
                {
                    need[kv.Key] = null;
                }
            }
            return need.Count == 0 ? null : need;
        }

        /// <summary>
        /// Downloads url into file, reporting bytes received, total and percent; true when all
        /// announced bytes arrived.
        /// </summary>
        public static bool DownloadFile(string url, string file, Action<long, long, int> progress)
        {
            var request = WebRequest.Create(url);
            using (var response = request.GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = File.Create(file))
            {
                var total = response.ContentLength;
                long received = 0;
                var buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    received += read;
                    progress?.Invoke(received, total, total > 0 ? (int)(received * 100 / total) : 0);
                }
                return total < 0 || received == total;
            }
        }
    }
}
