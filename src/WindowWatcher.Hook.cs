using System;
using System.Runtime.InteropServices;

namespace AutoBhop;

internal static partial class WindowWatcher
{
    /// <summary>True while the game window's procedure is replaced by <see cref="Hook"/>.</summary>
    private static bool Active => _oldProc != IntPtr.Zero;

    // ReadRaw hands GetRawInputData 128 bytes; the buffer lives as long as the process.
    static WindowWatcher() => _rawBuf = Marshal.AllocHGlobal(128);

    /// <summary>
    /// The game window's procedure while attached: records key, button and raw input, then passes
    /// every message on to the game's own procedure.
    /// </summary>
    internal static nint Hook(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WM_INPUT:
                ReadRaw(lParam);
                break;
            case WM_KEYDOWN:
            case WM_SYSKEYDOWN:
            case WM_KEYUP:
            case WM_SYSKEYUP:
                // lParam bits 16-23 are the scan code and bit 24 the extended-key (E0) bit.
                if (GetMessageExtraInfo() != Signature)
                    Record((int)wParam, (int)((lParam >> 16) & 0xFF), ((lParam >> 24) & 1) != 0,
                           msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN);
                break;
            // The game loses the foreground, so the key-ups that follow go elsewhere.
            case WM_KILLFOCUS:
            case WM_ACTIVATEAPP when wParam == 0:
                ClearAll();
                break;
            default:
                ReadMouseButton(msg, wParam);
                break;
        }
        return CallWindowProc(_oldProc, hWnd, msg, wParam, lParam);
    }
}
