/*
 * Shows one borderless, topmost progress window with a label over a progress bar, shared by the
 * whole process through the static openBar field and guarded by openBarLock. ShowProcessBar
 * creates that window when none is open; otherwise it passes the new text and numbers to the open
 * one through the instance Show, which moves the work onto the window's thread. CloseProcessBar
 * closes and clears the window only when the caller's closeId equals the one it was opened with.
 * Show keeps Value within Maximum on every update, so callers may grow or shrink either number
 * freely.
 */
namespace Platform.Notify
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    using Selnevio.Common.Resources;
    using Selnevio.Controls.Ex;

    using Platform.Properties;

    /// <summary>
    /// A borderless progress window whose single shared instance is created, updated and closed
    /// through the static ShowProcessBar and CloseProcessBar.
    /// </summary>
    public class FrmBarMessage : Form
    {
        public delegate void CloseProgressDelegate();
        private string url;
        private string SVersionTime { get; set; }

        public event CloseProgressDelegate CloseProgress;

        /// <summary>
        /// Ini工具
        /// </summary>
        private IniClass iniHelp { get; set; }

        private string PackageName = string.Empty;
        private long preBytes = 0L, currBytes = 0L;

        public string CloseId { get; private set; }
        
        public FrmBarMessage()
        {
            this.InitializeComponent();
            // Clears the placeholder text that InitializeComponent puts in label1.
            this.label1.Text = "";
            NoBorderFormEx.RegistNoBorderMoving(this);
        }

        /// <summary>
        /// A value or maximum of -1 leaves that setting as it is. Maximum is applied first, and
        /// each step moves the other bound out of the way because ProgressBar.Value throws when set
        /// outside its range. For example, with Value 80 and maximum 50, Value drops to 50 before
        /// Maximum is set; with Maximum 100 and value 120, Maximum rises to 120 before Value is
        /// set.
        /// </summary>
        public void Show(string msg, int value = -1, int maximum = -1)
        {
            Action act =
                () =>
                {
                    label1.Text = msg;
                    if (maximum > -1)
                    {
                        if (progressBar1.Value > maximum) progressBar1.Value = maximum;
                        progressBar1.Maximum = maximum;
                    }
                    if (value > -1)
                    {
                        if (progressBar1.Maximum < value) progressBar1.Maximum = value;
                        progressBar1.Value = value;
                    }
                    // The window is shown only on its first call, owned by Owner. TopMost and
                    // Focus are reapplied on every call to keep it in front.
                    if (!Visible) 
                    {
                        base.Show(Owner);
                    }
                    TopMost = true;
                    Focus();
                };
            // Controls may only be touched on the thread that created them, so the work is run
            // synchronously with Invoke when called from any other thread.
            if (InvokeRequired)
            {
                Invoke(act);
            }
            else
            {
                act();
            }
        }

        /// <summary>
        /// 打开更新窗口
        /// </summary>
        public static void ShowProcessBar(string msg, int value = -1, int maximum = -1, string closeId = null)
        {
            // A quick read without the lock; iniFrmFunc checks openBar again under the lock before
            // creating anything.
            var bar = openBar;
            if (bar == null)
            {
                // A new bar needs real numbers; an open one keeps whichever of them are left at -1.
                if (value < 0) value = 0;
                if (value > maximum) maximum = value;
                Form parentForm = null;
                // Returns true only to the one caller that actually created the window, so
                // showFrmAction runs once even when two threads get here together.
                Func<bool> iniFrmFunc = () =>
                                        {
                                            lock (openBarLock)
                                            {
                                                if (openBar == null)
                                                {
                                                    openBar = new FrmBarMessage
                                                          {
                                                              CloseId = closeId,
                                                              label1 = { Text = msg },
                                                              progressBar1 =
                                                              {
                                                                  Value = value,
                                                                  Maximum = maximum
                                                              }
                                                          };
                                                    return true;
                                                }
                                                return false;
                                            }
                                        };
                // ShowDialog blocks until the window is closed, and the using block then disposes
                // it. parentForm is captured here but is assigned below before this action runs.
                Action showFrmAction = () =>
                                       {
                                           try
                                           {
                                               using (var frm = openBar) frm.ShowDialog(parentForm);
                                           }
                                           catch{}
                                       };
                // With a form open, the window is created synchronously on that form's UI thread
                // and showing is queued with BeginInvoke, so this call returns without waiting on
                // the modal loop. With no form open, the window is created and shown on the
                // calling thread, which blocks until it closes.
                if (Application.OpenForms?.Count > 0)
                {
                    parentForm = Application.OpenForms[0];
                    if ((bool)parentForm.Invoke(iniFrmFunc)) parentForm.BeginInvoke(showFrmAction);
                }
                else
                {
                    if (iniFrmFunc()) showFrmAction();
                }
            }
            else
            {
                // From a foreign thread, Show marshals itself with Invoke. On the window's own
                // thread, the update is queued with BeginInvoke instead of being run inline.
                if (bar.InvokeRequired)
                {
                    bar.Show(msg, value, maximum);
                }
                else
                {
                    Action<string, int, int> act = bar.Show;
                    bar.BeginInvoke(act, msg, value, maximum);
                }
            }
        }

        private static readonly object openBarLock = new object();

        /// <summary>
        /// 关闭更新窗口
        /// </summary>
        public static void CloseProcessBar(string closeId = null)
        {
            lock (openBarLock)
            {
                // The default null id matches a window that was opened without an id, so id-less
                // callers close each other's bars but not one opened with an id.
                if (openBar != null && openBar.CloseId == closeId)
                {
                    try
                    {
                        // Close is marshaled to the window's thread. That ends the ShowDialog in
                        // showFrmAction, which then disposes the form.
                        if (openBar.InvokeRequired) openBar.Invoke(new Action(openBar.Close));
                        else openBar.Close();
                    }
                    catch { }
                    // Cleared even when Close threw, so the next ShowProcessBar builds a fresh
                    // window.
                    openBar = null;
                }
            }
        }

        /// <summary>
        /// The one window currently open; null means none is open. It is written only under
        /// openBarLock.
        /// </summary>
        static FrmBarMessage openBar;

        private IContainer components = null;
        private ProgressBar progressBar1;
        private Label label1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places the label above a 441-pixel-wide bar in a 447x72 client area. The form has no
        /// border and no taskbar entry, is centred on screen and stays on top.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FrmBarMessage));
            this.progressBar1 = new ProgressBar();
            this.label1 = new Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(3, 36);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(441, 33);
            this.progressBar1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(3, 16);
            this.label1.Name = "label1";
            this.label1.Size = new Size(35, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = " tips";
            // 
            // FrmUpdate
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(447, 72);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = Pictures.Icon;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmUpdate";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "系统升级请稍候.....";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
