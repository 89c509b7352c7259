using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace AutoBhop;

/// <summary>
/// Tracks which keys and mouse buttons are held down by watching the game window's WndProc.
/// </summary>
internal static partial class WindowWatcher
{
    /// <summary>Input whose extra message info carries this value is ignored.</summary>
    public static readonly IntPtr Signature = new(0xBADC0DE);

    private const int GWLP_WNDPROC = -4;
    private const uint WM_KEYDOWN = 0x100;
    private const uint WM_KEYUP = 0x101;
    private const uint WM_SYSKEYDOWN = 0x104;
    private const uint WM_SYSKEYUP = 0x105;
    private const uint WM_LBUTTONDOWN = 0x201;
    private const uint WM_LBUTTONUP = 0x202;
    private const uint WM_LBUTTONDBLCLK = 0x203;
    private const uint WM_RBUTTONDOWN = 0x204;
    private const uint WM_RBUTTONUP = 0x205;
    private const uint WM_RBUTTONDBLCLK = 0x206;
    private const uint WM_MBUTTONDOWN = 0x207;
    private const uint WM_MBUTTONUP = 0x208;
    private const uint WM_MBUTTONDBLCLK = 0x209;
    private const uint WM_XBUTTONDOWN = 0x20B;
    private const uint WM_XBUTTONUP = 0x20C;
    private const uint WM_XBUTTONDBLCLK = 0x20D;
    private const uint WM_INPUT = 0xFF;
    private const uint WM_KILLFOCUS = 0x8;
    private const uint WM_ACTIVATEAPP = 0x1C;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIM_TYPEMOUSE = 0;
    private const uint RIM_TYPEKEYBOARD = 1;
    private const ushort RI_KEY_BREAK = 1;
    private const ushort RI_KEY_E0 = 2;

    /// <summary>
    /// RAWINPUTHEADER is two 4-byte fields plus a handle and a WPARAM: 4+4+8+8 = 24 bytes on
    /// 64-bit, 4+4+4+4 = 16 on 32-bit.
    /// </summary>
    private static readonly int HeaderSize = IntPtr.Size == 8 ? 24 : 16;

    // Virtual-key codes for L, R, M, X1, X2, in the order of their RI_MOUSE_* flags. Each button
    // is a down/up pair next to the one before it, starting at bit 0.
    private static readonly int[] RawMouseVks = { 0x01, 0x02, 0x04, 0x05, 0x06 };

    private static nint _hwnd;
    private static nint _oldProc;
    /// <summary>
    /// Held in a static field so the delegate behind the native function pointer is not collected
    /// while the window still calls it.
    /// </summary>
    private static readonly WndProcDelegate _proc = Hook;
    private static readonly nint _rawBuf;

    // Plain per-byte arrays, no lock: a single bool read/write is atomic. The sequence number lets
    // readers tell that a down state has appeared and gone again between two polls, so a fast click
    // still registers the next time something asks.
    private static readonly bool[] _down = new bool[256];
    private static readonly bool[] _seen = new bool[256];
    private static readonly int[] _seq = new int[256];

    public static bool IsDown(int vk) => vk > 0 && vk < 256 && Volatile.Read(ref _down[vk]);
    public static bool HasSeen(int vk) => vk > 0 && vk < 256 && _seen[vk];

    /// <summary>Changes whenever this key changes between up and down.</summary>
    public static int Seq(int vk) => vk > 0 && vk < 256 ? Volatile.Read(ref _seq[vk]) : 0;

    private delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hWnd, int index, nint value);

    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
    private static extern nint CallWindowProc(nint prev, nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "GetMessageExtraInfo")]
    private static extern nint GetMessageExtraInfo();

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetRawInputData")]
    private static extern uint GetRawInputData(nint hRawInput, uint command, nint data, ref uint size, uint headerSize);

    public static void EnsureAttached()
    {
        if (Active && IsWindow(_hwnd)) return;
        // The stored handles belong to a window that is gone; dropping them lets the new main
        // window get hooked.
        if (Active) { _oldProc = IntPtr.Zero; _hwnd = IntPtr.Zero; }

        nint hwnd;
        // The window may not exist yet; a zero handle or an exception just leaves it for the next
        // call.
        try { using var p = System.Diagnostics.Process.GetCurrentProcess(); hwnd = p.MainWindowHandle; }
        catch { return; }
        if (hwnd == IntPtr.Zero) return;

        var old = SetWindowLongPtr(hwnd, GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(_proc));
        // Zero means the procedure was not replaced.
        if (old == IntPtr.Zero) { AutoBhopMod.Log.Warning("Could not listen to the game window."); return; }

        _hwnd = hwnd;
        _oldProc = old;
        AutoBhopMod.Log.Msg("Game window input listener installed.");
    }

    public static void Detach()
    {
        if (!Active) return;
        // The game's procedure is restored only while the window still exists.
        if (IsWindow(_hwnd)) SetWindowLongPtr(_hwnd, GWLP_WNDPROC, _oldProc);
        _oldProc = IntPtr.Zero;
    }

    private static void ReadMouseButton(uint msg, nint wParam)
    {
        if (GetMessageExtraInfo() == Signature) return;

        int vk;
        bool down;
        switch (msg)
        {
            case WM_LBUTTONDOWN: vk = 0x01; down = true; break;
            // A double-click message takes the place of the second press, so it counts as down.
            case WM_LBUTTONDBLCLK: vk = 0x01; down = true; break;
            case WM_LBUTTONUP: vk = 0x01; down = false; break;
            case WM_RBUTTONDOWN: vk = 0x02; down = true; break;
            case WM_RBUTTONDBLCLK: vk = 0x02; down = true; break;
            case WM_RBUTTONUP: vk = 0x02; down = false; break;
            case WM_MBUTTONDOWN: vk = 0x04; down = true; break;
            case WM_MBUTTONDBLCLK: vk = 0x04; down = true; break;
            case WM_MBUTTONUP: vk = 0x04; down = false; break;
            case WM_XBUTTONDOWN:
            case WM_XBUTTONDBLCLK:
            case WM_XBUTTONUP:
                // The high word of wParam is 1 for X1 and 2 for X2; for example, 0x00010020 gives
                // 0x05.
                vk = ((wParam >> 16) & 0xFFFF) == 1 ? 0x05 : 0x06;
                down = msg != WM_XBUTTONUP;
                break;
            default: return;
        }
        Set(vk, down);
    }

    /// <summary>
    /// Reads the raw input report of a mouse or keyboard, skipping anything that carries the Signature.
    /// </summary>
    private static void ReadRaw(nint hRaw)
    {
        // This is the buffer size passed in, so _rawBuf must hold at least 128 bytes.
        uint size = 128;
        uint r = GetRawInputData(hRaw, RID_INPUT, _rawBuf, ref size, (uint)HeaderSize);
        // uint.MaxValue is the error result; anything shorter than the header carries no device
        // data.
        if (r == uint.MaxValue || r < HeaderSize) return;

        uint dwType = (uint)Marshal.ReadInt32(_rawBuf, 0);
        if (dwType == RIM_TYPEKEYBOARD && r >= HeaderSize + 16)
        {
            ReadRawKeyboard();
            return;
        }

        // RAWMOUSE: usButtonFlags at 4, ulExtraInformation at 20
        if (dwType == RIM_TYPEMOUSE && r >= HeaderSize + 24) ReadRawMouse();
    }

    private static void ReadRawKeyboard()
    {
        // By the RAWKEYBOARD layout, offset 0 is the make code and offset 6 the virtual key.
        var scanCode = (ushort)Marshal.ReadInt16(_rawBuf, HeaderSize);
        var flags = (ushort)Marshal.ReadInt16(_rawBuf, HeaderSize + 2);
        var vk = (ushort)Marshal.ReadInt16(_rawBuf, HeaderSize + 6);
        int extra = Marshal.ReadInt32(_rawBuf, HeaderSize + 12);

        if (extra == (int)Signature) return;
        // Keeps the virtual key within 1..254 so it indexes the 256-entry arrays.
        if (vk == 0 || vk >= 255) return;

        Record(vk, scanCode, (flags & RI_KEY_E0) != 0, (flags & RI_KEY_BREAK) == 0);
    }

    private static void ReadRawMouse()
    {
        var buttonFlags = (ushort)Marshal.ReadInt16(_rawBuf, HeaderSize + 4);
        int extra = Marshal.ReadInt32(_rawBuf, HeaderSize + 20);

        // Reports that only carry movement change no buttons.
        if (buttonFlags == 0) return;
        if (extra == (int)Signature) return;

        for (int i = 0; i < RawMouseVks.Length; i++)
        {
            // Down bit 2i is applied before up bit 2i+1, so a press and release in one report ends
            // up, with Seq moved twice. For X1 (i = 3) these are 0x40 and 0x80.
            if ((buttonFlags & (1 << (2 * i))) != 0) Set(RawMouseVks[i], true);
            if ((buttonFlags & (1 << (2 * i + 1))) != 0) Set(RawMouseVks[i], false);
        }
    }

    private static void Record(int vk, int scanCode, bool e0, bool down)
    {
        Set(vk, down);

        // Also record the left/right variant of Shift, Ctrl and Alt.
        int side = vk switch
        {
            0x10 => scanCode == 0x36 ? 0xA1 : 0xA0,
            0x11 => e0 ? 0xA3 : 0xA2,
            0x12 => e0 ? 0xA5 : 0xA4,
            _ => 0
        };
        // Right Shift is scan code 0x36, giving 0xA1; right Ctrl and Alt carry the E0 prefix and
        // give 0xA3 and 0xA5. Other keys give 0 and set nothing extra.
        if (side != 0) Set(side, down);
    }

    private static void Set(int vk, bool down)
    {
        if (vk <= 0 || vk >= 256) return;
        // Seq moves only on a real change, so repeated downs from key auto-repeat leave it alone.
        if (_down[vk] != down) Interlocked.Increment(ref _seq[vk]);
        Volatile.Write(ref _down[vk], down);
        _seen[vk] = true;
    }

    /// <summary>Clears every key so a missed key-up can't stick.</summary>
    private static void ClearAll()
    {
        for (int i = 0; i < 256; i++)
        {
            // Bumps Seq so a poller sees the forced release.
            if (_down[i]) Interlocked.Increment(ref _seq[i]);
            _down[i] = false;
        }
    }
}
