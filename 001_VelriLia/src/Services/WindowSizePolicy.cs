/*
 * Pure arithmetic for window sizing: a minimum valid size of 360 by 560, a fixed list column 402
 * wide, and keeping a window inside the work area.
 */
namespace VelriLia.Services;

/// <summary>Pure size limits for the WinUI layout, scaling, and window-state restore.</summary>
public static class WindowSizePolicy
{
    public const double FixedListWidth=402;
    public static bool IsValid(double width,double height)=>
        double.IsFinite(width)&&double.IsFinite(height)&&width>=360&&height>=560;

    /// <summary>
    /// A saved width that is non-finite or no wider than the list falls back to 804.
    /// </summary>
    public static double ExpandedWidth(double savedWidth)=>
        double.IsFinite(savedWidth)&&savedWidth>FixedListWidth?savedWidth:FixedListWidth*2;

    public static double ListWidth(double availableWidth)=>FixedListWidth;

    /// <summary>
    /// A window larger than the work area is pinned to its left or top edge.
    /// </summary>
    public static (int X,int Y) ClampPosition(int x,int y,int width,int height,int left,int top,int workWidth,int workHeight)=>
        (Math.Clamp(x,left,left+Math.Max(0,workWidth-width)),Math.Clamp(y,top,top+Math.Max(0,workHeight-height)));
}
