/*
 * Carries one image to send as a stream, with its byte size and a checksum string.
 */
using System.IO;

namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    public class ThumbnailStreamInfo
    {
        public Stream Stream { get; set; }//需要傳送的圖片
        public long Size { get; set; }//需要傳送的圖片大小
        public string Checksum { get; set; }
    }
}
