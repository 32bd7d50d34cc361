/*
 * Stand-in for Updateing.exe, which Platform starts with -k -m "from|to" -v -e -p -i when files
 * could not be replaced in place: it ends the process that started it (by its id, read from
 * /proc on Linux), moves the files, records the version in the ini and restarts the program named
 * by -e. -k and -p are accepted but not used; -p is not decoded or checked.
 */
using Platform;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Updateing
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];

            var parent = parentProcess();
            if (parent != null)
            {
                parent.Kill();
                parent.WaitForExit();
            }
            var fromTo = options["-m"].Split('|');
            var to = fromTo[1].Trim();
            move(fromTo[0].Trim(), to);
            if (options.TryGetValue("-v", out var version) && options.TryGetValue("-i", out var ini))
                new IniClass(ini).IniWriteValue("update", "version", version);
            if (options.TryGetValue("-e", out var exe))
            {
                var space = exe.IndexOf(' ');
                Process.Start(new ProcessStartInfo(Path.Combine(to, space < 0 ? exe : exe.Substring(0, space)), space < 0 ? "" : exe.Substring(space + 1))
                {
                    WorkingDirectory = to,
                    UseShellExecute = false
                });
            }
        }

        private static Process parentProcess()
        {
            const string stat = "/proc/self/stat";
            if (!File.Exists(stat)) return null;
            var text = File.ReadAllText(stat);
            var ppid = int.Parse(text.Substring(text.LastIndexOf(')') + 2).Split(' ')[1]);
            try { return Process.GetProcessById(ppid); } catch (ArgumentException) { return null; }
        }

        private static void move(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var dir in Directory.GetDirectories(from)) move(dir, Path.Combine(to, Path.GetFileName(dir)));
            foreach (var file in Directory.GetFiles(from))
            {
                var target = Path.Combine(to, Path.GetFileName(file));
                if (File.Exists(target)) File.Delete(target);
                File.Move(file, target);
            }
            Directory.Delete(from);
        }
    }
}
