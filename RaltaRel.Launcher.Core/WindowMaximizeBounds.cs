/*
 * Computes a maximized window's position and size as the overlap of a monitor and its work area,
 * measured from the monitor's top-left corner.
 */
namespace RaltaRel.Launcher.Core;

public readonly record struct PixelRectangle(int Left, int Top, int Right, int Bottom);

public readonly record struct WindowMaximizeBounds(int X, int Y, int Width, int Height)
{
    public static WindowMaximizeBounds FromWorkArea(PixelRectangle monitor, PixelRectangle work)
    {
        int left = Math.Max(monitor.Left, work.Left), top = Math.Max(monitor.Top, work.Top);
        int right = Math.Min(monitor.Right, work.Right), bottom = Math.Min(monitor.Bottom, work.Bottom);
        // An empty overlap throws. For example, monitor (0,0,1920,1080) and work area
        // (0,0,1920,1040) give (0,0,1920,1040).
        if (right <= left || bottom <= top) throw new ArgumentException("Invalid monitor work area.");
        return new(left - monitor.Left, top - monitor.Top, right - left, bottom - top);
    }
}
