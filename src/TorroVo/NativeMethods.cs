/*
 * Declares P/Invoke bindings to two user32 functions: releasing mouse capture and sending a window
 * message.
 */
using System.Runtime.InteropServices;

namespace TorroVo;

internal static class NativeMethods
{
    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    public static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);
}
