using System.Runtime.InteropServices;
using GrandeurLink.Core;

namespace GrandeurLink.Windows;

/// <summary>Injects the phone's input commands with user32 SendInput.</summary>
public static class InputInjector
{
    private const uint MouseType = 0, KeyboardType = 1;
    private const uint Move = 0x0001, Wheel = 0x0800, HorizontalWheel = 0x1000, Absolute = 0x8000;
    private const uint KeyUp = 0x0002, Unicode = 0x0004;

    public static void Inject(InputCommand command)
    {
        var inputs = ToInputs(command);
        // The size passed must be the marshalled INPUT size, or Windows rejects the whole batch.
        if (inputs.Length > 0) SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input)));
    }

    /// <summary>
    /// Moves are relative pixels, or absolute when x and y (0 to 1) are given; a click presses and
    /// releases its button count times; a scroll step is 120 wheel units; an unknown key gives nothing.
    /// </summary>
    public static Input[] ToInputs(InputCommand command)
    {
        var inputs = new List<Input>();
        // Absolute coordinates span 0 to 65535 over the primary screen: x 0.5 gives 32768.
        var absolute = command is { X: { } x, Y: { } y } ? Mouse((int)Math.Round(x * 65535), (int)Math.Round(y * 65535), 0, Move | Absolute) : (Input?)null;
        switch (command.Type)
        {
            case "move":
                inputs.Add(absolute ?? Mouse((int)command.Dx, (int)command.Dy, 0, Move));
                break;
            case "click":
                if (absolute is { } move) inputs.Add(move);
                // Down and up flags for each button; any other value falls through to the left
                // button.
                var (down, up) = command.Button switch { "right" => (0x0008u, 0x0010u), "middle" => (0x0020u, 0x0040u), _ => (0x0002u, 0x0004u) };
                // Count 2 gives four events, a double click.
                for (var i = 0; i < command.Count; i++) inputs.AddRange([Mouse(0, 0, 0, down), Mouse(0, 0, 0, up)]);
                break;
            case "scroll":
                // One step is 120 units, so 1.5 gives 180. A negative amount reaches MouseData
                // through the unchecked cast and is read back as signed.
                if (command.Dy != 0) inputs.Add(Mouse(0, 0, (int)Math.Round(command.Dy * 120), Wheel));
                if (command.Dx != 0) inputs.Add(Mouse(0, 0, (int)Math.Round(command.Dx * 120), HorizontalWheel));
                break;
            // The key name matches case-insensitively, so "enter" gives Keys.Enter. Masking with
            // KeyCode drops modifier bits, so "Shift" alone gives nothing. A numeric string also
            // parses, as a raw value.
            case "key" when Enum.TryParse<Keys>(command.Key, true, out var key) && (key & Keys.KeyCode) is not Keys.None and var code:
                inputs.AddRange([Keyboard((ushort)code, 0, 0), Keyboard((ushort)code, 0, KeyUp)]);
                break;
            case "text":
                // ParseInput always sets Text for this type. Each UTF-16 unit is typed as a
                // Unicode key, so a surrogate pair becomes two.
                foreach (var character in command.Text!)
                    inputs.AddRange([Keyboard(0, character, Unicode), Keyboard(0, character, Unicode | KeyUp)]);
                break;
        }
        return inputs.ToArray();
    }

    private static Input Mouse(int dx, int dy, int data, uint flags) =>
        new() { Type = MouseType, Data = new InputData { Mouse = new MouseInput { Dx = dx, Dy = dy, MouseData = unchecked((uint)data), Flags = flags } } };

    private static Input Keyboard(ushort virtualKey, ushort scanCode, uint flags) =>
        new() { Type = KeyboardType, Data = new InputData { Keyboard = new KeyboardInput { VirtualKey = virtualKey, ScanCode = scanCode, Flags = flags } } };

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    public struct Input { public uint Type; public InputData Data; }

    /// <summary>
    /// Both members overlap at offset 0, so the struct is as large as the larger member.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputData { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MouseInput { public int Dx, Dy; public uint MouseData, Flags, Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardInput { public ushort VirtualKey, ScanCode; public uint Flags, Time; public IntPtr ExtraInfo; }
}
