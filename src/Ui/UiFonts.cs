using System.Drawing;

namespace SnailPrinter.Ui
{
    // SegoeUI is Latin-only and renders Chinese through an odd fallback; all UI text
    // is Chinese, so every label uses an explicit Microsoft YaHei.
    internal static class UiFonts
    {
        /// <summary>
        /// These fonts are shared process-wide, so a control using them must not dispose them.
        /// </summary>
        public static readonly Font Normal = new Font("微软雅黑", 9F);
        public static readonly Font Small = new Font("微软雅黑", 8F);
    }
}
