/*
 * Runs the main window of a desktop helper. It captures part of the foreground game window (the
 * one Win32.IsPoeWindow accepts), reads Korean item rows from the image, and shows poe.ninja
 * prices for them in an overlay. MainWindow_Loaded wires everything in order: recognizer,
 * settings, league list, prices, hotkey hooks, gamepad, timers and tray icon. Only after that does
 * _isInitialized let the UI handlers run. Scans can come from the low-level keyboard hook, the
 * gamepad, WM_HOTKEY or the auto-scan timer, and all of them go through ExecuteScanAsync, where
 * _scanLock lets only one run at a time. Each settings change is written back at once as JSON.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Windows.Graphics.Imaging;
using Poe2PriceHelperKR.Capture;
using Poe2PriceHelperKR.Interop;
using Poe2PriceHelperKR.Matcher;
using Poe2PriceHelperKR.Ninja;
using Poe2PriceHelperKR.UI;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;

namespace Poe2PriceHelperKR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Window-message hotkey id; it is released by RegisterCurrentScanHotkey and on close, and
        /// HwndHook compares WM_HOTKEY's wParam against it.
        /// </summary>
        private const int HOTKEY_SCAN_ID = 9001;
        /// <summary>
        /// The league passed here is only a starting value; LoadSettings, the league combo and the
        /// Loaded fallback all overwrite League.
        /// </summary>
        private readonly PoeNinjaClient _ninjaClient = new PoeNinjaClient("Runes of Aldur", null);
        private IntPtr _hwnd = IntPtr.Zero;
        /// <summary>
        /// Stays null if the constructor throws in MainWindow_Loaded; ExecuteScanAsync then logs a
        /// warning and stops before capturing.
        /// </summary>
        private KoreanTextRecognizer? _recognizer;
        private OverlayWindow? _overlay;
        /// <summary>
        /// A single permit: ExecuteScanAsync takes it without waiting, and AutoScanTimer_Tick reads
        /// CurrentCount to skip ticks while a scan holds it.
        /// </summary>
        private readonly SemaphoreSlim _scanLock = new(1, 1);
        /// <summary>
        /// Set as the last step of MainWindow_Loaded; until then the combo, slider and checkbox
        /// handlers return at once, so setting their values during load neither saves settings nor
        /// re-registers the hotkey.
        /// </summary>
        private bool _isInitialized;
        private AppSettings _settings = new();
        private System.Windows.Forms.NotifyIcon? _notifyIcon;
        /// <summary>
        /// These flags each let a repeated failure or empty result reach the log only once; each
        /// one is cleared again on the next success.
        /// </summary>
        private bool _saveSettingsFailureReported;
        private bool _autoScanFailureReported;
        private bool _priceRefreshFailureReported;
        private bool _noTextReported;
        private bool _noPriceReported;
        /// <summary>
        /// Shared by the "no text" and "no price" branches of ExecuteScanAsync, so an auto-scan
        /// hides the overlay only after two failing scans in a row, of either kind.
        /// </summary>
        private int _emptyScanCount;


        // 게임패드, 자동감지 & 전역 키보드 후킹
        private readonly GamepadInput _gamepad = new();
        /// <summary>
        /// DispatcherTimer ticks run on the UI thread, so the tick handlers can touch controls and
        /// _overlay directly.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _autoScanTimer = new();
        private readonly System.Windows.Threading.DispatcherTimer _priceRefreshTimer = new();
        /// <summary>
        /// MinValue makes the first qualifying auto-scan pass the 300 ms cooldown check.
        /// </summary>
        private DateTime _lastAutoScanTime = DateTime.MinValue;
        
        /// <summary>
        /// The delegate is kept in a field so it stays reachable while native code holds the hook
        /// pointer; a delegate held only in a local could be collected and the hook would then call
        /// into freed memory.
        /// </summary>
        private Win32.LowLevelKeyboardProc? _keyboardProc;
        private IntPtr _hookId = IntPtr.Zero;
        
        /// <summary>
        /// Key and modifier that HookCallback compares against; the modifier uses bit 2 for Ctrl
        /// and bit 1 for Alt, as set in RegisterCurrentScanHotkey. A value of 0 is used when a
        /// gamepad hotkey is active.
        /// </summary>
        private uint _currentScanHotkeyVk = 0x71;    // 기본 F2
        private uint _currentScanHotkeyMod = 0;

        public MainWindow()
        {
            InitializeComponent();
            // All setup waits for Loaded because it needs the window handle and the named
            // controls.
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _overlay = new OverlayWindow();
            // Creates the overlay's native window without showing it, so it has a handle before
            // the first scan displays results.
            new WindowInteropHelper(_overlay).EnsureHandle();

            // 1. OCR 엔진 초기화
            string itemsJsonPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "items_ko.json");
            // If no items_ko.json sits next to the executable, fall back to a data folder three
            // directories above the base directory.
            if (!System.IO.File.Exists(itemsJsonPath))
            {
                itemsJsonPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "data", "items_ko.json");
            }
            try
            {
                // A failure here is only logged, and startup continues with _recognizer left null.
                _recognizer = new KoreanTextRecognizer(itemsJsonPath);
                Log("✅ 한글 인식 준비 완료");
            }
            catch (Exception ex)
            {
                Log("⚠️ OCR 엔진 초기화 오류: " + ex.Message);
            }

            // 2. 설정 불러오기
            LoadSettings();

            // 3. 리그 자동 검색 및 목록 불러오기 (poe.ninja)
            var leagues = await _ninjaClient.FetchAvailableLeaguesAsync();
            // Rebuilds the list from the fetched leagues: Content shows the display name and Tag
            // holds the league name, which the handlers read back. The match against the saved
            // league ignores case.
            CmbLeague.Items.Clear();
            ComboBoxItem? selectedLeagueItem = null;
            foreach (var league in leagues)
            {
                var item = new ComboBoxItem { Content = league.DisplayName, Tag = league.Name };
                CmbLeague.Items.Add(item);
                if (string.Equals(league.Name, _settings.League, StringComparison.OrdinalIgnoreCase))
                    selectedLeagueItem = item; // 드롭다운을 저장된 리그로 표시
            }
            if (selectedLeagueItem != null)
            {
                CmbLeague.SelectedItem = selectedLeagueItem;
            }
            else if (CmbLeague.Items.Count > 0)
            {
                // 저장된 리그가 이번 목록에 없으면(리그 종료 등) 표시를 첫 항목으로 맞춰
                // 실제 조회 리그와 표시를 일치시킨다.
                CmbLeague.SelectedIndex = 0;
                // CmbLeague_SelectionChanged returns early while _isInitialized is false, so the
                // fallback league must be copied to settings and the client here by hand.
                if (CmbLeague.SelectedItem is ComboBoxItem firstItem &&
                    firstItem.Tag is string firstLeagueName)
                {
                    _settings.League = firstLeagueName;
                    _ninjaClient.League = firstLeagueName;
                    SaveSettings();
                }
            }

            // 4. 단축키, 오프셋 UI 상태 반영
            SelectHotkeyComboItem(_settings.Hotkey);
            // These controls are set while _isInitialized is still false, so their change handlers
            // skip saving and re-registering.
            SelectAutoHideComboItem(_settings.AutoHideSeconds);
            if (_overlay != null) _overlay.AutoHideSeconds = _settings.AutoHideSeconds;
            UpdateRegionUI();
            SliderOffset.Value = _settings.OverlayXOffset;
            TxtOffsetVal.Text = $"{(_settings.OverlayXOffset >= 0 ? "+" : "")}{_settings.OverlayXOffset}px";

            // 5. 실시간 poe.ninja 시세 데이터 로드
            Log($"🌐 PoE 2 [{_ninjaClient.League}] poe.ninja 실시간 시세 동기화 중...");
            // On failure the client's LastError supplies the reason, and UpdatePriceStatus(false)
            // switches the status line to the estimate notice.
            bool refreshOk = await _ninjaClient.RefreshAsync();
            if (refreshOk)
            {
                Log($"✅ [{_ninjaClient.League}] poe.ninja 실시간 시세 동기화 완료 ({_ninjaClient.PriceCount}개 시세)");
                UpdatePriceStatus(true);
            }
            else
            {
                Log("⚠️ 실시간 시세를 받지 못했습니다: " + (_ninjaClient.LastError ?? "원인 불명"));
                Log("ℹ️ 내장 추정 시세표로 대체합니다. 가격 앞의 '~'는 추정값이라는 표시입니다.");
                UpdatePriceStatus(false);
            }
            // A count of 0 means no Korean names could be mapped to price entries, so every row
            // falls back to an estimate.
            if (_ninjaClient.DictionaryCount == 0)
            {
                Log("⚠️ items_ko.json을 읽지 못해 한글 아이템명을 시세와 연결할 수 없습니다. 모든 가격이 추정값으로 표시됩니다.");
            }

            // 6. 글로벌 핫키 메시지 훅 설정
            _hwnd = new WindowInteropHelper(this).Handle;
            // Routes this window's messages through HwndHook so WM_HOTKEY can start a scan.
            HwndSource.FromHwnd(_hwnd)?.AddHook(HwndHook);
            RegisterCurrentScanHotkey();

            // 게임패드 스캔 요청 이벤트 구독
            _gamepad.ScanRequested += () => Dispatcher.Invoke(() => ExecuteScanAsync());
            _gamepad.DismissRequested += () => Dispatcher.Invoke(() => _overlay?.HideOverlay());

            // 전역 저수준 키보드 훅 설치
            try
            {
                // The field is assigned before the hook is installed so the delegate passed to
                // native code stays referenced.
                _keyboardProc = HookCallback;
                IntPtr hModule = Win32.GetModuleHandle(null);
                // WH_KEYBOARD_LL with thread id 0 sees keystrokes from every application; a
                // failure is only written to the crash log, and scans can still come from the
                // gamepad and the timer.
                _hookId = Win32.SetWindowsHookEx(Win32.WH_KEYBOARD_LL, _keyboardProc, hModule, 0);
            }
            catch (Exception ex)
            {
                App.LogCrash("SetWindowsHookEx", ex);
            }

            // 자동 감지 타이머 초기화
            _autoScanTimer.Interval = TimeSpan.FromMilliseconds(300);
            _autoScanTimer.Tick += AutoScanTimer_Tick;
            ChkAutoScan.IsChecked = _settings.AutoScanEnabled;
            if (_settings.AutoScanEnabled)
            {
                _autoScanTimer.Start();
            }

            // 가격 정보 주기적 새로고침 (30분 간격으로 poe.ninja 갱신)
            _priceRefreshTimer.Interval = TimeSpan.FromMinutes(30);
            _priceRefreshTimer.Tick += PriceRefreshTimer_Tick;
            _priceRefreshTimer.Start();

            // 윈도우 타이틀바 및 트레이 앱 아이콘 설정
            try
            {
                // If the bitmap image is null the title bar keeps its default, but the tray icon
                // is still created with whatever icon came back.
                var (appIcon, bmpImage) = await IconHelper.LoadAppIconAsync();
                if (bmpImage != null)
                {
                    this.Icon = bmpImage;
                }
                SetupTrayIcon(appIcon);
            }
            catch (Exception ex)
            {
                Log("ℹ️ 아이콘 설정 알림: " + ex.Message);
            }

            // From here on, UI change events take effect.
            _isInitialized = true;
        }

        private void SetupTrayIcon(System.Drawing.Icon? appIcon)
        {
            // Falls back to the stock application icon when no app icon was loaded.
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = "POE2 룬 조합 시세 오버레이 - VELVOTRO",
                Icon = appIcon ?? System.Drawing.SystemIcons.Application,
                Visible = true
            };

            var contextMenu = new System.Windows.Forms.ContextMenuStrip();
            var openItem = new System.Windows.Forms.ToolStripMenuItem("열기 (Open)");
            // Opening from the tray menu, a double-click or a left click all end in
            // RestoreFromTray.
            openItem.Click += (s, e) => RestoreFromTray();

            var webItem = new System.Windows.Forms.ToolStripMenuItem("🌐 velvotro.net 바로가기");
            webItem.Click += (s, e) =>
            {
                // Opens a web page in the default browser via the shell; any failure is ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://velvotro.net/", UseShellExecute = true }); } catch { }
            };

            var exitItem = new System.Windows.Forms.ToolStripMenuItem("종료 (Exit)");
            // The icon is hidden and disposed before Shutdown so it is removed from the
            // notification area.
            exitItem.Click += (s, e) =>
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
                System.Windows.Application.Current.Shutdown();
            };

            contextMenu.Items.Add(openItem);
            contextMenu.Items.Add(webItem);
            contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            contextMenu.Items.Add(exitItem);
            _notifyIcon.ContextMenuStrip = contextMenu;

            _notifyIcon.DoubleClick += (s, e) => RestoreFromTray();
            // Only the left button restores the window; the right button is left to the context
            // menu.
            _notifyIcon.Click += (s, e) =>
            {
                if (e is System.Windows.Forms.MouseEventArgs mouseEvent && mouseEvent.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    RestoreFromTray();
                }
            };
        }

        private void RestoreFromTray()
        {
            // Show is needed first because minimizing calls Hide; then the normal state is set and
            // the window is brought to the front.
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // Minimizing hides the window from the taskbar; the hooks, timers and gamepad keep
            // running, as the balloon text says.
            if (WindowState == WindowState.Minimized)
            {
                this.Hide();
                
                if (_notifyIcon != null)
                {
                    string displayName = GetHotkeyDisplayName(_settings.Hotkey);
                    _notifyIcon.ShowBalloonTip(1200, "POE2 룬 조합 시세 오버레이 - VELVOTRO", $"트레이로 숨겼습니다. [{displayName}] 스캔은 계속 동작합니다.", System.Windows.Forms.ToolTipIcon.Info);
                }
            }
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            // Timers stop first so no tick runs against released resources. Then the gamepad, tray
            // icon, hotkey and hook are released, and the overlay window is closed last.
            _autoScanTimer.Stop();
            _priceRefreshTimer.Stop();
            _gamepad.Dispose();
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
            if (_hwnd != IntPtr.Zero)
                Win32.UnregisterHotKey(_hwnd, HOTKEY_SCAN_ID);
            if (_hookId != IntPtr.Zero)
            {
                Win32.UnhookWindowsHookEx(_hookId);
                _hookId = IntPtr.Zero;
            }
            
            _overlay?.Close();
        }

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                // A negative nCode must go straight to CallNextHookEx without being handled.
                if (nCode >= 0)
                {
                    if (wParam == (IntPtr)Win32.WM_KEYDOWN || wParam == (IntPtr)Win32.WM_SYSKEYDOWN)
                    {
                        // lParam points to the low-level keyboard structure, whose first 32-bit
                        // field is the virtual-key code.
                        var vkCode = System.Runtime.InteropServices.Marshal.ReadInt32(lParam);
                        
                        // 1. ESC: 오버레이가 열려 있으면 숨김 (키 입력은 그대로 다음 훅으로 전달)
                        if (vkCode == Win32.VK_ESCAPE)
                        {
                            // The work is posted rather than run inline so the hook returns
                            // quickly; ESC still reaches the foreground application through
                            // CallNextHookEx.
                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                            {
                                try
                                {
                                    if (_overlay != null && _overlay.IsVisible)
                                    {
                                        _overlay.HideOverlay();
                                    }
                                }
                                catch { }
                            }));
                        }
                        // 2. 스캔 단축키: 수정키(Ctrl/Alt)가 일치하고 게임 창이 전면일 때 스캔 실행
                        else if (vkCode == _currentScanHotkeyVk)
                        {
                            // GetKeyState's high bit shows a key held down, and both modifiers
                            // must match exactly. For "CtrlD" (mod 2), Ctrl+D matches, but
                            // Ctrl+Alt+D fails because isAlt is true while expectedAlt is false.
                            // Shift is not checked.
                            bool isCtrl = (Win32.GetKeyState(Win32.VK_CONTROL) & 0x8000) != 0;
                            bool isAlt = (Win32.GetKeyState(Win32.VK_MENU) & 0x8000) != 0;
                            bool expectedCtrl = (_currentScanHotkeyMod & 2u) != 0;
                            bool expectedAlt = (_currentScanHotkeyMod & 1u) != 0;

                            if (isCtrl == expectedCtrl && isAlt == expectedAlt)
                            {
                                var fgHwnd = Win32.GetForegroundWindow();
                                // The scan key fires only while the game window is in front; in
                                // other applications the key is passed on untouched.
                                if (Win32.IsPoeWindow(fgHwnd))
                                {
                                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                                    {
                                        ExecuteScanAsync();
                                    }));
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Every key, handled or not, is passed to the next hook, so no keystroke is swallowed.
            return Win32.CallNextHookEx(_hookId, nCode, wParam, lParam);
        }

        private void RegisterCurrentScanHotkey()
        {
            // The gamepad always gets the current hotkey, even a keyboard one; matching a "Pad_"
            // name is left to it.
            _gamepad.CurrentHotkey = _settings.Hotkey;

            if (_hwnd != IntPtr.Zero)
                Win32.UnregisterHotKey(_hwnd, HOTKEY_SCAN_ID);

            string displayName = GetHotkeyDisplayName(_settings.Hotkey);

            // For a gamepad hotkey, setting the key code to 0 stops HookCallback from matching the
            // old keyboard key.
            if (_settings.Hotkey.StartsWith("Pad_"))
            {
                _currentScanHotkeyVk = 0; // 이전 키보드 단축키로는 더 이상 스캔하지 않음
                TxtStatus.Text = "준비 완료 (게임패드: " + displayName + " 대기 중)";
                TxtFooterShortcut.Text = "단축키: " + displayName + " 시세 스캔  |  ESC 창 최소화";
                Log("🎮 게임패드 [" + displayName + "] 단축키 활성화 완료. 컨트롤러에서 해당 버튼을 누르세요.");
                return;
            }

            // 수정키와 가상 키 코드 매핑
            uint modifiers = 0;
            // Unknown names fall back to F2 with no modifier, both here and in the default case.
            uint vk = 0x71; // 기본 F2

            switch (_settings.Hotkey)
            {
                case "F2": vk = 0x71; break;
                case "F3": vk = 0x72; break;
                case "F4": vk = 0x73; break;
                case "F5": vk = 0x74; break;
                case "F6": vk = 0x75; break;
                case "F7": vk = 0x76; break;
                case "F8": vk = 0x77; break;
                case "F9": vk = 0x78; break;
                case "F10": vk = 0x79; break;
                case "CtrlD":
                    modifiers |= 2; // MOD_CONTROL
                    vk = 0x44; // 'D'
                    break;
                case "CtrlF":
                    modifiers |= 2; // MOD_CONTROL
                    vk = 0x46; // 'F'
                    break;
                case "AltD":
                    modifiers |= 1; // MOD_ALT
                    vk = 0x44; // 'D'
                    break;
                default:
                    vk = 0x71; break;
            }

            // HookCallback reads these two fields on every keystroke, so a new choice takes effect
            // on the next key press.
            _currentScanHotkeyVk = vk;
            _currentScanHotkeyMod = modifiers;

            TxtStatus.Text = $"준비 완료 (단축키: {displayName} 대기 중)";
            TxtFooterShortcut.Text = $"단축키: {displayName} 시세 스캔  |  ESC 창 최소화 / 오버레이 숨김";
            Log($"✅ [{displayName}] 단축키 등록 완료. (게임 창에서만 작동하며, 탐색기 파일 이름 바꾸기 등 윈도우 기본 기능은 100% 정상 작동합니다.)");
        }

        /// <summary>
        /// Unknown names, such as "F5", are shown unchanged.
        /// </summary>
        private static string GetHotkeyDisplayName(string key)
        {
            switch (key)
            {
                case "Pad_R3": return "패드 R3 (오른쪽 스틱)";
                case "CtrlD": return "Ctrl + D";
                case "CtrlF": return "Ctrl + F";
                case "AltD": return "Alt + D";
                default: return key;
            }
        }

        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Any other message is left unhandled and returns zero, so WPF processing continues.
            if (msg == Win32.WM_HOTKEY && wParam.ToInt32() == HOTKEY_SCAN_ID)
            {
                _ = ExecuteScanAsync();
                handled = true;
            }
            return IntPtr.Zero;
        }

        private async Task ExecuteScanAsync(bool isAutoScan = false)
        {
            // With a zero timeout, a scan that arrives while another is running is dropped rather
            // than queued; the finally block releases the permit on every path after this point.
            if (!await _scanLock.WaitAsync(0))
                return;

            try
            {
                var fgHwnd = Win32.GetForegroundWindow();
                // This check is repeated here because the gamepad and WM_HOTKEY paths do not check
                // the foreground window themselves.
                if (!Win32.IsPoeWindow(fgHwnd))
                {
                    return;
                }

            // The capture is taken from the window FindPoeWindow returns, which may differ from
            // fgHwnd.
            IntPtr targetHwnd = Win32.FindPoeWindow();

            if (_recognizer == null)
            {
                Log("⚠️ OCR 엔진이 초기화되지 않았습니다.");
                return;
            }

            Log("📸 화면 캡처 및 룬 조합창 스캔 중...");

            // 사용자가 직접 지정한 스캔 영역(캘리브레이션)이 있으면 그 영역만 캡처해
            // 룬 조합 윈도우와 다른 UI(미니맵 등)가 섞이는 일을 막는다.
            bool useManualRegion = _settings.RegionWidth > 50 && _settings.RegionHeight > 50;

            // 실제 스캔 기준이 되는 게임 창 영역을 먼저 구해 둔다.
            Win32.RECT gameCaptureRect = GameCapture.ResolveCaptureRect(
                targetHwnd,
                _settings.RegionX,
                _settings.RegionY,
                _settings.RegionWidth,
                _settings.RegionHeight);

            // A manual region needs both sides over 50 px and is captured whole. Otherwise only
            // the left 55% of the game rect is captured; a 2560 px wide window gives 1408 px, and
            // Math.Max keeps at least 1 px.
            using var fullBitmap = useManualRegion
                ? GameCapture.CaptureSubRegion(gameCaptureRect, 0, 0, gameCaptureRect.Width, gameCaptureRect.Height)
                : GameCapture.CaptureSubRegion(
                    gameCaptureRect,
                    0,
                    0,
                    Math.Max(1, (int)(gameCaptureRect.Width * 0.55)),
                    gameCaptureRect.Height);

            if (fullBitmap == null)
            {
                Log("⚠️ 화면 캡처 실패");
                return;
            }

            // 캡처 비트맵을 SoftwareBitmap으로 변환
            SoftwareBitmap? softwareBitmap = await GameCapture.ToSoftwareBitmapAsync(fullBitmap);
            // Returning here still releases the lock in finally and disposes fullBitmap through
            // its using.
            if (softwareBitmap == null)
            {
                Log("⚠️ 비트맵 변환 실패");
                return;
            }

            // Disposes the converted bitmap once recognition and display are done.
            using (softwareBitmap)
            {
                // GetWindowRect는 화면의 실제 물리 픽셀 크기를 반환하므로 PrimaryScreen 대신 직접 호출 (논리 픽셀 차이 보정)
                int screenHeight = Win32.GetWindowRect(targetHwnd, out var wRect) && wRect.Height > 100
                    ? wRect.Height
                    : (int)SystemParameters.PrimaryScreenHeight;

                // The capture origin, manual flag, window height and width are passed along,
                // presumably so the recognizer can work in screen coordinates for the region it
                // was given.
                var recognizedItems = await _recognizer.RecognizeAsync(softwareBitmap, gameCaptureRect.Left, gameCaptureRect.Top, useManualRegion, screenHeight, gameCaptureRect.Width);

                // An empty result counts toward _emptyScanCount. A manual scan (isAutoScan false)
                // hides the overlay at once, while an auto-scan waits for a second empty result in
                // a row.
                if (recognizedItems.Count == 0)
                {
                    _emptyScanCount++;
                    // 수동 스캔은 즉시, 자동 감지는 연속 2회 실패 시에만(책 페이지 넘김 등 일시 프레임 보호) 안내
                    if (_emptyScanCount >= 2 || !isAutoScan)
                    {
                        if (!_noTextReported)
                        {
                            _noTextReported = true;
                            Log("ℹ️ 화면에서 조합창 텍스트를 감지하지 못했습니다.");
                        }
                        _overlay?.HideOverlay();
                    }
                    return;
                }

                // Finding text resets the counter and lets a later "no text" message be logged
                // again.
                _emptyScanCount = 0;
                _noTextReported = false;
                Log($"보상 {recognizedItems.Count}줄 인식 (기준 리그: {_ninjaClient.League})");

                // 시세는 여기서 한 번만 계산한다.
                var resolvedPrices = new Dictionary<RecognizedItemRow, PriceInfo>();
                // Each row is priced once here, and DisplayResults later reads the same PriceInfo
                // back from the dictionary.
                int pricedCount = 0;
                foreach (var item in recognizedItems)
                {
                    var pi = _ninjaClient.GetPrice(item.ItemNameKo, item.Count, item.Level);
                    resolvedPrices[item] = pi;
                    // A row counts as priced only if its ExaltedValue is positive and it shows
                    // something other than "-".
                    if (pi.ExaltedValue > 0 && pi.FormattedPrice != "-")
                        pricedCount++;
                    App.LogDebug($"  • {item.Count}x {item.ItemNameKo}{(item.Level.HasValue ? $" ({item.Level}Lv)" : "")} ➔ {pi.FormattedPrice}");
                }

                // Rows that yield no usable price follow the same two-in-a-row rule as empty text,
                // using the same counter.
                if (pricedCount == 0)
                {
                    _emptyScanCount++;
                    if (_emptyScanCount >= 2 || !isAutoScan)
                    {
                        if (!_noPriceReported)
                        {
                            _noPriceReported = true;
                            Log($"ℹ️ {recognizedItems.Count}줄을 읽었지만 시세를 찾지 못했습니다. 아이템명 인식이나 시세 동기화를 확인하세요.");
                        }
                        _overlay?.HideOverlay();
                    }
                    return;
                }
                _emptyScanCount = 0;
                _noPriceReported = false;

                // 수동 영역 지정 시: 영역 우측 끝, 자동 감지 시: 캡처 영역 왼쪽에서 높이의 53.5% 지점
                int overlayAnchorX;
                // This branch tests only the width. In auto mode with a rect at Left 0 and Height
                // 1080, the anchor is 0 + (int)(1080 × 0.535) = 577.
                if (_settings.RegionWidth > 50)
                {
                    overlayAnchorX = _settings.RegionX + _settings.RegionWidth;
                }
                else
                {
                    overlayAnchorX = gameCaptureRect.Left + (int)(gameCaptureRect.Height * 0.535);
                }


                // The lambda returns the price computed above for each row, and the user's X
                // offset is applied on top of the anchor.
                _overlay?.DisplayResults(recognizedItems, item => resolvedPrices[item], overlayAnchorX, _settings.OverlayXOffset, isAutoScan);
            }
            }
            catch (Exception ex)
            {
                // Exceptions are caught here because callers such as HwndHook and the gamepad
                // handlers never await this task.
                Log("⚠️ 스캔 중 오류가 발생해 이번 스캔을 건너뜁니다: " + ex.Message);
                App.LogDebug($"[Scan] ExecuteScanAsync failed: {ex}");
            }
            finally
            {
                // The release sits in finally so an exception or early return cannot leave
                // scanning blocked for good.
                _scanLock.Release();
            }
        }

        private void BtnCalibrateRegion_Click(object sender, RoutedEventArgs e)
        {
            // The selected rectangle is saved and the region label refreshed as soon as the
            // overlay reports it; scans read it from _settings the next time they run.
            var calibration = new CalibrationOverlay();
            calibration.RegionSelected += (x, y, w, h) =>
            {
                _settings.RegionX = x;
                _settings.RegionY = y;
                _settings.RegionWidth = w;
                _settings.RegionHeight = h;
                SaveSettings();
                UpdateRegionUI();
                Log($"📐 스캔 영역 지정 완료: [X:{x}, Y:{y}, W:{w}, H:{h}]");
            };
            calibration.Show();
        }

        private void BtnResetRegion_Click(object sender, RoutedEventArgs e)
        {
            // Zero width and height fail the "> 50" tests, which puts capture, sampling and the
            // overlay anchor back into auto mode.
            _settings.RegionX = 0;
            _settings.RegionY = 0;
            _settings.RegionWidth = 0;
            _settings.RegionHeight = 0;
            SaveSettings();
            UpdateRegionUI();
            Log("🔄 스캔 영역 초기화: 자동 감지 모드로 복원됨");
        }

        private void SliderOffset_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skipped during load, when the slider is set from saved settings.
            if (!_isInitialized) return;
            _settings.OverlayXOffset = (int)SliderOffset.Value;
            TxtOffsetVal.Text = $"{(_settings.OverlayXOffset >= 0 ? "+" : "")}{_settings.OverlayXOffset}px";
            SaveSettings();
        }

        private void CmbHotkey_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            // The Tag holds the internal hotkey name ("F3", "CtrlD", "Pad_R3" and so on) that
            // RegisterCurrentScanHotkey maps to keys.
            if (CmbHotkey.SelectedItem is ComboBoxItem item && item.Tag is string hotkey)
            {
                _settings.Hotkey = hotkey;
                SaveSettings();
                RegisterCurrentScanHotkey();
            }
        }

        private void CmbAutoHide_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            // Tags that do not parse as integers are ignored; 0 turns auto-hide off, as the log
            // message says.
            if (CmbAutoHide.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out int seconds))
            {
                _settings.AutoHideSeconds = seconds;
                if (_overlay != null) _overlay.AutoHideSeconds = seconds;
                SaveSettings();
                Log(seconds > 0 ? $"⏱️ 오버레이 자동 숨김 시간 설정: {seconds}초" : "⏱️ 오버레이 자동 숨김 꺼짐 (ESC로 수동 닫기)");
            }
        }

        private void ChkAutoScan_Changed(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            // A null IsChecked counts as off.
            _settings.AutoScanEnabled = ChkAutoScan.IsChecked == true;
            SaveSettings();
            string hotkeyName = GetHotkeyDisplayName(_settings.Hotkey);
            if (_settings.AutoScanEnabled)
            {
                _autoScanTimer.Start();
                Log($"⚡ 자동 감지 켜짐 — 책자를 펼치면 시세가 표시됩니다. [{hotkeyName}] 키도 그대로 쓸 수 있습니다.");
            }
            else
            {
                _autoScanTimer.Stop();
                Log($"자동 감지 꺼짐 — 이제 [{hotkeyName}] 키를 눌러야 시세가 뜹니다.");
            }
        }

        private async void AutoScanTimer_Tick(object? sender, EventArgs e)
        {
            // Ticks are skipped while a scan holds _scanLock, so sampling never overlaps an OCR
            // pass.
            if (!_settings.AutoScanEnabled || !_isInitialized) return;
            if (_scanLock.CurrentCount == 0) return; // 스캔 중이면 건너뛰기

            // PoE 2 창이 전면에 있을 때만 자동 감지
            IntPtr fgHwnd = Win32.GetForegroundWindow();
            // Switching away from the game hides any visible overlay.
            if (!Win32.IsPoeWindow(fgHwnd))
            {
                // PoE 창이 아니면 오버레이 숨김
                if (_overlay != null && _overlay.IsVisible)
                    _overlay.HideOverlay();
                return;
            }

            // 300ms마다 픽셀 색상 샘플링 (CPU 부하 최소화)
            try
            {
                // Game rects smaller than 400×300 are skipped, so the sampling steps below always
                // cover a usable area.
                Win32.RECT rect = GameCapture.ResolveCaptureRect(
                    fgHwnd, _settings.RegionX, _settings.RegionY, _settings.RegionWidth, _settings.RegionHeight);
                if (rect.Width < 400 || rect.Height < 300) return;

                // 책자가 열려 있는 영역을 샘플링 (수동 영역 지정 시: 지정된 영역의 중앙 20~80%, 자동 감지 시: 왼쪽 상단 15~55% 영역)
                int regionLeft, regionRight, regionTop, regionBottom;
                // For a 1920×1080 auto-mode rect this gives x 76–537 and y 162–594; in manual mode
                // it is the middle 60% of each side of the region.
                if (_settings.RegionWidth > 50 && _settings.RegionHeight > 50)
                {
                    regionLeft = (int)(rect.Width * 0.20);
                    regionRight = (int)(rect.Width * 0.80);
                    regionTop = (int)(rect.Height * 0.20);
                    regionBottom = (int)(rect.Height * 0.80);
                }
                else
                {
                    regionLeft = (int)(rect.Width * 0.04);
                    regionRight = (int)(rect.Width * 0.28);
                    regionTop = (int)(rect.Height * 0.15);
                    regionBottom = (int)(rect.Height * 0.55);
                }

                // Continuing that example: stepX = max(10, 461/16) = 28 and stepY = max(10,
                // 432/20) = 21, which gives 17 columns × 21 rows = 357 samples.
                int stepX = Math.Max(10, (regionRight - regionLeft) / 16);
                int stepY = Math.Max(10, (regionBottom - regionTop) / 20);

                // Only the sampling window is captured, so the loops below subtract regionLeft and
                // regionTop to get coordinates inside the bitmap.
                using var bitmap = GameCapture.CaptureSubRegion(rect, regionLeft, regionTop, regionRight - regionLeft, regionBottom - regionTop);
                if (bitmap == null) return;

                // 책자 배경색(갈색 계열) 픽셀 비율 계산
                int bookPixels = 0;
                int totalSamples = 0;
                var bmpData = bitmap.LockBits(
                    new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    int stride = bmpData.Stride;
                    // Copying the locked rows into a managed array lets the loops index pixels
                    // without unsafe code; rows are stride bytes apart.
                    byte[] pixels = new byte[stride * bitmap.Height];
                    System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, pixels, 0, pixels.Length);
                    for (int y = regionTop; y < regionBottom; y += stepY)
                    {
                        int ly = y - regionTop;
                        if (ly < 0 || ly >= bitmap.Height) continue;
                        for (int x = regionLeft; x < regionRight; x += stepX)
                        {
                            int lx = x - regionLeft;
                            if (lx < 0 || lx >= bitmap.Width) continue;
                            // Format32bppArgb is stored in memory as B, G, R, A, so the three
                            // bytes at this offset are blue, green and red.
                            int offset = ly * stride + lx * 4;
                            byte b = pixels[offset];
                            byte g = pixels[offset + 1];
                            byte r = pixels[offset + 2];
                            // The pixel must be warm and brownish, with red above green and
                            // clearly above blue. For example R 120, G 90, B 60 passes, since r−g
                            // is 30 and r−b is 60, within 12–120.
                            if (r >= 70 && g >= 50 && b >= 30 && r - g >= 4 && r - b >= 12 && r - b <= 120)
                                bookPixels++;
                            totalSamples++;
                        }
                    }
                }
                finally
                {
                    bitmap.UnlockBits(bmpData);
                }

                // 30% 이상 책자 배경색 감지 시 자동 OCR 실행
                double ratio = (double)bookPixels / totalSamples;
                // With the 357 samples above, at least 108 must match. If totalSamples is below
                // 20, including 0, the && stops the test before the ratio is used.
                if (totalSamples >= 20 && ratio >= 0.30)
                {
                    // 300ms 쿨다운
                    if ((DateTime.UtcNow - _lastAutoScanTime).TotalMilliseconds < 300)
                        return;
                    
                    _lastAutoScanTime = DateTime.UtcNow;
                    await ExecuteScanAsync(true);
                    // A scan that completes clears the flag, so a later tick failure is logged
                    // again.
                    _autoScanFailureReported = false;
                }
                else
                {
                    // 책자 배경색이 사라졌으면 오버레이 숨김
                    if (_overlay != null && _overlay.IsVisible)
                        _overlay.HideOverlay();
                }
            }
            catch (Exception ex)
            {
                // The full exception always goes to the debug log, but the main window shows it
                // only once until a scan clears the flag.
                App.LogDebug($"[AutoScan] tick failed: {ex}");
                if (!_autoScanFailureReported)
                {
                    _autoScanFailureReported = true;
                    Log("⚠️ 자동 감지 중 오류: " + ex.Message);
                }
            }
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // 메인 윈도우 포커스 상태에서 ESC를 누르면 트레이로 최소화
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Minimizing triggers OnStateChanged, which hides the window to the tray.
                this.WindowState = WindowState.Minimized;
                e.Handled = true;
            }
        }

        private async void CmbLeague_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            // Also runs when the Loaded fallback or LoadSettings changes the selection after
            // initialization.
            if (CmbLeague.SelectedItem is ComboBoxItem item && item.Tag is string league)
            {
                try
                {
                    // 호출 시점에 읽은 league를 끝까지 쓴다 —
                    // await 이후에 CmbLeague.SelectedItem을 다시 읽으면 조회 중 다른 리그로
                    // 바꾼 경우 엉뚱한 이름이 설정에 기록되는 경쟁 상태가 생긴다.
                    _ninjaClient.League = league;
                    _settings.League = league;
                    SaveSettings();

                    Log($"🔄 PoE 2 리그 변경: [{league}] - poe.ninja 시세 동기화 중...");
                    // force: true makes the client fetch again for the new league; the result
                    // updates the status line either way.
                    bool success = await _ninjaClient.RefreshAsync(force: true);
                    Log(success
                        ? $"✅ [{league}] 실시간 시세 동기화 완료"
                        : $"ℹ️ [{league}] 시세 동기화 실패: " + (_ninjaClient.LastError ?? "원인 불명"));
                    UpdatePriceStatus(success);
                }
                catch (Exception ex)
                {
                    Log("⚠️ 리그 변경 처리 실패: " + ex.Message);
                    App.LogDebug($"[UI] CmbLeague_SelectionChanged failed: {ex}");
                }
            }
        }

        private async void BtnRefreshPrices_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log($"🔄 [{_ninjaClient.League}] poe.ninja 실시간 시세 갱신 중...");
                bool success = await _ninjaClient.RefreshAsync(force: true);
                Log(success
                    ? "✅ 시세 갱신 성공"
                    : "⚠️ 시세 갱신 실패: " + (_ninjaClient.LastError ?? "원인 불명"));
                UpdatePriceStatus(success);
            }
            catch (Exception ex)
            {
                Log("⚠️ 시세 갱신 실패: " + ex.Message);
                App.LogDebug($"[UI] BtnRefreshPrices_Click failed: {ex}");
            }
        }

        private async void PriceRefreshTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // Forced on each tick, so the 30-minute cadence does not depend on the client's
                // own freshness rules.
                bool success = await _ninjaClient.RefreshAsync(force: true);
                if (success)
                {
                    Log($"🔄 [30분 자동 동기화] [{_ninjaClient.League}] poe.ninja 최신 시세 갱신 완료");
                    _priceRefreshFailureReported = false;
                    UpdatePriceStatus(true);
                }
                else
                {
                    App.LogDebug("[PriceRefresh] failed: " + (_ninjaClient.LastError ?? "unknown"));
                    // While refreshes keep failing, the earlier prices remain in use and the
                    // warning appears only once until a refresh succeeds.
                    if (!_priceRefreshFailureReported)
                    {
                        _priceRefreshFailureReported = true;
                        Log("⚠️ [30분 자동 동기화] 실패, 이전 시세를 계속 사용합니다: " + (_ninjaClient.LastError ?? "원인 불명"));
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogDebug($"[PriceRefresh] tick failed: {ex}");
                if (!_priceRefreshFailureReported)
                {
                    _priceRefreshFailureReported = true;
                    Log("⚠️ [30분 자동 동기화] 오류: " + ex.Message);
                }
            }
        }

        private void UpdatePriceStatus(bool live)
        {
            // Invoke lets this run from any thread; the count and time shown are read at the
            // moment of the call.
            Dispatcher.Invoke(() =>
            {
                if (live)
                {
                    TxtSubStatus.Text = $"poe.ninja 시세 {_ninjaClient.PriceCount}개 · {DateTime.Now:HH:mm} 기준";
                    TxtSubStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#64748B")!;
                }
                else
                {
                    TxtSubStatus.Text = "실시간 시세 없음 — 가격 앞의 '~'는 추정값입니다";
                    TxtSubStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FCD34D")!;
                }
            });
        }

        private void UpdateRegionUI()
        {
            // Uses the same "both sides over 50 px" test as ExecuteScanAsync, so the label matches
            // the capture mode.
            if (_settings.RegionWidth > 50 && _settings.RegionHeight > 50)
            {
                TxtRegionStatus.Text = $"영역: {_settings.RegionWidth}×{_settings.RegionHeight}px";
                TxtRegionStatus.ToolTip = $"지정한 영역만 스캔합니다 ({_settings.RegionWidth} × {_settings.RegionHeight}px). [초기화]를 누르면 전체 화면 자동 탐색으로 돌아갑니다.";
                TxtRegionStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#4ADE80")!;
            }
            else
            {
                TxtRegionStatus.Text = "영역: 전체 화면 자동";
                TxtRegionStatus.ToolTip = "책자 위치를 화면에서 자동으로 찾습니다. [스캔 영역 지정]으로 위치를 고정할 수 있습니다.";
                TxtRegionStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#94A3B8")!;
            }
        }

        private void SelectHotkeyComboItem(string hotkey)
        {
            // Tags are compared without regard to case; if none matches, the current selection is
            // left as it is.
            foreach (ComboBoxItem item in CmbHotkey.Items)
            {
                if (string.Equals(item.Tag?.ToString(), hotkey, StringComparison.OrdinalIgnoreCase))
                {
                    CmbHotkey.SelectedItem = item;
                    break;
                }
            }
        }

        private void SelectAutoHideComboItem(int seconds)
        {
            foreach (ComboBoxItem item in CmbAutoHide.Items)
            {
                // Tags that do not parse as integers are skipped; with no match the selection
                // stays unchanged.
                if (int.TryParse(item.Tag?.ToString(), out int val) && val == seconds)
                {
                    CmbAutoHide.SelectedItem = item;
                    break;
                }
            }
        }

        private static string GetAppDataSettingsPath()
        {
            // Builds a fixed subfolder of the roaming application-data folder, creating it if
            // needed, so every caller can write the file without further checks.
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "velvotro");
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "settings.json");
        }

        private void LoadSettings()
        {
            try
            {
                string settingsPath = GetAppDataSettingsPath();
                string localPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

                // A settings.json next to the executable is copied over once when the app-data
                // copy does not exist yet; a failed copy simply leaves the local file to be read.
                if (!System.IO.File.Exists(settingsPath) && System.IO.File.Exists(localPath))
                {
                     try { System.IO.File.Copy(localPath, settingsPath, true); } catch { }
                }

                // The app-data copy wins when both files exist; if neither exists, the defaults
                // from field initialization remain.
                string readPath = System.IO.File.Exists(settingsPath) ? settingsPath : localPath;
                if (System.IO.File.Exists(readPath))
                {
                    string json = System.IO.File.ReadAllText(readPath);
                    var loaded = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json);
                    // A JSON "null" gives null and keeps the defaults; bad JSON throws and is
                    // reported by the catch.
                    if (loaded != null)
                    {
                        _settings = loaded;
                        _ninjaClient.League = _settings.League;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("⚠️ 설정 불러오기 실패, 기본값으로 시작합니다: " + ex.Message);
                App.LogDebug($"[Settings] load failed: {ex}");
            }
        }

        private void SaveSettings()
        {
            try
            {
                string settingsPath = GetAppDataSettingsPath();
                // Always writes to the app-data path, never to the file next to the executable.
                string json = System.Text.Json.JsonSerializer.Serialize(_settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                System.IO.File.WriteAllText(settingsPath, json);
                // Clearing the flag after a success means a later save failure is shown again.
                _saveSettingsFailureReported = false;
            }
            catch (Exception ex)
            {
                App.LogDebug($"[Settings] save failed: {ex}");
                if (!_saveSettingsFailureReported)
                {
                    _saveSettingsFailureReported = true;
                    Log("⚠️ 설정 저장 실패 — 변경사항이 다음 실행에 유지되지 않습니다: " + ex.Message);
                }
            }
        }

        private void Log(string message)
        {
            // Every message reaches the debug log, whatever its prefix and whatever thread calls.
            App.LogDebug(message);
            // 진단 로그에는 모든 이벤트를 남기고, 메인 창의 로그 영역에는
            // 경고(⚠️)·오류(❌)·안내(ℹ️, 시세 실패 사유 등 사용자가 봐야 원인 파악 가능한 메시지)만 표시한다.
            if (!message.StartsWith("⚠️") && !message.StartsWith("❌") && !message.StartsWith("ℹ️"))
                return;
            // Invoke marshals to the UI thread and waits until the line is appended, so Log can be
            // called from background continuations.
            Dispatcher.Invoke(() =>
            {
                string time = DateTime.Now.ToString("HH:mm:ss");
                TxtLog.AppendText($"[{time}] {message}\n");
                LogScrollViewer.ScrollToEnd();
            });
        }

        private void VelvoTroLink_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens a web page in the default browser through the shell; failures are ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://velvotro.net/",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private void BtnDonate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same pattern as the link above: shell-open the page and ignore any error.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://buymeacoffee.com/velvotro?utm_campaign=desktop_helper&utm_content=ko_KR&utm_medium=app_button&utm_source=velvotro_app",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
    }
}
