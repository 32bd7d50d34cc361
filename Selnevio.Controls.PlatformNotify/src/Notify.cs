/*
 * Shows tray balloon notifications, with an optional shared popup window. All instances share one
 * tray icon, a background task that flashes that icon, and a list of live instances held in the
 * nested static class. The most recently shown instance is the current one, and every balloon or
 * icon click is routed to it. UseDefaultForm must be called before Show for a click to open the
 * popup near the mouse. Disposing the last live instance removes the tray icon and waits for the
 * flash task to end.
 */
using Selnevio.Controls.PlatformNotify.form;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Selnevio.Controls.PlatformNotify
{
    /// <summary>
    /// 集成至任务栏的提示
    /// </summary>
    public class Notify : IDisposable {
        /// <summary>
        /// State shared by every Notify instance. CurrentNotify decides whose title, message and
        /// events a click uses.
        /// </summary>
        private static class NotifyInner { 
            private static NotifyIcon notifyIcon;
            public static Notify CurrentNotify { get; private set; }
            private static Task timerTask;
            private static readonly object trayLock = new object();
            /// <summary>
            /// A 3x3 icon used as the "off" frame of the flashing.
            /// </summary>
            private static readonly Icon blankIcon = Icon.FromHandle(new Bitmap(3, 3).GetHicon());

            /// <summary>
            /// Loops until notifyIcon becomes null: a blank 3x3 icon for 300 ms, then the default
            /// icon for 600 ms.
            /// </summary>
            private static void iconFlash() {
                // Assigning the icon before the loop lets Show's wait for a non-null Icon finish.
                lock (trayLock) if (notifyIcon != null) notifyIcon.Icon = FrmNotify.DefaultIcon;
                bool change = true;
                while (notifyIcon != null) {
                    // The null check runs under the same lock that Dispose uses to clear the
                    // field, so a disposed icon is not touched.
                    lock (trayLock) if (notifyIcon?.Visible == true) {
                        if (change == false) {
                            notifyIcon.Icon = FrmNotify.DefaultIcon;
                        } else {
                            notifyIcon.Icon = blankIcon;
                        }
                    }
                    System.Threading.Thread.Sleep(change ? 300 : 600);
                    change = !change;
                }
            }
            /// <summary>
            /// Removes the instance from the list. If another instance was current, nothing else
            /// changes. If this was current, the first remaining instance takes over.
            /// </summary>
            internal static void Dispose(Notify notify) {
                if (allNotifys.Contains(notify)) {
                    allNotifys.Remove(notify);
                }
                if (allNotifys.Count == 0) {
                    lock (trayLock) {
                        // Clearing the field ends the iconFlash loop. The poll below then waits in
                        // 100 ms steps for the task to complete before the task is disposed.
                        notifyIcon?.Dispose();
                        notifyIcon = null;
                    }
                    while (!(timerTask?.IsCompleted ?? true)) System.Threading.Thread.Sleep(100);
                    timerTask?.Dispose();
                    timerTask = null;
                }
                else if (CurrentNotify == notify) {
                    try { CurrentNotify = allNotifys[0]; } catch { }
                }
            }
            private static List<Notify> allNotifys = new List<Notify>();
            /// <summary>
            /// Sets the current instance first, so the balloon text and later clicks use this
            /// instance.
            /// </summary>
            public static void Show(Notify notify) {
                CurrentNotify = notify;
                if (!allNotifys.Contains(notify)) {
                    allNotifys.Add(notify);
                }
                // On first use, creates the icon and routes click, double-click and balloon click
                // to one handler. It then waits at most 5 × 300 ms = 1.5 s for iconFlash to assign
                // an icon.
                if (notifyIcon == null) {
                    notifyIcon = new NotifyIcon();
                    notifyIcon.BalloonTipClicked += NotifyIcon_BalloonTipClicked;
                    notifyIcon.Click += NotifyIcon_BalloonTipClicked;
                    notifyIcon.MouseDoubleClick += NotifyIcon_BalloonTipClicked;
                    timerTask = Task.Factory.StartNew(iconFlash);
                    int count = 0;
                    while (notifyIcon.Icon == null && count++ < 5) System.Threading.Thread.Sleep(300);
                }
                Action action = () => {
                    notifyIcon.Visible = true;
                };
                // Visible is set on the popup form's thread. Reading FrmNotify.Form may block
                // until that thread is running.
                if (FrmNotify.Form.InvokeRequired) {
                    FrmNotify.Form.Invoke(action);
                }
                else {
                    action();
                }
                notifyIcon.ShowBalloonTip(60, CurrentNotify.Title, CurrentNotify.Message, CurrentNotify.ToolTipIcon);
            }

            /// <summary>
            /// Works on CurrentNotify, not on the instance whose balloon was clicked. It does
            /// nothing once that instance is disposing.
            /// </summary>
            private static void NotifyIcon_BalloonTipClicked(object sender, EventArgs e) {
                if (CurrentNotify.disposing) return;
                CurrentNotify.NotifyClicked?.Invoke(CurrentNotify, e);
                // The popup opens only for an instance that called UseDefaultForm.
                if (CurrentNotify.DefaultForm == null || CurrentNotify.form == null) return;
                var form = CurrentNotify.form;
                var screen = Screen.FromControl(form);
                var pos = Control.MousePosition;

                var workArea = screen.WorkingArea;

                // Keeps the popup inside the work area. Example: right edge 1920, form 304, click at
                // X 1800 gives X = 1920 - 304 - 3 = 1613.
                if (workArea.Right < pos.X + form.Width) {
                    pos.X = workArea.Right - form.Width - 3;
                }
                // Unlike the X clamp, this one has no margin. Example: bottom 1040, form height
                // 139, click at Y 1000 gives Y = 1040 - 139 = 901.
                if (workArea.Bottom < pos.Y + form.Height) {
                    pos.Y = workArea.Bottom - form.Height;
                }

                form.Show(pos, CurrentNotify);
                CurrentNotify.DefaultNotifyFormShown?.Invoke(CurrentNotify, new EventArgs());
            }
        }

        FrmNotify form;
        public string Title { get; set; }
        public string Message { get; set; }
        public event NotifyClicked NotifyClicked;
        public event DefaultNotifyFormShown DefaultNotifyFormShown;
        public event DefaultNotifyFormHidden DefaultNotifyFormHidden;

        public ToolTipIcon ToolTipIcon { get; set; }
        public DefaultForm DefaultForm { get; private set; }

        /// <summary>
        /// The icon goes into a static shared by all instances. The last constructed Notify sets
        /// the icon for both the flashing and the popup.
        /// </summary>
        public Notify(Icon icon) {
            FrmNotify.DefaultIcon = icon;
        }
        /// <summary>
        /// Throws after Dispose. Returns silently once the user has pressed button 3 on this
        /// instance's popup.
        /// </summary>
        public void Show() {
            if (disposing) throw new ObjectDisposedException(ToString());
            if (DefaultForm?.ButtonClicked == 3) return;
            NotifyInner.Show(this);
            // With the default form in use, the popup is also shown at once, at Point.Empty.
            form?.Show(System.Drawing.Point.Empty, this);
        }
        /// <summary>
        /// Safe to call more than once. Every instance that calls it subscribes to the same shared
        /// form.
        /// </summary>
        public void UseDefaultForm() {
            if (DefaultForm == null) {
                form = FrmNotify.Form;
                form.VisibleChanged += Form_VisibleChanged;
                DefaultForm = new DefaultForm(this);
            }
        }
        bool disposing = false;
        private void Form_VisibleChanged(object sender, EventArgs e) {
            if (DefaultForm == null) return;
            // Because all subscribers hear the shared form's event, each instance checks its own
            // ButtonClicked. The value is -1 when the popup was hidden without a button press, for
            // example by AutoHide.
            if (!form.Visible && DefaultForm.ButtonClicked != 0 && !disposing) {
                DefaultNotifyFormHidden?.Invoke(this, new DefaultNotifyFormHiddenArgs { ButtonClicked = DefaultForm.ButtonClicked });
            }
        }
        public void Close() {
            Dispose();
        }
        /// <summary>
        /// The flag is set first so that later clicks and visibility changes are ignored.
        /// </summary>
        public void Dispose() {
            disposing = true;
            if (form != null) form.VisibleChanged -= Form_VisibleChanged;
            NotifyInner.Dispose(this);
        }
    }
}
