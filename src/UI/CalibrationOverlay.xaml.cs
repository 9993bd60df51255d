/*
 * Lets the user drag a rectangle across a window that covers the whole desktop, then reports it in
 * physical screen pixels. MouseDown records the start point and shows SelectionBox, MouseMove
 * resizes it, and MouseUp converts the final logical rectangle with the DPI scale read in
 * OnSourceInitialized, raises RegionSelected and closes.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Poe2PriceHelperKR.UI
{
    public partial class CalibrationOverlay : Window
    {
        private Point _startPoint;
        private bool _isDragging = false;

        /// <summary>
        /// Arguments are physical x, y, width and height; raised at most once, just before the
        /// window closes.
        /// </summary>
        public event Action<int, int, int, int> RegionSelected;

        public CalibrationOverlay()
        {
            InitializeComponent();
            // Spans the virtual desktop across all monitors, so a window-relative point plus
            // VirtualScreenLeft/Top gives a desktop coordinate.
            this.Left = System.Windows.SystemParameters.VirtualScreenLeft;
            this.Top = System.Windows.SystemParameters.VirtualScreenTop;
            this.Width = System.Windows.SystemParameters.VirtualScreenWidth;
            this.Height = System.Windows.SystemParameters.VirtualScreenHeight;
        }

        private double _dpiScaleX = 1.0;
        private double _dpiScaleY = 1.0;

        /// <summary>
        /// The composition target only exists once the native source is created, so the scale is
        /// read here and not in the constructor; a missing or non-positive value leaves 1.0.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = System.Windows.PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                _dpiScaleX = source.CompositionTarget.TransformToDevice.M11;
                _dpiScaleY = source.CompositionTarget.TransformToDevice.M22;
            }

            if (_dpiScaleX <= 0) _dpiScaleX = 1.0;
            if (_dpiScaleY <= 0) _dpiScaleY = 1.0;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _startPoint = e.GetPosition(this);
                _isDragging = true;
                SelectionBox.Visibility = Visibility.Visible;
                System.Windows.Controls.Canvas.SetLeft(SelectionBox, _startPoint.X);
                System.Windows.Controls.Canvas.SetTop(SelectionBox, _startPoint.Y);
                SelectionBox.Width = 0;
                SelectionBox.Height = 0;
            }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                var currentPoint = e.GetPosition(this);
                // Min and Abs allow a drag in any direction: a drag from (300,200) to (100,50)
                // gives x=100, y=50, w=200 and h=150.
                double x = Math.Min(_startPoint.X, currentPoint.X);
                double y = Math.Min(_startPoint.Y, currentPoint.Y);
                double w = Math.Abs(currentPoint.X - _startPoint.X);
                double h = Math.Abs(currentPoint.Y - _startPoint.Y);

                System.Windows.Controls.Canvas.SetLeft(SelectionBox, x);
                System.Windows.Controls.Canvas.SetTop(SelectionBox, y);
                SelectionBox.Width = w;
                SelectionBox.Height = h;
            }
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging)
            {
                _isDragging = false;
                var endPoint = e.GetPosition(this);

                double x = Math.Min(_startPoint.X, endPoint.X);
                double y = Math.Min(_startPoint.Y, endPoint.Y);
                double w = Math.Abs(endPoint.X - _startPoint.X);
                double h = Math.Abs(endPoint.Y - _startPoint.Y);

                // Both sides must exceed 50 logical pixels; a smaller drag only hides the box and
                // leaves the window open for another try.
                if (w > 50 && h > 50) // 최소 크기 확보
                {
                    // 논리 픽셀 x, y, w, h 산출 후 물리 화면 픽셀 영역으로 변환
                    int physicalX = (int)((System.Windows.SystemParameters.VirtualScreenLeft + x) * _dpiScaleX);
                    int physicalY = (int)((System.Windows.SystemParameters.VirtualScreenTop + y) * _dpiScaleY);
                    // Width and height skip the desktop offset. At scale 1.25, a 400-wide
                    // selection at x=200 with VirtualScreenLeft 0 gives physicalX 250 and
                    // physicalW 500; the int casts drop any fraction.
                    int physicalW = (int)(w * _dpiScaleX);
                    int physicalH = (int)(h * _dpiScaleY);

                    RegionSelected?.Invoke(physicalX, physicalY, physicalW, physicalH);
                    this.Close();
                }
                else
                {
                    SelectionBox.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window without raising RegionSelected.
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }
    }
}
