using System;
using System.IO;

namespace BRIVERIA.Galteno.FileManager.Utility
{
    public enum KnownFolder
    {
        Desktop,
        Documents,
        Downloads,
        Music,
        Pictures,
        Videos,
        ProgramData
    }

    public static class KnownFolders
    {
        public static string GetPath(KnownFolder folder)
        {
            switch (folder)
            {
                case KnownFolder.Desktop: return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                case KnownFolder.Documents: return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
                case KnownFolder.Downloads: return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                case KnownFolder.Music: return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                case KnownFolder.Pictures: return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                case KnownFolder.Videos: return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                default: return Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            }
        }
    }
}
