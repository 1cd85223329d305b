/*
 * Installs a system-wide low-level keyboard hook when constructed. Every keystroke updates Alt,
 * Ctrl and Shift flags from its down or up message. Keys listed in HookedKeys raise KeyDown or
 * KeyUp, with the tracked modifiers added to the key value. If a handler sets Handled, the
 * keystroke is swallowed; otherwise it passes to the next hook. The hook stays installed until
 * Unhook runs, either directly or from the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RemoteSupport.Client
{
internal class KeyboardHook
{
    // struct defines a keystroke message
    // see http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winui/winui/windowsuserinterface/userinput/keyboardinput/akeyboardeventreference/akeyboardeventstructures/kbdllhookstruct.asp
    public struct KeyboardHookStruct
    {
        /// <summary>
        /// Fields are laid out in the order of the native low-level keyboard structure. Only vkCode
        /// is read.
        /// </summary>
        public int vkCode;
        public int scanCode;
        public int flags;
        public int time;
        public int dwExtraInfo;
    }

    //system level functions to be imported 
    // from user32 and kernel32
    // system level - loading a library etc. so we have to import the function to use it
    // see http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winui/winui/windowsuserinterface/windowing/hooks/hookreference/hookfunctions/setwindowshookex.asp
    [DllImport("user32.dll")]
    private static extern IntPtr SetWindowsHookEx(int idHook, KeyboardHookProc callback, IntPtr hInstance, uint threadId);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")]
    private static extern int CallNextHookEx(IntPtr hhk, int nCode, int wParam, ref KeyboardHookStruct lParam);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LoadLibrary(string lpFileName);

    public delegate int KeyboardHookProc(int code, int wParam, ref KeyboardHookStruct lParam);

    private IntPtr _hhook = IntPtr.Zero;
    private const int WH_KEYBOARD_LL = 13;    //see msdn page: http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winui/winui/windowsuserinterface/windowing/hooks/hookreference/hookfunctions/setwindowshookex.asp
    private const int WM_KEYDOWN = 0x100;
    private const int WM_KEYUP = 0x101;
    private const int WM_SYSKEYDOWN = 0x104;
    private const int WM_SYSKEYUP = 0x105;

    /// <summary>
    /// Holding the delegate in a field keeps it from being garbage collected while native code
    /// still calls it.
    /// </summary>
    private KeyboardHookProc _kbdHookProc;
    private bool _altKeyDown = false;
    private bool _shiftKeyDown = false;
    private bool _ctrlKeyDown = false;

    public event KeyEventHandler KeyDown;
    public event KeyEventHandler KeyUp;

    /// <summary>
    /// Only keys in this list raise events, and it is searched on every keystroke.
    /// </summary>
    public List<Keys> HookedKeys = new List<Keys>();

    //constructor
    public KeyboardHook()
    {
        // hook into the keyboard        
        Hook();
    }

    /// <summary>
    /// Removes the hook when the object is finalized, for the case where Unhook was never called.
    /// </summary>
    ~KeyboardHook()
    {
        Unhook();
    }

    public void Hook()
    {
        // The user32 module handle is passed as the hook's module, and a thread ID of 0 makes the
        // hook global.
        IntPtr hInstance = LoadLibrary("User32");
        _kbdHookProc = new KeyboardHookProc(HookProc);
        _hhook = SetWindowsHookEx(WH_KEYBOARD_LL, _kbdHookProc, hInstance, 0);
    }

    public void Unhook()
    {
        UnhookWindowsHookEx(_hhook);
    }

    public int HookProc(int code, int wParam, ref KeyboardHookStruct lParam)
    {
        // A negative code must go straight to CallNextHookEx without processing.
        if (code >= 0)
        {
            Keys key = (Keys)lParam.vkCode;

            switch(key)
            {
                case Keys.Alt:
                case Keys.Menu:
                case Keys.LMenu:
                case Keys.RMenu:
                    _altKeyDown = (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN);
                    break;
                case Keys.Control:
                case Keys.ControlKey:
                case Keys.LControlKey:
                case Keys.RControlKey:
                    _ctrlKeyDown = (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN);
                    break;
                case Keys.Shift:
                case Keys.ShiftKey:
                case Keys.LShiftKey:
                case Keys.RShiftKey:
                    _shiftKeyDown = (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN);
                    break;
            }

            if (HookedKeys.Contains(key))
            {
                // For example, Enter pressed with Ctrl and Alt held gives Return|Alt|Control, so
                // e.Alt and e.Control are true in the handler.
                KeyEventArgs kea = new KeyEventArgs(key | (_altKeyDown ? Keys.Alt : 0) | (_shiftKeyDown ? Keys.Shift : 0) | (_ctrlKeyDown ? Keys.Control : 0));

                if ((wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN) && (KeyDown != null))
                {
                    KeyDown(this, kea);
                }
                else if ((wParam == WM_KEYUP || wParam == WM_SYSKEYUP) && (KeyUp != null))
                {
                    KeyUp(this, kea);
                }
                // A nonzero return stops the keystroke from reaching later hooks and the target
                // window.
                if (kea.Handled)
                    return 1;
            }
        }
        return CallNextHookEx(_hhook, code, wParam, ref lParam);
    }
};
}
