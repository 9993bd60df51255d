/*
 * Polls XInput on a background task and turns controller button presses into two events:
 * ScanRequested when the right stick is clicked while CurrentHotkey is "Pad_R3", and
 * DismissRequested when B or Back is newly pressed. The constructor starts the loop at once. Each
 * pass reads the first controller slot that answers, hands its gamepad state to ProcessState, then
 * sleeps briefly or longer depending on whether a controller was found. ProcessState compares each
 * sample with the previous button mask so that only press edges fire, and Dispose cancels the
 * loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Poe2PriceHelperKR.Interop;

/// <summary>
/// Xbox controller input detector.
/// Polls XInput to catch the R3 scan hotkey and the B / Back button to close the overlay.
/// </summary>
public class GamepadInput : IDisposable
{
    // XInput constants
    private const int XUSER_MAX_COUNT = 4;

    /// <summary>
    /// Both events are raised on the thread-pool thread running the poll loop, not on the thread
    /// that created this object.
    /// </summary>
    public event Action? ScanRequested;
    public event Action? DismissRequested;

    private readonly CancellationTokenSource _cts = new();
    private readonly Task _pollTask;

    /// <summary>
    /// Button mask from the last processed sample; comparing against it turns a held button into a
    /// single press edge.
    /// </summary>
    private ushort _prevButtons = 0;
    /// <summary>
    /// Time of the last ScanRequested, used for the 350 ms debounce; MinValue lets the first press
    /// through.
    /// </summary>
    private DateTime _lastTriggerTime = DateTime.MinValue;
    private bool _prevLtPressed = false;

    /// <summary>
    /// Only the exact value "Pad_R3" enables controller scan detection; any other string leaves R3
    /// ignored here.
    /// </summary>
    public string CurrentHotkey { get; set; } = "F2";

    public GamepadInput()
    {
        _pollTask = Task.Run(() => PollLoopAsync(_cts.Token));
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            bool physicallyConnected = false;

            // Stops at the first slot from 0 to 3 that reports success, so with several
            // controllers only the lowest-numbered one is read.
            for (int i = 0; i < XUSER_MAX_COUNT; i++)
            {
                if (GetState(i, out var state) == 0) // ERROR_SUCCESS = 0
                {
                    physicallyConnected = true;
                    ProcessState(state.Gamepad);
                    break;
                }
            }

            // 35 ms keeps presses responsive while a controller answers; 1.5 s lowers polling cost
            // while none is connected.
            int delayMs = physicallyConnected ? 35 : 1500;
            try
            {
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Dispose cancels the token, which makes the delay throw, and the loop ends here.
                break;
            }
        }
    }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState", CallingConvention = CallingConvention.StdCall)]
    private static extern int XInputGetState14(int dwUserIndex, out XINPUT_STATE pState);

    [DllImport("xinput1_3.dll", EntryPoint = "XInputGetState", CallingConvention = CallingConvention.StdCall)]
    private static extern int XInputGetState13(int dwUserIndex, out XINPUT_STATE pState);

    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState", CallingConvention = CallingConvention.StdCall)]
    private static extern int XInputGetState910(int dwUserIndex, out XINPUT_STATE pState);

    /// <summary>
    /// Tries the three XInput DLLs in order, newest first; a load or entry-point failure throws and
    /// falls through to the next one. Returns -1 with a default state when none can be called, and
    /// the same order is retried on every call.
    /// </summary>
    private static int GetState(int userIndex, out XINPUT_STATE state)
    {
        try { return XInputGetState14(userIndex, out state); } catch { }
        try { return XInputGetState13(userIndex, out state); } catch { }
        try { return XInputGetState910(userIndex, out state); } catch { }

        state = default;
        return -1;
    }

    /// <summary>
    /// Field order matches the native XInput structure so the out parameter can fill it directly.
    /// </summary>
    public struct XINPUT_STATE
    {
        public uint dwPacketNumber;
        public XINPUT_GAMEPAD Gamepad;
    }

    public struct XINPUT_GAMEPAD
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    public const ushort XINPUT_GAMEPAD_DPAD_UP = 0x0001;
    public const ushort XINPUT_GAMEPAD_DPAD_DOWN = 0x0002;
    public const ushort XINPUT_GAMEPAD_DPAD_LEFT = 0x0004;
    public const ushort XINPUT_GAMEPAD_DPAD_RIGHT = 0x0008;
    public const ushort XINPUT_GAMEPAD_START = 0x0010;
    public const ushort XINPUT_GAMEPAD_BACK = 0x0020;
    public const ushort XINPUT_GAMEPAD_LEFT_THUMB = 0x0040;
    public const ushort XINPUT_GAMEPAD_RIGHT_THUMB = 0x0080;
    public const ushort XINPUT_GAMEPAD_LEFT_SHOULDER = 0x0100;
    public const ushort XINPUT_GAMEPAD_RIGHT_SHOULDER = 0x0200;
    public const ushort XINPUT_GAMEPAD_A = 0x1000;
    public const ushort XINPUT_GAMEPAD_B = 0x2000;
    public const ushort XINPUT_GAMEPAD_X = 0x4000;
    public const ushort XINPUT_GAMEPAD_Y = 0x8000;

    private void ProcessState(XINPUT_GAMEPAD gp)
    {
        // The trigger ranges from 0 to 255; above 40 counts as held, and while it is held B/Back
        // presses do not dismiss.
        bool ltPressed = gp.bLeftTrigger > 40; // Standard threshold
        ushort buttons = gp.wButtons;

        // A. R3 Hotkey Detection
        bool scanPressed = false;
        if (CurrentHotkey == "Pad_R3")
        {
            bool r3 = (buttons & XINPUT_GAMEPAD_RIGHT_THUMB) != 0;
            bool prevR3 = (_prevButtons & XINPUT_GAMEPAD_RIGHT_THUMB) != 0;
            // Rising edge only: true just on the sample where R3 goes from up to down.
            scanPressed = r3 && !prevR3;
        }

        if (scanPressed)
        {
            // A press less than 350 ms after the previous scan is dropped.
            if ((DateTime.UtcNow - _lastTriggerTime).TotalMilliseconds > 350)
            {
                _lastTriggerTime = DateTime.UtcNow;
                ScanRequested?.Invoke();
            }
        }

        // B. Dismiss (B or Back Button) detection
        if (!ltPressed)
        {
            // The two buttons share one mask, so pressing one while the other is already down does
            // not fire again.
            bool dismissDown = (buttons & (XINPUT_GAMEPAD_B | XINPUT_GAMEPAD_BACK)) != 0;
            bool prevDismissDown = (_prevButtons & (XINPUT_GAMEPAD_B | XINPUT_GAMEPAD_BACK)) != 0;

            if (dismissDown && !prevDismissDown)
            {
                DismissRequested?.Invoke();
            }
        }

        // Updated on every sample regardless of hotkey, so switching to Pad_R3 while R3 is held
        // fires only after R3 is released and pressed again.
        _prevButtons = buttons;
        _prevLtPressed = ltPressed;
    }

    public void Dispose()
    {
        try
        {
            // The loop stops at its next delay; any exception here is swallowed so Dispose does
            // not throw.
            _cts.Cancel();
            _cts.Dispose();
        }
        catch { }
    }
}
