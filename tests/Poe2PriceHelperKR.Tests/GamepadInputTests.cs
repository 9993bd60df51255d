using System.Runtime.InteropServices;
using System.Threading;
using Poe2PriceHelperKR.Interop;
using Xunit;

namespace Poe2PriceHelperKR.Tests;

/// <summary>
/// Drives GamepadInput through the XInput stand-in (stubs/xinput), which answers for pad 0.
/// </summary>
public class GamepadInputTests
{
    private const ushort R3 = GamepadInput.XINPUT_GAMEPAD_RIGHT_THUMB;
    private const ushort B = GamepadInput.XINPUT_GAMEPAD_B;
    private const ushort Back = GamepadInput.XINPUT_GAMEPAD_BACK;
    /// <summary>
    /// Raised is how long to wait for an event that must fire, in milliseconds. Quiet is how long
    /// an event must stay absent.
    /// </summary>
    private const int Raised = 3000, Quiet = 400;

    [DllImport("xinput1_4.dll")]
    private static extern void XInputStubSetState(ushort buttons, byte leftTrigger);

    /// <summary>
    /// Semaphores count events raised from the pad's polling, so each Wait consumes exactly one
    /// event.
    /// </summary>
    private readonly SemaphoreSlim _scans = new(0);
    private readonly SemaphoreSlim _dismisses = new(0);

    private GamepadInput NewPad(string hotkey)
    {
        // The stub is cleared before the pad starts, so buttons left held by another test are not
        // read as a new press.
        XInputStubSetState(0, 0);
        var pad = new GamepadInput { CurrentHotkey = hotkey };
        pad.ScanRequested += () => _scans.Release();
        pad.DismissRequested += () => _dismisses.Release();
        return pad;
    }

    [Fact]
    public void PadR3_ScansOncePerPress_AndBDismisses()
    {
        using var pad = NewPad("Pad_R3");

        XInputStubSetState(R3, 0);
        Assert.True(_scans.Wait(Raised));
        // 누르고 있는 동안에는 다시 스캔하지 않는다
        Assert.False(_scans.Wait(Quiet));

        XInputStubSetState(B, 0);
        Assert.True(_dismisses.Wait(Raised));
        // Pressing B dismissed without queuing another scan.
        Assert.Equal(0, _scans.CurrentCount);
    }

    [Fact]
    public void KeyboardHotkey_IgnoresR3_AndHeldLeftTriggerBlocksDismiss()
    {
        using var pad = NewPad("F2");

        XInputStubSetState(R3, 0);
        Assert.False(_scans.Wait(Quiet));

        // With the left trigger at 200, neither B nor Back dismisses.
        XInputStubSetState(B, 200);
        Assert.False(_dismisses.Wait(Quiet));
        XInputStubSetState(0, 200);
        Assert.False(_dismisses.Wait(Quiet));
        XInputStubSetState(Back, 200);
        Assert.False(_dismisses.Wait(Quiet));

        // LT를 놓은 뒤 새로 누른 B는 닫기로 읽힌다 (패드가 실제로 읽히고 있음을 확인)
        XInputStubSetState(0, 0);
        // Releasing the trigger alone does not dismiss.
        Assert.False(_dismisses.Wait(Quiet));
        XInputStubSetState(B, 0);
        Assert.True(_dismisses.Wait(Raised));
    }
}
