/*
 * Checks that InputInjector.ToInputs turns commands into input records, written as text so arrays
 * compare by value. Mouse records ("0:") give dx, dy, signed wheel data and hex flags, and
 * keyboard records ("1:") give hex key, scan code and flags.
 */
using GrandeurLink.Core;
using GrandeurLink.Windows;
using Xunit;

namespace GrandeurLink.Tests;

public sealed class InputTests
{
    [Fact]
    public void CommandsBecomeInputRecords()
    {
        // X 0.25 becomes 16384 and Y 1 becomes 65535, followed by one down/up pair per click.
        Assert.Equal(["0:16384,65535,0,8001", "0:0,0,0,8", "0:0,0,0,10", "0:0,0,0,8", "0:0,0,0,10"],
            Records(new InputCommand("click", Button: "right", Count: 2, X: 0.25, Y: 1)));
        Assert.Equal(["0:-3,4,0,1"], Records(new InputCommand("move", Dx: -3, Dy: 4)));
        // Each scroll step is 120 units: dy -2 gives -240 first, then dx 1 gives 120.
        Assert.Equal(["0:0,0,-240,800", "0:0,0,120,1000"], Records(new InputCommand("scroll", Dx: 1, Dy: -2)));
        Assert.Equal(["1:D,0,0", "1:D,0,2"], Records(new InputCommand("key", Key: "enter")));
        Assert.Empty(Records(new InputCommand("key", Key: "Shift")));
        Assert.Empty(Records(new InputCommand("key", Key: "Nonsense")));
        // The text goes out as code point E9 in the scan field, as a press and then a release with
        // flag 2 added.
        Assert.Equal(["1:0,E9,4", "1:0,E9,6"], Records(new InputCommand("text", Text: "é")));
    }

    private static string[] Records(InputCommand command) => InputInjector.ToInputs(command).Select(input => input.Type == 0
        ? $"0:{input.Data.Mouse.Dx},{input.Data.Mouse.Dy},{(int)input.Data.Mouse.MouseData},{input.Data.Mouse.Flags:X}"
        : $"1:{input.Data.Keyboard.VirtualKey:X},{input.Data.Keyboard.ScanCode:X},{input.Data.Keyboard.Flags:X}").ToArray();
}
