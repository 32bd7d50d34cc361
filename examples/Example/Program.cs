/*
 * Shows the library calls against the authorization server stand-in (stubs/AuthorizationServer).
 * Argument: the company code typed into the authorization dialog (default "Test").
 */
using Selnevio.SystemAuthorization.Client;
using System;
using System.Linq;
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
            Console.WriteLine("UpLoadUserInfo: done; InitClient now: " + ClientInfoMgr.InitClient() + ", AuthCode " + ClientInfoMgr.AuthCode);

            // Types the code into the dialog and presses its button once the dialog is open.
            var timer = new Timer { Interval = 500 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.OfType<FrmSystemAuthorization>().FirstOrDefault();
                if (dialog == null) return;
                timer.Stop();
                dialog.Controls["txtCode"].Text = code;
                ((Button)dialog.Controls["btnVerify"]).PerformClick();
            };
            timer.Start();
            Console.WriteLine("ChangeAuthCode(" + code + "): " + ClientInfoMgr.ChangeAuthCode() + ", AuthCode " + ClientInfoMgr.AuthCode);
            timer.Dispose();
        }
    }
}
