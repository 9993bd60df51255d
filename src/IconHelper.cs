using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Poe2PriceHelperKR
{
    /// <summary>
    /// 실행 파일에 들어 있는 앱 아이콘을 트레이용 Icon과 창 제목줄용 ImageSource로 읽는다
    /// </summary>
    public static class IconHelper
    {
        public static async Task<(Icon?, ImageSource?)> LoadAppIconAsync()
        {
            string? exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath)) return (null, null);

            // 파일 읽기는 UI 스레드 밖에서, WPF 이미지 변환은 호출한 스레드로 돌아와서 한다
            var icon = await Task.Run(() => Icon.ExtractAssociatedIcon(exePath));
            if (icon == null) return (null, null);

            var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return (icon, image);
        }
    }
}
