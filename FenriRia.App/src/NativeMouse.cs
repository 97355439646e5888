using System.Runtime.InteropServices;

namespace FenriRia.App;

/// <summary>El ratón de Windows (user32), para las capturas de desarrollo.</summary>
internal static class NativeMouse
{
    public const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
    public const uint MOUSEEVENTF_LEFTUP = 0x0004;

    [DllImport("user32.dll")]
    public static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint banderas, int dx, int dy, uint datos, nint extra);

    public static void Evento(uint banderas) => mouse_event(banderas, 0, 0, 0, 0);
}
