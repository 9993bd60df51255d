/*
 * Draws price badges beside recognised item rows on a window that is handed to
 * Win32.SetClickThrough. DisplayResults pairs each row with a price from the caller's resolver and
 * keeps the rows with a usable price. It compares a text signature with the last render and skips
 * the rebuild when nothing changed; otherwise it turns each row's physical screen position into
 * logical canvas coordinates and adds a badge from CreatePriceBadge. HideOverlay clears the canvas
 * and the signature, and a DispatcherTimer calls it after manual scans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Poe2PriceHelperKR.Interop;
using Poe2PriceHelperKR.Matcher;
using Poe2PriceHelperKR.Ninja;

namespace Poe2PriceHelperKR.UI
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// DisplayResults and HideOverlay both stop this timer, and it is started only after manual
        /// scans.
        /// </summary>
        private readonly DispatcherTimer _autoHideTimer;
        private double _dpiScaleX = 1.0;
        private double _dpiScaleY = 1.0;
        /// <summary>
        /// Seconds before a manual-scan result hides itself; zero or less turns auto-hide off.
        /// </summary>
        public int AutoHideSeconds { get; set; } = 5;

        public OverlayWindow()
        {
            InitializeComponent();
            try
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                if (dpi.DpiScaleX > 0 && dpi.DpiScaleY > 0)
                {
                    _dpiScaleX = dpi.DpiScaleX;
                    _dpiScaleY = dpi.DpiScaleY;
                }
            }
            catch { }
            // The 5-second interval is only a starting value; DisplayResults sets it from
            // AutoHideSeconds before each start.
            _autoHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _autoHideTimer.Tick += (s, e) => { _autoHideTimer.Stop(); HideOverlay(); };
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new WindowInteropHelper(this).Handle;
            // The native handle exists only after the source is initialised, so it is passed to
            // Win32.SetClickThrough here.
            Win32.SetClickThrough(hwnd);

            try
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                if (dpi.DpiScaleX > 0 && dpi.DpiScaleY > 0)
                {
                    _dpiScaleX = dpi.DpiScaleX;
                    _dpiScaleY = dpi.DpiScaleY;
                }
            }
            catch { }

            // When a composition target exists, its device transform overwrites the GetDpi values
            // above; non-positive results fall back to 1.0.
            var source = System.Windows.PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                _dpiScaleX = source.CompositionTarget.TransformToDevice.M11;
                _dpiScaleY = source.CompositionTarget.TransformToDevice.M22;
            }

            if (_dpiScaleX <= 0) _dpiScaleX = 1.0;
            if (_dpiScaleY <= 0) _dpiScaleY = 1.0;
        }

        private string _lastRenderSignature = "";

        /// <summary>
        /// fixedPhysicalRight and offsetX are physical pixels. isAutoScan skips the auto-hide
        /// timer, so auto-scan results stay until the next call or HideOverlay.
        /// </summary>
        public void DisplayResults(List<RecognizedItemRow> items, Func<RecognizedItemRow, PriceInfo?> priceResolver, int fixedPhysicalRight = 0, int offsetX = 10, bool isAutoScan = false)
        {
            // Stopped first so an earlier countdown cannot hide the results of this call; an
            // unchanged manual scan restarts it before returning.
            _autoHideTimer.Stop();

            if (items == null || items.Count == 0)
            {
                HideOverlay();
                return;
            }

            // Rows are dropped when the resolver returns null, when ExaltedValue is zero or less,
            // or when FormattedPrice is "-"; if no row remains, the overlay is hidden.
            var joined = items.Select(i => new { Item = i, Price = priceResolver(i) })
                              .Where(p => p.Price != null && p.Price.ExaltedValue > 0 && p.Price.FormattedPrice != "-")
                              .ToList();

            if (joined.Count == 0)
            {
                HideOverlay();
                return;
            }

            // 스마트 갱신 판별 (화면 스냅샷 시그니처 생성)
            string signature = string.Join("|", joined.Select(p => $"{p.Item.ItemNameKo}:{p.Item.Count}:{p.Item.ScreenY}:{p.Price!.FormattedPrice}"));
            // The signature joins each kept row's name, count, ScreenY and formatted price, e.g.
            // "Name:3:420:price|Other:1:480:price". HideOverlay clears the stored signature, so
            // the first call after a hide always rebuilds.
            if (IsVisible && _lastRenderSignature == signature)
            {
                // 이미 동일한 매물가 정보가 화면에 출력 중이면 리소스 보호를 위해 재렌더링 생략
                if (!isAutoScan && AutoHideSeconds > 0)
                {
                    _autoHideTimer.Interval = TimeSpan.FromSeconds(AutoHideSeconds);
                    _autoHideTimer.Start();
                }
                return;
            }
            _lastRenderSignature = signature;

            OverlayCanvas.Children.Clear();

            try
            {
                // The scale is read again on each rebuild so that a changed scale is used, with
                // the same order and fallback as OnSourceInitialized.
                var dpi = VisualTreeHelper.GetDpi(this);
                if (dpi.DpiScaleX > 0 && dpi.DpiScaleY > 0)
                {
                    _dpiScaleX = dpi.DpiScaleX;
                    _dpiScaleY = dpi.DpiScaleY;
                }
            }
            catch { }

            var source = System.Windows.PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                _dpiScaleX = source.CompositionTarget.TransformToDevice.M11;
                _dpiScaleY = source.CompositionTarget.TransformToDevice.M22;
            }

            if (_dpiScaleX <= 0) _dpiScaleX = 1.0;
            if (_dpiScaleY <= 0) _dpiScaleY = 1.0;

            // A fixedPhysicalRight over 50 fixes the column. Otherwise the column starts at the
            // rightmost edge of all rows, including rows without prices. With a right edge of
            // 1500, offsetX 10, scale 1.5 and VirtualScreenLeft 0, baseX is 1510/1.5 ≈ 1006.7.
            double baseXPhysical = (fixedPhysicalRight > 50 ? fixedPhysicalRight : items.Max(i => i.ScreenX + i.Width)) + offsetX;
            double baseX = (baseXPhysical / _dpiScaleX) - System.Windows.SystemParameters.VirtualScreenLeft;

            // 추정가가 아닌 항목 중 최고가 항목 강조 (추정가 배지는 일반 취급)
            var validPricesForPin = joined.Where(p => !p.Price!.IsEstimate).ToList();
            // Only non-estimate prices compete; if every price is an estimate the maximum is 0 and
            // no badge is highlighted.
            decimal globalMaxExalted = validPricesForPin.Count > 0 ? validPricesForPin.Max(p => p.Price!.ExaltedValue) : 0m;

            foreach (var p in joined)
            {
                // Every row tied at the maximum is highlighted.
                bool isHighest = globalMaxExalted > 0m && !p.Price!.IsEstimate && p.Price.ExaltedValue == globalMaxExalted;
                Border badge = CreatePriceBadge(p.Item, p.Price!, isHighest);

                // 물리 픽셀 좌표를 WPF 논리 픽셀 좌표로 변환
                double itemY_Physical = p.Item.ScreenY + (p.Item.Height / 2.0);
                // Centres the badge on its row. With ScreenY 400, Height 30, scale 1.25 and
                // VirtualScreenTop 0, the result is 415/1.25 − 14 = 318; the next line raises
                // anything below 10 to 10.
                double badgeY_Logical = (itemY_Physical / _dpiScaleY) - System.Windows.SystemParameters.VirtualScreenTop - 14;

                // 화면 상단 가장자리 침범 방지 보정
                badgeY_Logical = Math.Max(10, badgeY_Logical);

                Canvas.SetLeft(badge, baseX);
                Canvas.SetTop(badge, badgeY_Logical);

                OverlayCanvas.Children.Add(badge);
            }

            // Show runs after the canvas is filled, and the timer below restarts only for manual
            // scans.
            Show();

            // 자동숨김 타이머 초기화
            if (!isAutoScan && AutoHideSeconds > 0)
            {
                _autoHideTimer.Interval = TimeSpan.FromSeconds(AutoHideSeconds);
                _autoHideTimer.Start();
            }
        }

        public void HideOverlay()
        {
            // Clearing the signature makes the next DisplayResults rebuild even when the data is
            // unchanged.
            App.LogDebug($"[Overlay] HideOverlay called. IsVisible was {IsVisible}");
            _lastRenderSignature = ""; // 시그니처 스냅샷 초기화
            OverlayCanvas.Children.Clear();
            _autoHideTimer.Stop();
            Hide();
        }

        /// <summary>
        /// The highest row gets gold border and price text, a thicker border and a gold-tinted
        /// shadow. An estimate shows its price in grey, and every other price is sky blue.
        /// </summary>
        private Border CreatePriceBadge(RecognizedItemRow item, PriceInfo price, bool isHighest = false)
        {
            var borderColor = isHighest ? (Brush)new BrushConverter().ConvertFrom("#FFD700") : (Brush)new BrushConverter().ConvertFrom("#475569");
            var priceColor = isHighest ? (Brush)new BrushConverter().ConvertFrom("#FFD700") : (price.IsEstimate ? (Brush)new BrushConverter().ConvertFrom("#94A3B8") : (Brush)new BrushConverter().ConvertFrom("#38BDF8"));

            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(isHighest ? (byte)250 : (byte)245, 15, 23, 42)),
                BorderBrush = borderColor,
                BorderThickness = new Thickness(isHighest ? 2 : 1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 3, 9, 3),
                Effect = new DropShadowEffect
                {
                    Color = isHighest ? Color.FromArgb(180, 255, 215, 0) : Colors.Black,
                    BlurRadius = isHighest ? 8 : 6,
                    Opacity = isHighest ? 0.9 : 0.85,
                    ShadowDepth = 1
                }
            };

            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // 수량 뱃지 (2개 이상일 때만 활성화)
            if (item.Count > 1)
            {
                var countBadge = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(230, 2, 132, 199)), // 선명한 스카이블루
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(4, 1, 4, 1),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                countBadge.Child = new TextBlock
                {
                    Text = $"{item.Count}x",
                    Foreground = Brushes.White,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold
                };
                panel.Children.Add(countBadge);
            }

            // Removes a parenthesised number followed by the Korean level word, then appends the
            // level from item.Level as "(NLv)" when it has a value.
            string cleanedName = Regex.Replace(item.ItemNameKo, @"\s*\(\d+레벨\)", "").Trim();
            string displayName = cleanedName + (item.Level.HasValue ? $" ({item.Level}Lv)" : "");
            var name = new TextBlock
            {
                Text = displayName,
                Foreground = new BrushConverter().ConvertFromString("#F1F5F9") as Brush,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            var priceText = new TextBlock
            {
                Text = price.FormattedPrice,
                Foreground = priceColor,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Name comes before price in the horizontal panel, after the count badge when one was
            // added.
            panel.Children.Add(name);
            panel.Children.Add(priceText);
            border.Child = panel;

            return border;
        }
    }
}
