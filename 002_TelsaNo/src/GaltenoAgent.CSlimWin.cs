using BRIVERIA.Galteno.FileManager.Utility.DefinedData;

namespace BRIVERIA.Galteno
{
    internal partial class GaltenoAgent
    {
        public static class CSlimWin
        {
            public enum FMemRight
            {
                FMFullControl = FileManagerRights.Read | FileManagerRights.Write | FileManagerRights.Get | FileManagerRights.Add | FileManagerRights.Delete
            }
        }
    }
}
