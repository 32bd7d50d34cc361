namespace Platform
{
    using System;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    using Selnevio.Common.Resources;

    internal static class Program
    {
        /// <summary>
        /// Opens the main window; once it is shown, the start check runs on a worker thread, then the
        /// background check. "updatingcount=N" comes from the restart after an update.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Update files, logs and ConstConfig.dll are all found relative to the program.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var updatingCount = 0;
            foreach (var arg in args)
            {
                if (arg.StartsWith("updatingcount=")) int.TryParse(arg.Substring("updatingcount=".Length), out updatingCount);
            }
            Application.EnableVisualStyles();
            var updateHelper = new UpdateHelper();
            var mainForm = new Form { Text = "Platform", Icon = Pictures.Icon };
            mainForm.Shown += (s, e) => Task.Factory.StartNew(() =>
            {
                updateHelper.FistCheck(updatingCount);
                updateHelper.BackGroundCheck();
            });
            Application.Run(mainForm);
        }
    }
}
