/*
 * Runs the update flow without a network. The stub UpdateService lists the hashes of a temporary
 * release folder and zips the files asked for, UpdateEx.GetUpdateFile decides from those hashes
 * what the test's base directory needs, and ZipClass.UnZip7 unpacks the package. The file also
 * checks that the progress bar keeps its value when only its message changes, and that IniClass
 * keeps equal keys apart by section.
 */
using IUpdate;
using Platform;
using Platform.Notify;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    [Collection("Forms")]
    public class UpdateTests
    {
        [Fact]
        public void ServerPackageOfChangedFilesUnzipsIntoPlace()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var release = Path.Combine(Path.GetTempPath(), "release-" + Guid.NewGuid());
            Directory.CreateDirectory(release);
            // This copy of the installed Tests.dll has the same hash as the one in the base
            // directory, so it is not expected among the needed files, while added.txt exists only
            // in the release.
            File.Copy(Path.Combine(baseDir, "Tests.dll"), Path.Combine(release, "Tests.dll"));
            File.WriteAllText(Path.Combine(release, "added.txt"), "new");
            File.WriteAllText(Path.Combine(baseDir, "stale.txt"), "old");
            var packages = release + "-packages";
            var server = new UpdateServer.UpdateService(release, packages);

            var hashes = server.GetFilesHash();
            // Marking stale.txt as DELETED makes GetUpdateFile remove it from the base directory
            // instead of listing it as needed.
            hashes["stale.txt"] = ComData.DELETED;
            var need = UpdateEx.GetUpdateFile(hashes);
            Assert.Equal(new[] { "added.txt" }, need.Keys.ToArray());
            Assert.False(File.Exists(Path.Combine(baseDir, "stale.txt")));

            var package = server.GetPackage(need.Keys.ToArray());
            var zip = Path.Combine(packages, Path.GetFileName(package.Key));
            // The hash returned with the package must match the zip as written, which is found in
            // the package folder by the file name in the returned packages/ path.
            Assert.Equal(package.Value, UpdateEx.GetHashBase64String(new FileInfo(zip)));
            var unpacked = Path.Combine(release, "unpacked");
            var reported = new List<string>();
            ZipClass.UnZip7(zip, unpacked, (name, count, size, total) => reported.Add(name + count + size + total));
            // The single entry holds the three bytes of "new", and the callback's three numbers,
            // joined after the name, must read 133.
            Assert.Equal(new[] { "added.txt133" }, reported);
            Assert.Equal("new", File.ReadAllText(Path.Combine(unpacked, "added.txt")));
        }

        [Fact]
        public void ProgressBarKeepsProgressWhenOnlyTheMessageChanges()
        {
            // The bar is shown on its own thread at 40 of 100, and the loop waits up to 100 × 100
            // ms = 10 seconds for its handle to exist.
            new Thread(() => FrmBarMessage.ShowProcessBar("download", 40, 100)).Start();
            ProgressBar bar = null;
            for (int i = 0; i < 100 && !(bar?.IsHandleCreated ?? false); i++, Thread.Sleep(100))
                bar = Application.OpenForms.OfType<FrmBarMessage>().FirstOrDefault()?.Controls.OfType<ProgressBar>().Single();
            // When called with only a message, the bar that is already shown must keep its value
            // of 40.
            FrmBarMessage.ShowProcessBar("unzip");
            Assert.Equal(40, bar.Value);
            FrmBarMessage.CloseProcessBar();
        }

        [Fact]
        public void IniKeepsSectionsApart()
        {
            var ini = new IniClass(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini"));
            // A key that was never written reads as an empty string, and writing it again in the
            // same section replaces its value while the other section's value stays.
            Assert.Equal("", ini.IniReadValue("update", "version"));
            ini.IniWriteValue("update", "version", "1");
            ini.IniWriteValue("updating", "version", "2");
            ini.IniWriteValue("update", "version", "3");
            Assert.Equal("3", ini.IniReadValue("update", "version"));
            Assert.Equal("2", ini.IniReadValue("updating", "version"));
        }
    }
}
