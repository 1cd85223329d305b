/*
 * A viewer's pointer, wheel and key messages turned into Windows input (SendInput), written for
 * Windows. Pointer coordinates are pixels of the shared display (the "display" message's size);
 * key codes are Windows virtual keys. Keys and buttons held down are tracked so that "release",
 * the end of a session or a display change lets them all go again. Input can be handed to another
 * sink (WindowsPrivacy sends it from the thread that blocks local input).
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RemoteSupport.Agent;

internal sealed class NativeInput
{
    private const int InputMouse = 0, InputKeyboard = 1;
    private const uint MouseMove = 0x1, LeftDown = 0x2, LeftUp = 0x4, RightDown = 0x8, RightUp = 0x10, MiddleDown = 0x20, MiddleUp = 0x40,
        Wheel = 0x800, HorizontalWheel = 0x1000, VirtualDesk = 0x4000, Absolute = 0x8000;
    private const uint KeyExtended = 0x1, KeyUp = 0x2;
    private const int VirtualScreenX = 76, VirtualScreenY = 77, VirtualScreenWidth = 78, VirtualScreenHeight = 79;
    private static readonly ushort[] Modifiers = [0x10, 0x11, 0x12, 0x5B, 0x5C, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5];
    private static readonly ushort[] ExtendedKeys = [0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2D, 0x2E, 0x5B, 0x5C, 0x5D, 0x6F, 0x90, 0xA3, 0xA5];

    private readonly Func<bool>? _allowed;
    private readonly Action<Input[]> _sink;
    private readonly Action<string>? _stage;
    private readonly HashSet<ushort> _keys = [];
    private readonly HashSet<string> _buttons = [];

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);

    /// allowed is asked before each injection (null: always); nativeSink delivers the Windows
    /// input (null: SendInput here); stage hears which kind of input is being sent.
    internal NativeInput(Func<bool>? allowed, Action<Input[]>? nativeSink, Action<string>? stage)
    {
        _allowed = allowed;
        _sink = nativeSink ?? Send;
        _stage = stage;
    }

    internal static void Send(Input[] inputs)
    {
        if (inputs.Length != 0 && SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length) throw new Win32Exception();
    }

    internal void Apply(JsonElement data, Rectangle bounds)
    {
        if (_allowed?.Invoke() == false) return;
        switch (data.GetProperty("type").GetString())
        {
            case "pointer":
                _stage?.Invoke("pointer_input");
                var action = data.GetProperty("action").GetString();
                var point = Point(data, bounds);
                if (action == "move") { Deliver(point); break; }
                var button = data.TryGetProperty("button", out var b) ? b.GetString() ?? "left" : "left";
                var flag = (action, button) switch
                {
                    ("down", "left") => LeftDown, ("up", "left") => LeftUp,
                    ("down", "right") => RightDown, ("up", "right") => RightUp,
                    ("down", "middle") => MiddleDown, ("up", "middle") => MiddleUp,
                    _ => throw new InvalidDataException("Unsupported pointer action."),
                };
                if (action == "down") _buttons.Add(button); else _buttons.Remove(button);
                Deliver(point, Mouse(flag, 0));
                break;
            case "wheel":
                _stage?.Invoke("pointer_input");
                var vertical = data.TryGetProperty("deltaY", out var dy) ? dy.GetInt32() : 0;
                var horizontal = data.TryGetProperty("deltaX", out var dx) ? dx.GetInt32() : 0;
                if (Math.Abs(vertical) > 1200 || Math.Abs(horizontal) > 1200) throw new InvalidDataException("Wheel step out of range.");
                var wheel = new List<Input>();
                if (vertical != 0) wheel.Add(Mouse(Wheel, -vertical));
                if (horizontal != 0) wheel.Add(Mouse(HorizontalWheel, horizontal));
                _sink(wheel.ToArray());
                break;
            case "key":
                _stage?.Invoke("keyboard_input");
                var code = data.GetProperty("code").GetInt32();
                if (code is <= 0 or > 0xFE) throw new InvalidDataException("Invalid key code.");
                var down = data.GetProperty("action").GetString() switch
                {
                    "down" => true, "up" => false, _ => throw new InvalidDataException("Unsupported key action."),
                };
                if (down) _keys.Add((ushort)code); else _keys.Remove((ushort)code);
                _sink([Key((ushort)code, down)]);
                break;
            case "release":
                ReleaseAll(false);
                break;
            default:
                throw new InvalidDataException("Unsupported input.");
        }
    }

    /// Lets go of every key and button the viewer holds down; with force also of every modifier.
    internal void ReleaseAll(bool force)
    {
        _stage?.Invoke("input_release");
        var keys = force ? _keys.Union(Modifiers).ToArray() : _keys.ToArray();
        var inputs = keys.Select(k => Key(k, false)).ToList();
        foreach (var button in _buttons) inputs.Add(Mouse(button switch { "right" => RightUp, "middle" => MiddleUp, _ => LeftUp }, 0));
        _keys.Clear();
        _buttons.Clear();
        _sink(inputs.ToArray());
    }

    private void Deliver(Point point, params Input[] then)
    {
        var x = GetSystemMetrics(VirtualScreenX);
        var y = GetSystemMetrics(VirtualScreenY);
        var width = Math.Max(2, GetSystemMetrics(VirtualScreenWidth));
        var height = Math.Max(2, GetSystemMetrics(VirtualScreenHeight));
        var move = Mouse(MouseMove | Absolute | VirtualDesk, 0);
        move.Union.Mouse.X = (int)Math.Round((point.X - x) * 65535.0 / (width - 1));
        move.Union.Mouse.Y = (int)Math.Round((point.Y - y) * 65535.0 / (height - 1));
        _sink([move, .. then]);
    }

    private static Point Point(JsonElement data, Rectangle bounds)
    {
        var x = data.GetProperty("x").GetDouble();
        var y = data.GetProperty("y").GetDouble();
        if (!double.IsFinite(x) || !double.IsFinite(y) || x < 0 || y < 0 || x >= bounds.Width || y >= bounds.Height)
            throw new InvalidDataException("Pointer outside the shared display.");
        return new Point(bounds.X + (int)x, bounds.Y + (int)y);
    }

    private static Input Mouse(uint flags, int data) =>
        new() { Type = InputMouse, Union = new InputUnion { Mouse = new MouseInput { Flags = flags, Data = data } } };

    private static Input Key(ushort code, bool down) => new()
    {
        Type = InputKeyboard,
        Union = new InputUnion { Keyboard = new KeyboardInput { Key = code, Flags = (down ? 0 : KeyUp) | (ExtendedKeys.Contains(code) ? KeyExtended : 0) } },
    };

    [StructLayout(LayoutKind.Sequential)]
    internal struct Input { public int Type; public InputUnion Union; }

    [StructLayout(LayoutKind.Explicit)]
    internal struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MouseInput { public int X, Y, Data; public uint Flags, Time; public IntPtr Extra; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KeyboardInput { public ushort Key, Scan; public uint Flags, Time; public IntPtr Extra; }
}
