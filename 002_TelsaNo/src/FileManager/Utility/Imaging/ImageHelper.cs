/*
 * Produces PNG thumbnails or icons for files and folders through the Windows shell, and can
 * request a thumbnail without keeping it. GetThumbnail checks the dimension and path, asks a
 * ShellObject for a thumbnail, and retries for an icon on one specific COM error. It then converts
 * the bitmap to 32bpp ARGB and encodes it as PNG into a ThumbnailReturnInfo whose Result reports
 * success or the failure kind. CacheThumbnail makes a similar shell request but discards the
 * bitmap. One shared instance is created lazily.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.WindowsAPICodePack.Shell;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BRIVERIA.Galteno.FileManager.Utility.Imaging
{
    public class ImageHelper : GaltenoLog
    {
        #region Singleton

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once even under concurrent first
        /// access, and the private constructor leaves Instance as the only way in.
        /// </summary>
        private static Lazy<ImageHelper> _lazyInst = new Lazy<ImageHelper>(() => { return new ImageHelper(); });

        public static ImageHelper Instance
        {
            get { return _lazyInst.Value; }
        }

        private ImageHelper() { }

        #endregion

        public ThumbnailReturnInfo GetThumbnail(string path, int dimension)
        {
            // The defaults describe a failure, so any exit that does not overwrite them returns an
            // empty image with UnspecifiedError.
            ThumbnailReturnInfo returnInfo = new ThumbnailReturnInfo
            {
                Img = new byte[0],
                Result = (int)TaskCancelState.UnspecifiedError,
                Type = (int)ThumbnailType.Thumbnail,
                FinalHeight = 0,
                FinalWidth = 0
            };

            // Accepted sizes are 1 to 256 inclusive; for example 0 or 300 returns InvalidArgument
            // before the path is even checked.
            if (dimension > 256 || dimension <= 0)
            {
                returnInfo.Result = (int)TaskCancelState.InvalidArgument;
                LogDebug(String.Format("Dimension [{0}] is not valid.", dimension));
                return returnInfo;
            }
            else if (!Directory.Exists(path) && !File.Exists(path))
            {
                returnInfo.Result = (int)TaskCancelState.PathNotDefined;
                LogDebug("Target File not found!");
                return returnInfo;
            }
            
            Bitmap rawBitmap = null;
            Bitmap finalBitmap = null;
            Bitmap stageBitmap = null;
            ShellObject doc = null;

            try
            {
                // Executables asked for more than 48 are fetched at 48x48 and scaled up later,
                // e.g. 128 for setup.exe gives a 48x48 shell bitmap stretched to 128x128. The
                // suffix test is case-sensitive, so a name ending in .EXE takes the normal path.
                bool isExe = false;
                int exeSmallSize = 48;
                if (path.EndsWith(".exe") && dimension > exeSmallSize)
                {
                    isExe = true;
                }

                // Stays empty when no bitmap is obtained, which later leaves Result at
                // UnspecifiedError.
                MemoryStream ms = new MemoryStream();

                // File: Directory or File
                doc = ShellObject.FromParsingName(path);
                doc.Thumbnail.FormatOption = ShellThumbnailFormatOption.ThumbnailOnly; // force return thumbnail

                #region Use ShellObject

                if (isExe) // Get from .EXE
                {
                    doc.Thumbnail.CurrentSize = new System.Windows.Size(exeSmallSize, exeSmallSize);
                }
                else
                {
                    doc.Thumbnail.CurrentSize = new System.Windows.Size(dimension, dimension);
                }

                try
                {
                    rawBitmap = doc.Thumbnail.Bitmap;
                    returnInfo.Type = (int)ThumbnailType.Thumbnail;
                }
                catch (Exception e)
                {
                    // Only this one COM error code leads to the icon retry, which sets Type to
                    // Icon. Any other exception is logged and leaves rawBitmap null, so the method
                    // returns an empty image. An exception thrown by the icon retry itself reaches
                    // the outer catch.
                    if ((e.GetBaseException() as System.Runtime.InteropServices.COMException)?.ErrorCode == unchecked((int)0x8004B200))
                    {
                        doc.Thumbnail.FormatOption = ShellThumbnailFormatOption.IconOnly;
                        rawBitmap = doc.Thumbnail.Bitmap;
                        returnInfo.Type = (int)ThumbnailType.Icon;

                        LogDebug("Target File (" + path + ") has no thumbnail. Extract icon instead.");
                    }
                    else
                    {
                        LogCritical(String.Format("GetThumbnail() -> Error occurs while extracting thumbnail. {0}", e));
                    }
                }

                #endregion

                if (rawBitmap != null)
                {
                    // For executables the converted 48x48 bitmap is resized through the
                    // Bitmap(Image, Size) constructor. Other files keep whatever size the shell
                    // returned.
                    if (isExe)
                    {
                        stageBitmap = Create32bppArgbFrom32bppRgb(rawBitmap);
                        finalBitmap = new Bitmap(stageBitmap, new Size(dimension, dimension));
                    }
                    else
                    {
                        finalBitmap = Create32bppArgbFrom32bppRgb(rawBitmap);
                    }

                    // The reported size comes from the final bitmap, not from the requested
                    // dimension.
                    returnInfo.FinalHeight = finalBitmap.Height;
                    returnInfo.FinalWidth = finalBitmap.Width;

                    finalBitmap.Save(ms, ImageFormat.Png);
                }

                returnInfo.Img = ms.ToArray();
                // Success depends only on the PNG buffer being non-empty.
                if (returnInfo.Img != null && returnInfo.Img.Length > 0)
                {
                    returnInfo.Result = (int)TaskCancelState.Success;
                }
            }
            catch (Exception e)
            {
                LogCritical(String.Format("GetThumbnail() -> {0}", e));
            }
            finally
            {
                // Runs on success and on failure; the null-conditional calls skip objects that
                // were never created.
                rawBitmap?.Dispose();
                finalBitmap?.Dispose();
                stageBitmap?.Dispose();
                doc?.Dispose();
            }
            

            LogDebug(String.Format("Size:[{0}], Dimension:[{1}], Path:[{2}]", (returnInfo.Img == null) ? "Error" : returnInfo.Img.Length.ToString(), dimension, path));
            return returnInfo;
        }

        /// <summary>
        /// Copies 4*Width bytes per row into a new 32bpp ARGB bitmap, starting each row at that
        /// bitmap's own Stride offset, so each pixel's fourth source byte is kept as its alpha
        /// byte. It assumes the source has 4 bytes per pixel; a 48-pixel row moves 192 bytes. The
        /// caller owns and disposes the returned bitmap.
        /// </summary>
        private static Bitmap Create32bppArgbFrom32bppRgb(Bitmap srcBitmap)
        {
            Bitmap dstBitmap = new Bitmap(srcBitmap.Width, srcBitmap.Height, PixelFormat.Format32bppArgb);
            Rectangle rect = new Rectangle(0, 0, srcBitmap.Width, srcBitmap.Height);
            BitmapData srcData = srcBitmap.LockBits(rect, ImageLockMode.ReadOnly, srcBitmap.PixelFormat);
            BitmapData dstData = dstBitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            try
            {
                for (int i = 0; i <= srcData.Height - 1; i++)
                {
                    byte[] rgbData = new byte[4 * srcData.Width];
                    Marshal.Copy(new IntPtr(srcData.Scan0.ToInt64() + srcData.Stride * i), rgbData, 0, 4 * srcData.Width);
                    Marshal.Copy(rgbData, 0, new IntPtr(dstData.Scan0.ToInt64() + dstData.Stride * i), 4 * srcData.Width);
                }
            }
            finally
            {
                // Unlocking in finally keeps both bitmaps usable even if a copy throws.
                srcBitmap.UnlockBits(srcData);
                dstBitmap.UnlockBits(dstData);
            }

            return dstBitmap;
        }

        /// <summary>
        /// Uses the same 1 to 256 range as GetThumbnail, but an invalid value returns silently.
        /// Nothing is returned and exceptions are only logged, so callers cannot tell whether the
        /// request worked.
        /// </summary>
        public void CacheThumbnail(PathItem item, int dimension)
        {
            if (dimension > 256 || dimension <= 0)
            {
                return;
            }

            Bitmap bm = null;
            ShellObject doc = null;
            try
            {
                using (doc = ShellObject.FromParsingName(item.AbsolutePath))
                {
                    // The Default option is used instead of ThumbnailOnly, so no icon retry is
                    // attempted here.
                    doc.Thumbnail.FormatOption = ShellThumbnailFormatOption.Default;
                    doc.Thumbnail.CurrentSize = new System.Windows.Size(dimension, dimension);
                    using (bm = doc.Thumbnail.Bitmap) { } // Get bitmap to store in cache
                }

                return;
            }
            catch (Exception e)
            {
                LogCritical(String.Format("CacheThumbnail() -> {0}", e));
            }
            finally
            {
                bm?.Dispose();
                doc?.Dispose();
            }
            
        }        
    }
}
