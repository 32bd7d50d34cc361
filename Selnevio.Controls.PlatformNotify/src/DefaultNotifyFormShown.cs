using System;

namespace Selnevio.Controls.PlatformNotify
{
    //默认窗体显示后触发
    public delegate void DefaultNotifyFormShown(object sender, EventArgs args);
}
