/*
 * Calls WindowWatcher.Hook directly with built window messages and raw input reports, then reads
 * the recorded state back through IsDown, HasSeen and Seq. Each test reads its Seq baseline before
 * acting, so counts left by earlier tests don't matter.
 */
using System;
using System.Runtime.InteropServices;
using AutoBhop;
using Xunit;

// One class, since WindowWatcher's state is static: its tests never run at the same time.
public class WindowWatcherTests
{
    private const uint WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    private const uint WM_INPUT = 0xFF, WM_KILLFOCUS = 0x8, WM_ACTIVATEAPP = 0x1C;

    /// <summary>
    /// Sets the value GetMessageExtraInfo returns on this thread, which Hook compares with
    /// Signature.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint SetMessageExtraInfo(nint value);

    private static void Send(uint msg, nint wParam, nint lParam = 0) => WindowWatcher.Hook(0, msg, wParam, lParam);

    /// <summary>
    /// Puts the scan code in lParam bits 16-23 and the extended flag in bit 24, so scan 0x38
    /// extended gives 0x01380000.
    /// </summary>
    private static void Key(uint msg, int vk, int scan = 0, bool extended = false) =>
        Send(msg, vk, (scan << 16) | (extended ? 1 << 24 : 0));

    /// <summary>Sends a RAWINPUT report: the 24-byte header, then the device data up to its extra info.</summary>
    private static void Raw(int type, int extraAt, int extra, params (int At, ushort Value)[] fields)
    {
        // The type goes at offset 0 and the report's length at offset 4; the array ends with the
        // 4-byte extra info.
        var report = new byte[24 + extraAt + 4];
        BitConverter.TryWriteBytes(report.AsSpan(0), type);
        BitConverter.TryWriteBytes(report.AsSpan(4), report.Length);
        BitConverter.TryWriteBytes(report.AsSpan(24 + extraAt), extra);
        foreach (var (at, value) in fields) BitConverter.TryWriteBytes(report.AsSpan(24 + at), value);
        var pin = GCHandle.Alloc(report, GCHandleType.Pinned);
        try { Send(WM_INPUT, 0, pin.AddrOfPinnedObject()); }
        finally { pin.Free(); }
    }

    /// <summary>
    /// RAWKEYBOARD layout: make code at 0, flags at 2, virtual key at 6, extra info at 12; type 1
    /// is keyboard.
    /// </summary>
    private static void RawKey(ushort make, ushort flags, ushort vk, int extra = 0) =>
        Raw(1, 12, extra, (0, make), (2, flags), (6, vk));

    /// <summary>
    /// RAWMOUSE layout: button flags at 4, extra info at 20; type 0 is mouse.
    /// </summary>
    private static void RawMouse(ushort buttons, int extra = 0) => Raw(0, 20, extra, (4, buttons));

    [Fact]
    public void Keys_AreHeldFromDownToUp_WithTheirSide()
    {
        int seq = WindowWatcher.Seq(0x41);
        Key(WM_KEYDOWN, 0x41);
        Key(WM_KEYDOWN, 0x41); // auto-repeat
        Assert.True(WindowWatcher.IsDown(0x41));
        // The repeated down added nothing to Seq; the key-up below adds the second step.
        Assert.Equal(seq + 1, WindowWatcher.Seq(0x41));
        Key(WM_KEYUP, 0x41);
        Assert.False(WindowWatcher.IsDown(0x41));
        Assert.True(WindowWatcher.HasSeen(0x41));
        Assert.Equal(seq + 2, WindowWatcher.Seq(0x41));

        // Shift with scan 0x36 is recorded as right Shift, 0xA1, not left Shift, 0xA0.
        Key(WM_KEYDOWN, 0x10, scan: 0x36);
        Assert.True(WindowWatcher.IsDown(0xA1));
        Assert.False(WindowWatcher.IsDown(0xA0));

        // Alt with the extended bit is recorded as right Alt, 0xA5.
        Key(WM_SYSKEYDOWN, 0x12, scan: 0x38, extended: true);
        Assert.True(WindowWatcher.IsDown(0xA5));
        Key(WM_SYSKEYUP, 0x12, scan: 0x38, extended: true);
        Assert.False(WindowWatcher.IsDown(0xA5));
    }

    [Fact]
    public void MouseButtons_CountDoubleClicksAndTellTheXButtonsApart()
    {
        Send(0x203, 0); // WM_LBUTTONDBLCLK
        Assert.True(WindowWatcher.IsDown(0x01));
        Send(0x202, 0); // WM_LBUTTONUP
        Assert.False(WindowWatcher.IsDown(0x01));

        // The high word of wParam picks the button: 1 is 0x05 and 2 is 0x06.
        Send(0x20B, 0x10000); // WM_XBUTTONDOWN, X1
        Assert.True(WindowWatcher.IsDown(0x05));
        Assert.False(WindowWatcher.IsDown(0x06));
        Send(0x20B, 0x20000);
        Assert.True(WindowWatcher.IsDown(0x06));
        Send(0x20C, 0x10000); // WM_XBUTTONUP
        Send(0x20C, 0x20000);
        Assert.False(WindowWatcher.IsDown(0x05) || WindowWatcher.IsDown(0x06));
    }

    [Fact]
    public void MessagesCarryingTheSignature_ChangeNothing()
    {
        // While the extra info equals Signature, Hook records neither the key nor the button; the
        // finally resets it for later tests.
        SetMessageExtraInfo(WindowWatcher.Signature);
        try
        {
            Key(WM_KEYDOWN, 0x44);
            Send(0x204, 0); // WM_RBUTTONDOWN
        }
        finally { SetMessageExtraInfo(0); }
        Assert.False(WindowWatcher.HasSeen(0x44));
        Assert.False(WindowWatcher.IsDown(0x02));
    }

    [Fact]
    public void RawInput_SetsKeysAndButtons_UnlessItCarriesTheSignature()
    {
        // Flags 2 is the E0 bit, so this sets both Ctrl, 0x11, and right Ctrl, 0xA3; flags 3 adds
        // the break bit.
        RawKey(0x1D, 2, 0x11); // right Ctrl: E0
        Assert.True(WindowWatcher.IsDown(0x11));
        Assert.True(WindowWatcher.IsDown(0xA3));
        RawKey(0x1D, 3, 0x11); // E0 | break
        Assert.False(WindowWatcher.IsDown(0x11) || WindowWatcher.IsDown(0xA3));

        // One report carrying both middle down and up leaves the button up but raises Seq by two.
        int seq = WindowWatcher.Seq(0x04);
        RawMouse(0x10 | 0x20); // middle down and up
        Assert.False(WindowWatcher.IsDown(0x04));
        Assert.Equal(seq + 2, WindowWatcher.Seq(0x04));

        // Signature in the extra info field makes Hook ignore both reports.
        RawKey(0x12, 0, 0x45, (int)WindowWatcher.Signature);
        RawMouse(0x01, (int)WindowWatcher.Signature);
        Assert.False(WindowWatcher.HasSeen(0x45));
        Assert.False(WindowWatcher.IsDown(0x01));
    }

    [Fact]
    public void LosingTheFocus_ReleasesEveryKey()
    {
        Key(WM_KEYDOWN, 0x42);
        // An activation, with wParam 1, keeps held keys; clearing on focus loss raises a held
        // key's Seq by one.
        Send(WM_ACTIVATEAPP, 1);
        Assert.True(WindowWatcher.IsDown(0x42));
        int seq = WindowWatcher.Seq(0x42);
        Send(WM_KILLFOCUS, 0);
        Assert.False(WindowWatcher.IsDown(0x42));
        Assert.Equal(seq + 1, WindowWatcher.Seq(0x42));

        Key(WM_KEYDOWN, 0x42);
        Send(WM_ACTIVATEAPP, 0);
        Assert.False(WindowWatcher.IsDown(0x42));
    }
}
