using BRIVERIA.Galteno.FileManager.Utility.DefinedData;

namespace BRIVERIA.Galteno
{
    internal partial class GaltenoAgent
    {
        public static class FileManagerAccess
        {
            public enum Right
            {
                FullControl = FileManagerRights.Read | FileManagerRights.Write | FileManagerRights.Get | FileManagerRights.Add | FileManagerRights.Delete
            }
        }
    }
}
