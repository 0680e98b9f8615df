/*
 * Seven choices: three points on the top edge, three on the bottom edge, and Center.
 */
namespace Selnetor.WPF.Views
{
    /// <summary>
    /// 悬浮窗定位锚点：窗口按此点对齐到屏幕工作区
    /// </summary>
    public enum AnchorPoint
    {
        TopLeft,
        TopCenter,
        TopRight,
        BottomLeft,
        BottomCenter,
        BottomRight,
        Center
    }
}
