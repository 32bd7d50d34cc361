/*
 * A single popup window shared by all Notify instances. The Form getter creates it on its own
 * thread with its own message loop. OnShown hides it right after Application.Run first displays
 * it, unless Show asked for it. Show copies a Notify's title, message and button captions onto the
 * labels and buttons, and remembers that Notify. Each button writes its number into that Notify's
 * DefaultForm and hides the window. Closing is cancelled so the one instance stays alive; AutoHide
 * hides it once the mouse stays far away.
 */
using Selnevio.Controls.Ex;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Selnevio.Controls.PlatformNotify.form
{
    internal partial class FrmNotify : Form
    {
        /// <summary>
        /// True only while Show's action runs. It lets OnShown tell a requested show from the
        /// initial show made by Application.Run.
        /// </summary>
        bool onShow = false;
        static FrmNotify form = default(FrmNotify);
        /// <summary>
        /// Returns false when another Notify used the form last. Otherwise Visible is read on the
        /// form's own thread.
        /// </summary>
        internal bool IsShowing(Notify notify) {
            if (notify != this.notify) return false;
            Func<bool> action = () => {
                return Visible;
            };
            if (InvokeRequired) {
                return (bool)Invoke(action);
            }
            else {
                return Visible;
            }
        }
        FrmNotify()
        {
            InitializeComponent();
            NoBorderFormEx.RegistNoBorderMoving(this);
        }
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            if (!onShow) {
                Hide();
            }
        }
        /// <summary>
        /// A null caption hides the button. For example, a null Button3Text hides button3.
        /// </summary>
        private string Button1Text { get => button1.Text; set { button1.Visible = value != null; button1.Text = value; } }
        private string Button2Text { get => button2.Text; set { button2.Visible = value != null; button2.Text = value; } }
        private string Button3Text { get => button3.Text; set { button3.Visible = value != null; button3.Text = value; } }

        /// <summary>
        /// Blocks the caller in 100 ms polls until the UI thread has built and first shown the form,
        /// so its handle and loop exist. All later UI access must marshal to that thread.
        /// </summary>
        public static FrmNotify Form {
            get {
                // The lock makes concurrent first callers share one creation; the others wait
                // here.
                lock (formLock) {
                    if (form != null) return form; else {
                        Task.Factory.StartNew(() => {
                            var created = new FrmNotify() { Visible = false };
                            created.Icon = DefaultIcon;
                            // The field is set only in Shown, after the handle and message loop
                            // exist. That ends the poll below.
                            created.Shown += (s, e) => form = created;
                            Application.Run(created);
                        });

                        while (form == null) System.Threading.Thread.Sleep(100);

                        return form;
                    }
                }
            }
        }
        static readonly object formLock = new object();

        public static Icon DefaultIcon { get; set; }

        /// <summary>
        /// Hides the form on the seventh check in a row where the mouse is more than 200 px away
        /// horizontally and more than 100 px vertically from its top-left corner. For example,
        /// farCount goes 0 to 5 without hiding, then 6 &gt; 5 hides. Any nearer check resets the
        /// count.
        /// </summary>
        internal static void AutoHide() {
            Action hide = () => {
                if (form.Visible && Math.Abs(Control.MousePosition.X - form.Location.X) > 200 && Math.Abs(Control.MousePosition.Y - form.Location.Y) > 100) {
                    if (farCount++ > 5) {
                        form.Hide();    
                    }
                }
                else {
                    farCount = 0;
                }
            };
            if (form.InvokeRequired) {
                form.BeginInvoke(hide);
            } else {
                hide();
            }
        }
        static int farCount = 0;
        /// <summary>
        /// Drops a nested VisibleChanged raised while handlers run. The flag is cleared in finally.
        /// </summary>
        bool inVisibleChanged = false;
        protected override void OnVisibleChanged(EventArgs e) {
            if (inVisibleChanged) return;
            inVisibleChanged = true;
            try {
                base.OnVisibleChanged(e);
            }
            finally {
                inVisibleChanged = false;
            }
        }
        /// <summary>
        /// Marks ButtonClicked -1 before showing, so a hide without a button press reports -1. The
        /// buttons act on the Notify stored at the end.
        /// </summary>
        public void Show(Point point, Notify notify) {
            notify.DefaultForm.ButtonClicked = -1;
            Action action = () => {
                label1.Text = notify?.Title;
                label2.Text = notify?.Message;
                Button1Text = notify?.DefaultForm?.Button1Text;
                Button2Text = notify?.DefaultForm?.Button2Text;
                Button3Text = notify?.DefaultForm?.Button3Text;
                // Set around Show(Owner) so that OnShown does not hide the form again.
                onShow = true;
                if (!Visible) {
                    Show(Owner);
                }
                TopMost = true;
                Focus();
                onShow = false;
            };
            if (InvokeRequired) {
                BeginInvoke(action);
            }
            else {
                action();
            }
            this.notify = notify;
        }
        Notify notify;
        private void FrmNotify_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancelling keeps the shared instance usable; the form is only ever hidden.
            e.Cancel = true;
        }

        private void Button1_Click(object sender, EventArgs e) {
            // The number is stored before Hide, so Notify's VisibleChanged handler reads it.
            notify.DefaultForm.ButtonClicked = 1;
            Hide();
        }

        private void Button2_Click(object sender, EventArgs e)
        {
            notify.DefaultForm.ButtonClicked = 2;
            Hide();
        }

        private void Button3_Click(object sender, EventArgs e) {
            notify.DefaultForm.ButtonClicked = 3;
            Hide();
        }
    }
}
