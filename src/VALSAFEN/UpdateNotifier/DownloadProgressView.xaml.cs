using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using VALSAFENOnlineBackup.Common;
namespace VALSAFEN.UpdateNotifier {
    public sealed partial class DownloadProgressView : Window {
        public DownloadProgressView() {
            this.InitializeComponent();
            try { this.Icon = DownloadProgressView.IconToSmallImageSource(ImageResource.ApplicationIcon); } catch (Exception) {
                try { this.Icon = DownloadProgressView.IconToImageSource(ImageResource.ApplicationIcon); } catch (Exception ex2) { SysLog.Error(ex2, "Failed to convert Icon to ImageSource", new object[0]); }
            }
        }
        public static ImageSource IconToImageSource(Icon icon) {
            MemoryStream memoryStream = new MemoryStream();
            icon.Save(memoryStream);
            memoryStream.Seek(0L, SeekOrigin.Begin);
            ImageSource imageResource = BitmapFrame.Create(memoryStream);
            return imageResource;
        }
        static ImageSource IconToSmallImageSource(Icon icon) {
            Icon icon2 = new Icon(icon, 24, 24);
            ImageSource imageResource = ImageToImageSource(icon2.ToBitmap());
            return imageResource;
        }
        public static ImageSource ImageToImageSource(Image icon) {
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            MemoryStream memoryStream = new MemoryStream();
            icon.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
            memoryStream.Seek(0L, SeekOrigin.Begin);
            bitmapImage.StreamSource = memoryStream;
            bitmapImage.EndInit();
            ImageSource imageResource = bitmapImage;
            return imageResource;
        }
    }
}
