/*
 * Holds the button captions one Notify wants on the shared popup and the number of the button the
 * user pressed there. IsShowing is false when the popup was last shown for a different Notify.
 */
using Selnevio.Controls.PlatformNotify.form;
using System;

namespace Selnevio.Controls.PlatformNotify
{
    public class DefaultForm {
        internal DefaultForm(Notify notify) {
            Notify = notify;
        }

        internal Notify Notify { get; }
        public bool IsShowing => FrmNotify.Form.IsShowing(Notify);

        public string Button1Text { get; set; }
        public string Button2Text { get; set; }
        public string Button3Text { get; set; }
        /// <summary>
        /// Set by the popup: -1 when it is shown, then 1, 2 or 3 for the button pressed. It stays 0
        /// until the first show.
        /// </summary>
        public int ButtonClicked { get; internal set; }
    }
    public class DefaultNotifyFormHiddenArgs : EventArgs {
        public int ButtonClicked { get; internal set; }
    }
    //默认窗体隐藏后触发
    public delegate void DefaultNotifyFormHidden(object sender, DefaultNotifyFormHiddenArgs args);
}
