/*
 * Blank placeholder images: the original pictures are not part of this project.
 */
using System.Drawing;

namespace Selnevio.Common.Resources
{
    public static class Pictures
    {
        /// <summary>
        /// Background of the notify popup (blank).
        /// </summary>
        public static Bitmap welcome => new Bitmap(304, 139);
        /// <summary>
        /// Icon of the platform's windows (blank).
        /// </summary>
        public static Icon Icon => Icon.FromHandle(new Bitmap(16, 16).GetHicon());
    }
}
