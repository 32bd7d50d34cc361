/*
 * Extension methods that let a borderless form be dragged with the left mouse button, and that
 * wire controls to close or minimize a form. Dragging works through three mouse handlers that
 * share one static dictionary. A press records the grab point, each move repositions the form from
 * the cursor, and a release deletes the entry so moves stop affecting the form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Selnevio.Controls.Ex
{
    /// <summary>
    /// 无边框Form窗体的拓展方法
    /// </summary>
    public static class NoBorderFormEx
    {
        /// <summary>
        /// 已注册的无边框窗体的Dictionary
        /// </summary>
        private static Dictionary<Form, Point> RegistNoBorderMovingRecorder;

        /// <summary>
        /// 注册窗体让其支持随鼠标移动而移动
        /// </summary>
        /// <param name="form">窗体</param>
        public static void RegistNoBorderMoving(this Form form)
        {
            // The dictionary is created on the first registration and shared by every registered
            // form. A form has an entry only between a left press and the following release.
            if(RegistNoBorderMovingRecorder == null) RegistNoBorderMovingRecorder = new Dictionary<Form, Point>();
            form.MouseDown += delegate(object s, MouseEventArgs e)
            {
                Form f = s as Form;
                if (e.Button == MouseButtons.Left)
                    if (!RegistNoBorderMovingRecorder.ContainsKey(f))
                    {
                        // The press position is stored negated, in client coordinates. The
                        // ContainsKey guard stops a second press before a release from calling Add
                        // with an existing key, which would throw.
                        RegistNoBorderMovingRecorder.Add(form, new Point(-e.X, -e.Y));
                    }
            };
            form.MouseMove += delegate(object s, MouseEventArgs e)
            {
                Form f = s as Form;
                if (RegistNoBorderMovingRecorder.ContainsKey(f))
                {
                    // Control.MousePosition is in screen coordinates, whereas the stored offset
                    // came from client coordinates. For a borderless form the client origin
                    // coincides with Location.
                    Point offset = Control.MousePosition;
                    Point BeginMousePoint = RegistNoBorderMovingRecorder[f];
                    // Adding the negated grab point keeps that point under the cursor. For
                    // example, a press at client (10,5) with the cursor later at screen (300,200)
                    // gives Location (290,195).
                    offset.Offset(BeginMousePoint);
                    f.Location = offset;
                }
            };
            form.MouseUp += delegate(object s, MouseEventArgs e)
            {
                Form f = s as Form;
                // Once the entry is removed, MouseMove leaves the form alone until the next left
                // press.
                if (RegistNoBorderMovingRecorder.ContainsKey(f))
                    RegistNoBorderMovingRecorder.Remove(f);
            };
        }

        /// <summary>
        /// 注册关闭事件
        /// </summary>
        /// <param name="form">窗体</param>
        /// <param name="control">关闭超链接控件</param>
        public static void RegistClose(this Form form, Control control)
        {
            // The handler captures the form, so clicking the control closes that specific form.
            control.Click += delegate(object s, EventArgs e)
            {
                form.Close();
            };
        }

        /// <summary>
        /// 注册最小化事件
        /// </summary>
        /// <param name="form">窗体</param>
        /// <param name="control">最小化超链接控件</param>
        public static void RegistMin(this Form form, Control control)
        {
            control.Click += delegate(object s, EventArgs e)
            {
                // Only the window state changes, and the form stays open.
                form.WindowState = FormWindowState.Minimized;
            };
        }
    }
}
