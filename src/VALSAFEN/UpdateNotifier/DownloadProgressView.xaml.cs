/*
 * A window whose constructor sets its title-bar icon from the application icon. Helpers convert
 * System.Drawing icons and images into WPF ImageSource objects by writing them to an in-memory
 * stream and decoding that stream.
 */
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
            // The 24x24 conversion is tried first. If it throws, the full icon is converted
            // directly, and only if that also fails is the error logged, which leaves the window's
            // default icon.
            try { this.Icon = IconToSmallImageSource(ImageResource.ApplicationIcon); } catch (Exception) {
                try { this.Icon = IconToImageSource(ImageResource.ApplicationIcon); } catch (Exception ex) { SysLog.Error(ex, "Failed to convert Icon to ImageSource"); }
            }
        }
        public static ImageSource IconToImageSource(Icon icon) {
            MemoryStream memoryStream = new MemoryStream();
            icon.Save(memoryStream);
            // Save leaves the stream positioned at its end, so it must be rewound or the decoder
            // reads nothing; the same applies in ImageToImageSource.
            memoryStream.Seek(0L, SeekOrigin.Begin);
            return BitmapFrame.Create(memoryStream);
        }
        static ImageSource IconToSmallImageSource(Icon icon) {
            return ImageToImageSource(new Icon(icon, 24, 24).ToBitmap());
        }
        public static ImageSource ImageToImageSource(Image image) {
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            MemoryStream memoryStream = new MemoryStream();
            image.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
            memoryStream.Seek(0L, SeekOrigin.Begin);
            bitmapImage.StreamSource = memoryStream;
            bitmapImage.EndInit();
            return bitmapImage;
        }
    }
}
