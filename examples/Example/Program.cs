/*
 * Shows the library calls against the authorization server stand-in (stubs/AuthorizationServer).
 * Argument: the company code typed into the authorization dialog (default "Test").
 * Then it shows the library calls that no program reaches.
 */
using FreeSql;
using GenerateTool;
using LogEx;
using Selnevio.Controls.Ex;
using Selnevio.SystemAuthorization.Client;
using Selnevio.SystemAuthorization.Entities;
using Selnevio.SystemAuthorization.Entities.Migrate;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Example
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var code = args.FirstOrDefault() ?? "Test";
            Console.WriteLine("InitClient: " + ClientInfoMgr.InitClient() + ", AuthCode " + ClientInfoMgr.AuthCode);
            Console.WriteLine("ChangeAuthToTest: " + ClientInfoMgr.ChangeAuthToTest() + ", AuthCode " + ClientInfoMgr.AuthCode);
            Console.WriteLine("GetRegistUrl: " + ClientInfoMgr.GetRegistUrl());
            ClientInfoMgr.UpLoadUserInfo("demo-user");
            // InitClient is called a second time here so its result after UpLoadUserInfo can be
            // compared with the first call.
            Console.WriteLine("UpLoadUserInfo: done; InitClient now: " + ClientInfoMgr.InitClient() + ", AuthCode " + ClientInfoMgr.AuthCode);

            // Types the code into the dialog and presses its button once the dialog is open.
            var timer = new System.Windows.Forms.Timer { Interval = 500 };
            // This Windows Forms timer raises Tick on this thread only while a message loop is
            // pumping. It is started before ChangeAuthCode, so its ticks can arrive only during
            // that call.
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.OfType<FrmSystemAuthorization>().FirstOrDefault();
                // A tick that comes before the dialog exists just returns, and the timer polls
                // again after 500 ms.
                if (dialog == null) return;
                // Stopping first means a later tick, raised while the click's work pumps messages,
                // cannot type and click a second time.
                timer.Stop();
                // The Controls indexer looks up controls by Name among the dialog's direct
                // children only.
                dialog.Controls["txtCode"].Text = code;
                ((Button)dialog.Controls["btnVerify"]).PerformClick();
            };
            timer.Start();
            Console.WriteLine("ChangeAuthCode(" + code + "): " + ClientInfoMgr.ChangeAuthCode() + ", AuthCode " + ClientInfoMgr.AuthCode);
            // The timer is disposed once ChangeAuthCode has returned, whether or not the dialog
            // ever appeared.
            timer.Dispose();

            // The two paths differ only in letter case and a trailing slash.
            Console.WriteLine("PathEx.EqualPath(\"/tmp/a/\", \"/TMP/A\"): " + PathEx.EqualPath("/tmp/a/", "/TMP/A"));
            Console.WriteLine("ConstConfigMgr.GetNames(true): " + string.Join(", ", ConstConfigMgr.GetNames(true)));
            Console.WriteLine("ConstConfigMgr.GetKeyValues(): " + string.Join(", ", ConstConfigMgr.GetKeyValues().Select(o => o.Key + "=" + o.Value)));
            ConstConfigMgr.ClearCache();
            Console.WriteLine("UriBaseMgr.BaseUri: " + UriBaseMgr.BaseUri);

            LogMgr.AddEventProperty("User", "demo-user");
            var merge = new MergeLogger(1);
            for (int i = 0; i < 3; i++) merge.Log(LogMgr.Get("Example"), LogEx.LogLevel.Info, null, "repeated message");
            // The log file is read only after a 2.5 s wait, so anything the logger writes after
            // the calls return has time to reach it.
            Thread.Sleep(2500);
            Console.WriteLine("logs/example.log: " + string.Join(" / ", File.ReadAllLines("logs/example.log").Where(o => o.Contains("repeated message"))));

            // When no window is found, ?. and ?? print the word "null" instead of throwing.
            Console.WriteLine("Win32Window.TryGetOneWindow() with no form open: " + (Win32Window.TryGetOneWindow()?.ToString() ?? "null"));
            // The using block disposes the form, which closes it after the second lookup.
            using (var form = new Form { Text = "example window" })
            {
                form.Show();
                Console.WriteLine("Win32Window.TryGetOneWindow() with one form: " + ((Form)Win32Window.TryGetOneWindow()).Text);
            }

            // A fresh in-memory store on every run, so Migrate seeds it from empty and the three
            // GetAll lines show only that seed.
            IFreeSql db = new InMemoryFreeSql();
            MigrateSystemAuthorization.Migrate(db);
            Console.WriteLine("AppClient.GetAll: " + string.Join(", ", AppClient.GetAll(db).Select(o => o.Name)));
            Console.WriteLine("AppService.GetAll: " + string.Join(", ", AppService.GetAll(db).Select(o => o.Name)));
            Console.WriteLine("ClientType.App.GetAllServiceTypes: " + string.Join(", ", ClientType.App.GetAllServiceTypes(db)));
        }
    }
}
