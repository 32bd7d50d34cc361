/*
 * Picks a suitable open form to act as owner or invoke target, then runs delegates or
 * MessageBox.Show on that form's UI thread. TryGetOneWindow ranks Application.OpenForms by
 * visibility, minimized state, TopMost and MDI role. The invoke helpers and ShowDialog each call
 * it first. When the chosen form requires cross-thread invocation, they marshal through
 * BeginInvoke and poll until completion. Otherwise they run directly on the calling thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Selnevio.Controls.Ex
{
    /// <summary>
    /// 操作Win32窗体的类
    /// </summary>
    public class Win32Window
    {
        //摘要:
        //此枚举中定义的值指定传递给 MessageBox.Show 方法的选项。
        private static MessageBoxOptions defaultButton;
        /// <summary>
        /// 尝试获取一个窗口。一般用于MessageBox之前。
        /// 先取当前激活状态的TopMost窗口，如果没有则取第一个非MdiChild窗体，
        /// 如果没有则取第一个非MdiContainer窗体，如果没有那就取第一个Visible窗体...
        /// </summary>
        public static IWin32Window TryGetOneWindow()
        {
            IWin32Window TopMostWind = null;
            IWin32Window CommonWind = null;
            IWin32Window MainWind = null;
            IWin32Window DefaultWind = null;
            IWin32Window MinimizedWind = null;
            IWin32Window VisibleWind = null;

            Process proc = null;
            try
            {
                proc = Process.GetCurrentProcess();
            }
            catch { }

            // The scan runs from the last entry of OpenForms to the first, so a later form wins
            // each slot over an earlier one.
            for (int i = Application.OpenForms.Count - 1; i > -1; i--)
            {
                Form wind = Application.OpenForms[i];

                // Each form fills at most one slot, taking the first empty one whose test it
                // passes. A TopMost form whose slot is already taken can still fall into the later
                // slots.
                if (wind.Visible && wind.WindowState != FormWindowState.Minimized)
                {
                    //最上层的窗口
                    if (wind.TopMost && TopMostWind == null)
                        TopMostWind = wind;
                    //非MDI页面
                    else if (!wind.IsMdiChild && CommonWind == null)
                        CommonWind = wind;
                    //非MDI容器
                    else if (!wind.IsMdiContainer && MainWind == null)
                        MainWind = wind;
                    else if (DefaultWind == null)
                        DefaultWind = wind;
                }
                else if (wind.Visible && MinimizedWind == null)
                {
                    //备选选项，已经过TopMost和！IsMdiChild窗口了
                    MinimizedWind = wind;
                }
                else if (VisibleWind == null)
                {
                    //备选选项，已经过IsMdiContainer窗口了
                    VisibleWind = wind;
                }
            }
            // VisibleWind actually receives hidden forms, plus minimized ones left over once
            // MinimizedWind is taken. If no forms are open, every slot is null and the method
            // returns null.
            return TopMostWind ??
                CommonWind ??
                MainWind ??
                DefaultWind ??
                MinimizedWind ??
                VisibleWind;
        }
        /// <summary>
        /// 尝试通过主窗体调用方法
        /// </summary>
        /// <typeparam name="TResult">返回值</typeparam>
        /// <param name="method">要调用的方法</param>
        /// <param name="args">参数列表</param>
        /// <returns></returns>
        public static TResult TryInvokeThroughMainForm<TResult>(Delegate method, object[] args = null)
        {
            IWin32Window win32 = TryGetOneWindow();
            ISynchronizeInvoke sync = win32 as ISynchronizeInvoke;


            object rs = null;
            // InvokeRequired is true when the caller is not on the thread that owns the chosen
            // form. The delegate is then queued to that thread.
            if (sync != null && sync.InvokeRequired)
            {
                //线程同步式调用
                IAsyncResult iar = sync.BeginInvoke(method, args);
                // The calling thread blocks by polling every 50 ms. The form's own thread stays
                // free to pump messages and run the delegate.
                while (!iar.IsCompleted)
                    Thread.Sleep(50);
                rs = sync.EndInvoke(iar);
            }
            else
            {
                // This direct path runs when no form was found or the caller already owns the
                // form. In either case the delegate executes on the current thread.
                rs = method.DynamicInvoke(args);
            }
            // A null result becomes default(TResult). A non-null result of another type throws
            // InvalidCastException.
            return rs == null ?
                default(TResult) :
                (TResult)rs;
        }

        /// <summary>
        /// 尝试通过主窗体执行动作
        /// </summary>
        /// <param name="action">要执行动作的委托</param>
        public static void TryInvokeThroughMainForm(Action<IWin32Window> action)
        {
            IWin32Window win32 = TryGetOneWindow();
            ISynchronizeInvoke sync = win32 as ISynchronizeInvoke;
            if (sync != null && sync.InvokeRequired)
            {
                //线程同步式调用
                IAsyncResult iar = sync.BeginInvoke(action, new object[] { win32 });
                while (!iar.IsCompleted)
                    Thread.Sleep(50);
                sync.EndInvoke(iar);
            }
            else
            {
                // win32 may be null here when no forms are open.
                action(win32);
            }
        }
        /// <summary>
        /// 显示对话框。
        /// 先取当前激活状态的TopMost窗口，如果没有则取第一个非MdiChild窗体，
        /// 如果没有则取第一个非MdiContainer窗体，如果没有那就取第一个Visible窗体...
        /// </summary>
        /// <param name="text">对话框文本内容</param>
        /// <param name="caption">标题</param>
        /// <param name="buttons">按钮选项</param>
        /// <param name="icon">图标</param>
        /// <param name="defaultButton">默认按钮</param>
        /// <returns>对话框结果</returns>
        public static DialogResult ShowDialog(string text, string caption = null,
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.None,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            IWin32Window win32 = TryGetOneWindow();
            ISynchronizeInvoke sync = win32 as ISynchronizeInvoke;
            if (sync != null && sync.InvokeRequired)
            {
                //线程同步式调用
                Func<IWin32Window, string, string, MessageBoxButtons, MessageBoxIcon, MessageBoxDefaultButton, DialogResult> md
                    = MessageBox.Show;
                // The typed Func fixes which MessageBox.Show overload is used, so the six array
                // elements map onto its parameters in order.
                IAsyncResult iar = sync.BeginInvoke(md, new object[] { win32, text, caption, buttons, icon, defaultButton });
                while (!iar.IsCompleted)
                    Thread.Sleep(50);
                // EndInvoke returns the boxed DialogResult from the form's thread, and the cast
                // unboxes it.
                return (DialogResult)sync.EndInvoke(iar);
            }
            else
            {
                return MessageBox.Show(win32, text, caption, buttons, icon, defaultButton);
            }
        }
    }
}
