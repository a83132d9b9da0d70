// Stands in for the Windows API Code Pack's shell objects and thumbnails: images scaled through System.Drawing, the file's associated icon otherwise.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum ShellThumbnailFormatOption
    {
        Default,
        ThumbnailOnly,
        IconOnly,
    }

    public class ShellObject : IDisposable
    {
        private ShellObject(string path)
        {
            Thumbnail = new ShellThumbnail(path);
        }

        public ShellThumbnail Thumbnail { get; }

        public static ShellObject FromParsingName(string parsingName) => new ShellObject(parsingName);

        public void Dispose()
        {
        }
    }

    public class ShellThumbnail
    {
        // the shell's "no thumbnail for this item" (WTS_E_FAILEDEXTRACTION)
        private const int FailedExtraction = unchecked((int)0x8004B200);
        private readonly string _path;

        internal ShellThumbnail(string path)
        {
            _path = path;
        }

        public ShellThumbnailFormatOption FormatOption { get; set; }

        public System.Windows.Size CurrentSize { get; set; } = new System.Windows.Size(96, 96);

        public Bitmap Bitmap
        {
            get
            {
                if (FormatOption != ShellThumbnailFormatOption.IconOnly)
                {
                    var image = LoadImage();
                    if (image != null)
                    {
                        using (image)
                        {
                            return Scale(image);
                        }
                    }
                    if (FormatOption == ShellThumbnailFormatOption.ThumbnailOnly)
                    {
                        throw new COMException("The item has no thumbnail.", FailedExtraction);
                    }
                }
                using (var icon = Directory.Exists(_path) ? (Icon)SystemIcons.WinLogo.Clone() : Icon.ExtractAssociatedIcon(_path))
                using (var image = icon.ToBitmap())
                {
                    return Scale(image);
                }
            }
        }

        private Image LoadImage()
        {
            try
            {
                return File.Exists(_path) ? Image.FromFile(_path) : null;
            }
            catch (OutOfMemoryException)
            {
                return null;
            }
        }

        // fits the image into CurrentSize keeping its aspect, as a 32 bpp bitmap
        private Bitmap Scale(Image image)
        {
            var factor = Math.Min(CurrentSize.Width / image.Width, CurrentSize.Height / image.Height);
            var bitmap = new Bitmap(Math.Max(1, (int)(image.Width * factor)), Math.Max(1, (int)(image.Height * factor)), PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
            }
            return bitmap;
        }
    }
}
