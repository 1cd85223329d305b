/*
 * The Windows clipboard for a control session, written for Windows (OpenClipboard and the
 * CF_UNICODETEXT / CF_HDROP formats). Text in either direction is held to TextClipboard's rules;
 * a received file can be put on the clipboard for the user to paste. Statuses: ok, empty,
 * unavailable (the clipboard is busy or failed), invalid_text, too_large.
 */
using System.Runtime.InteropServices;

namespace RemoteSupport.Agent;

internal static class WindowsClipboard
{
    private const uint UnicodeText = 13, FileDrop = 15;
    private const uint Moveable = 0x0002;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern IntPtr GetClipboardData(uint format);
    [DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint format, IntPtr data);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr memory);

    internal static (string status, string? text) Get(IntPtr hwnd)
    {
        if (!Open(hwnd)) return ("unavailable", null);
        try
        {
            var data = GetClipboardData(UnicodeText);
            if (data == IntPtr.Zero) return ("empty", null);
            var pointer = GlobalLock(data);
            if (pointer == IntPtr.Zero) return ("unavailable", null);
            try
            {
                var text = Marshal.PtrToStringUni(pointer) ?? "";
                return TextClipboard.Error(text) is { } error ? (error, null) : ("ok", text);
            }
            finally { GlobalUnlock(data); }
        }
        finally { CloseClipboard(); }
    }

    internal static (string status, string? text) Set(IntPtr hwnd, string? text)
    {
        if (text is null) return ("invalid_text", null);
        if (TextClipboard.Error(text) is { } error) return (error, null);
        var bytes = new byte[(text.Length + 1) * 2];
        System.Text.Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, 0);
        return (Put(hwnd, UnicodeText, bytes), null);
    }

    /// Puts the file on the clipboard as a file drop (DROPFILES, wide names).
    internal static string SetFile(IntPtr hwnd, string path)
    {
        const int header = 20;
        var name = System.Text.Encoding.Unicode.GetBytes(Path.GetFullPath(path) + "\0\0");
        var bytes = new byte[header + name.Length];
        BitConverter.GetBytes(header).CopyTo(bytes, 0); // pFiles
        BitConverter.GetBytes(1).CopyTo(bytes, 16); // fWide
        name.CopyTo(bytes, header);
        return Put(hwnd, FileDrop, bytes);
    }

    private static string Put(IntPtr hwnd, uint format, byte[] bytes)
    {
        var memory = GlobalAlloc(Moveable, (UIntPtr)bytes.Length);
        if (memory == IntPtr.Zero) return "unavailable";
        var pointer = GlobalLock(memory);
        if (pointer == IntPtr.Zero) { GlobalFree(memory); return "unavailable"; }
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        GlobalUnlock(memory);
        if (!Open(hwnd)) { GlobalFree(memory); return "unavailable"; }
        try
        {
            // The clipboard owns the memory once SetClipboardData succeeds.
            if (!EmptyClipboard() || SetClipboardData(format, memory) == IntPtr.Zero) { GlobalFree(memory); return "unavailable"; }
            return "ok";
        }
        finally { CloseClipboard(); }
    }

    /// Another program may hold the clipboard for a moment: a few short tries.
    private static bool Open(IntPtr hwnd)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            if (OpenClipboard(hwnd)) return true;
            Thread.Sleep(20);
        }
        return false;
    }
}
