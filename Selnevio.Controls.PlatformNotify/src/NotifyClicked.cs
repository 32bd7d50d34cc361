using System;

namespace Selnevio.Controls.PlatformNotify
{
    //托盘提示被点击时触发
    public delegate void NotifyClicked(object sender,EventArgs args);
}
