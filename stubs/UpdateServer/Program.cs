/*
 * Stand-in for the update server: hosts IUpdateSer over BasicHttpBinding at UpdateService's root
 * (ConstConfig) over the release folder given on the command line, and serves the packages it
 * zips over HTTP under the same root at packages/.
 */
using IUpdate;
using Platform;
using Selnevio.Common.Api.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.ServiceModel;

namespace UpdateServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class UpdateService : IUpdateSer
    {
        private readonly string releaseDir;
        private readonly string packageDir;

        public UpdateService(string releaseDir, string packageDir)
        {
            this.releaseDir = Path.GetFullPath(releaseDir);
            this.packageDir = packageDir;
        }

        private IEnumerable<FileInfo> files => new DirectoryInfo(releaseDir).GetFiles("*", SearchOption.AllDirectories);
        private string relative(FileInfo file) => file.FullName.Substring(releaseDir.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');

        /// <summary>
        /// The release's time: the latest change among its files.
        /// </summary>
        public DateTime GetVersion() => files.Select(o => o.LastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();

        public Dictionary<string, string> GetFilesHash() => files.ToDictionary(relative, UpdateEx.GetHashBase64String);

        /// <summary>
        /// Zips the asked files of the release; returns the zip's path under the root and its hash.
        /// </summary>
        public KeyValuePair<string, string> GetPackage(string[] names)
        {
            Directory.CreateDirectory(packageDir);
            var zipName = "package_" + DateTime.UtcNow.Ticks + ".zip";
            var zipPath = Path.Combine(packageDir, zipName);
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var name in names)
                    zip.CreateEntryFromFile(Path.Combine(releaseDir, name), name);
            }
            return new KeyValuePair<string, string>("packages/" + zipName, UpdateEx.GetHashBase64String(new FileInfo(zipPath)));
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var releaseDir = args[0];
            var rootUri = args.Length > 1 ? args[1] : ConstConfig.ServiceConfig.UpdateService;
            var packageDir = Path.Combine(Path.GetTempPath(), "update-packages");
            using (var host = new ServiceHost(new UpdateService(releaseDir, packageDir)))
            {
                host.AddServiceEndpoint(typeof(IUpdateSer), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, ServiceChannelEx.GetAddress<IUpdateSer>(rootUri));
                host.Open();
                var port = new Uri(rootUri).Port;
                var listener = new HttpListener();
                listener.Prefixes.Add("http://*:" + port + "/packages/");
                listener.Start();
                Console.WriteLine("Update server at " + ServiceChannelEx.GetAddress<IUpdateSer>(rootUri) + " over " + Path.GetFullPath(releaseDir));
                while (true)
                {
                    var context = listener.GetContext();
                    var file = Path.Combine(packageDir, Path.GetFileName(context.Request.Url.AbsolutePath));
                    if (File.Exists(file))
                    {
                        var bytes = File.ReadAllBytes(file);
                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
        }
    }
}
