/*
 * Static helpers that carry out file-manager requests on the local filesystem: moving, copying,
 * deleting, renaming, creating folders, listing, uploading, packing for download, sizing and
 * hashing. Most public operations catch every exception, log it through LogCriticalStatic and turn
 * its type into a FileManagerResult code; the remaining public helpers return null, 0 or an empty
 * string on failure. Move and rename keep RuleManager.Instance in step after the filesystem call:
 * the rule found under the old path for cusid is removed and added again under the new path with
 * the same Rights and ApplyToSubdirectory. Name clashes on the destination side go through
 * UpdatePathIfAlreadyExist, which adds a " (n)" suffix. Listing filters entries by the Navigate
 * right for cusid, drops hidden and system items, orders them and then pages them by offset and
 * limit.
 */
using BRIVERIA.Galteno.Extensions;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.RuleManagement.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno.FileManager.Utility
{
    /// <summary>
    /// FileMgmtHelper class containes static methods for file manager module.
    /// </summary>
    internal class FileMgmtHelper : GaltenoLog
    {
        /// <summary>
        /// Source name passed to every LogDebugStatic and LogCriticalStatic call in this class.
        /// </summary>
        private static string classname = "FileMgmtHelper";

        /// <summary>
        /// Move items to the target directory.
        /// </summary>
        /// <param name="itemPaths">Paths of items.</param>
        /// <param name="dirPath">Path of the target directory.</param>
        /// <param name="cusid">The Briveria identifier.</param>
        /// <returns>The manager result.</returns>
        public static FileManagerResult MoveItemsToDirectory(string[] itemPaths, string dirPath, string cusid)
        {
            try
            {
                // The destination is checked before any item is touched, so a missing destination
                // fails the whole call with DestPathNotFound and moves nothing.
                if (!Directory.Exists(dirPath))
                {
                    throw new DirectoryNotFoundException("Destination directory to be moved to is not found.");
                }

                // A missing item does not stop the loop: the other items are still moved, and only
                // afterwards is FileNotFoundException thrown. The call can therefore report
                // TargetItemNotFound after part of the batch has moved.
                bool isAllExist = true;
                foreach (string itemPath in itemPaths)
                {
                    // Trailing separators and spaces are trimmed so that Path.GetFileName yields
                    // the last segment of a directory path, e.g. "C:\data\docs\" gives "docs".
                    // Without the trim GetFileName would return "", and the target would be
                    // dirPath itself.
                    string curPath = itemPath.TrimEnd(new char[] { '\\', '/', ' ' });
                    string targetPath = Path.Combine(dirPath, Path.GetFileName(curPath));
                    // An item moved into the folder it already sits in keeps its own path instead
                    // of being given a " (n)" name. The comparison is an ordinal, case-sensitive
                    // string equality.
                    string newPath = curPath == targetPath ? targetPath : UpdatePathIfAlreadyExist(targetPath);
                    if (File.Exists(curPath))
                    {
                        // The filesystem move happens first. If it throws, the code jumps to the
                        // catch block and the rule for the old path stays as it was.
                        File.Move(curPath, newPath);
                        // The rule is read under the old path string after the file has moved, so
                        // the lookup depends only on the stored key, not on the file still being
                        // there.
                        FileManagerRule rule = RuleManager.Instance.GetFMRuleByCusid(curPath, cusid);
                        if (rule != null)
                        {
                            LogDebugStatic(null, classname, $"MoveItemsToDirectory() -> Update file rule [{curPath}] to [{newPath}].", false);
                            // Remove-then-add moves the rule to the new key while keeping Rights
                            // and ApplyToSubdirectory. Only the rule keyed on the moved item
                            // itself is carried over here.
                            RuleManager.Instance.RemoveFMRuleByCusid(curPath, cusid);
                            RuleManager.Instance.AddOrUpdateFMRuleByCusid(newPath, rule.Rights, rule.ApplyToSubdirectory, cusid);
                        }
                        else
                        {
                            LogDebugStatic(null, classname, $"MoveItemsToDirectory() -> File rule [{curPath}] not found.", false);
                        }
                    }
                    else if (Directory.Exists(curPath))
                    {
                        Directory.Move(curPath, newPath);
                        // Directory rules are looked up and removed under the path with a trailing
                        // separator appended, e.g. "C:\data\docs" becomes "C:\data\docs\". The new
                        // rule is added under newPath as produced above.
                        FileManagerRule rule = RuleManager.Instance.GetFMRuleByCusid(curPath + Path.DirectorySeparatorChar, cusid);
                        if (rule != null)
                        {
                            LogDebugStatic(null, classname, $"MoveItemsToDirectory() -> Update directory rule [{curPath}\\] to [{newPath}].", false);
                            RuleManager.Instance.RemoveFMRuleByCusid(curPath + Path.DirectorySeparatorChar, cusid);
                            RuleManager.Instance.AddOrUpdateFMRuleByCusid(newPath, rule.Rights, rule.ApplyToSubdirectory, cusid);
                        }
                        else
                        {
                            LogDebugStatic(null, classname, $"MoveItemsToDirectory() -> Directory rule [{curPath}\\] not found.", false);
                        }
                    }
                    else
                    {
                        isAllExist = false;
                    }
                }
                if (!isAllExist)
                {
                    throw new FileNotFoundException("One or more items are not found.");
                }

                return FileManagerResult.Success;
            }
            catch (Exception e)
            {
                // DirectoryNotFoundException and FileNotFoundException both derive from
                // IOException. They must be tested before the IOException branch, or they would be
                // reported as SystemDenied.
                if (e is DirectoryNotFoundException)
                {
                    LogCriticalStatic(e, classname, $"MoveItemsToDirectory() -> Directory(s) is not found.", false);
                    return FileManagerResult.DestPathNotFound;
                }
                if (e is FileNotFoundException)
                {
                    LogCriticalStatic(e, classname, $"MoveItemsToDirectory() -> Item(s) is not found.", false);
                    return FileManagerResult.TargetItemNotFound;
                }
                // ArgumentNullException is an ArgumentException, so a null entry in itemPaths, or
                // a null path coming back from UpdatePathIfAlreadyExist, ends up here as
                // InvalidPath.
                if (e is ArgumentException || e is NotSupportedException)
                {
                    LogCriticalStatic(e, classname, $"MoveItemsToDirectory() -> Path(s) is invalid.", false);
                    return FileManagerResult.InvalidPath;
                }
                if (e is UnauthorizedAccessException || e is IOException)
                {
                    LogCriticalStatic(e, classname, $"MoveItemsToDirectory() -> Access denied by system.", false);
                    return FileManagerResult.SystemDenied;
                }
                LogCriticalStatic(e, classname, $"MoveItemsToDirectory() -> Error occurs.", false);
                return FileManagerResult.SystemError;
            }
        }

        /// <summary>
        /// Copy items to the target directory.
        /// </summary>
        /// <param name="itemPaths">Paths of items.</param>
        /// <param name="dirPath">Path of the target directory.</param>
        /// <returns>The manager result.</returns>
        public static FileManagerResult CopyItemsToDirectory(string[] itemPaths, string dirPath)
        {
            try
            {
                if (!Directory.Exists(dirPath))
                {
                    throw new DirectoryNotFoundException("Destination directory to be copied to is not found.");
                }

                bool isAllExist = true;
                foreach (string itemPath in itemPaths)
                {
                    string curPath = itemPath.TrimEnd(new char[] { '\\', '/', ' ' });
                    // Unlike the move, the free-name lookup always runs. Copying "C:\a\report.txt"
                    // into "C:\a" finds the name taken and writes "C:\a/report (0).txt".
                    string newPath = UpdatePathIfAlreadyExist(Path.Combine(dirPath, Path.GetFileName(curPath)));
                    if (File.Exists(curPath))
                    {
                        // File.Copy is called without overwrite, but newPath has just been checked
                        // to be free.
                        File.Copy(curPath, newPath);
                    }
                    else if (Directory.Exists(curPath))
                    {
                        // Directories are copied with their whole subtree. No file-manager rules
                        // are created for the copies.
                        CopyDirectoryRecursively(curPath, newPath);
                    }
                    else
                    {
                        isAllExist = false;
                    }
                }
                if (!isAllExist)
                {
                    throw new FileNotFoundException("One or more items are not found.");
                }

                return FileManagerResult.Success;
            }
            catch (Exception e)
            {
                if (e is DirectoryNotFoundException)
                {
                    LogCriticalStatic(e, classname, $"CopyItemsToDirectory() -> Directory(s) is not found.", false);
                    return FileManagerResult.DestPathNotFound;
                }
                if (e is FileNotFoundException)
                {
                    LogCriticalStatic(e, classname, $"CopyItemsToDirectory() -> Item(s) is not found.", false);
                    return FileManagerResult.TargetItemNotFound;
                }
                if (e is ArgumentException || e is NotSupportedException)
                {
                    LogCriticalStatic(e, classname, $"CopyItemsToDirectory() -> Path(s) is invalid.", false);
                    return FileManagerResult.InvalidPath;
                }
                // Besides the IO errors handled by the other operations, SecurityException is also
                // mapped to SystemDenied here.
                if (e is UnauthorizedAccessException || e is IOException || e is SecurityException)
                {
                    LogCriticalStatic(e, classname, $"CopyItemsToDirectory() -> Access denied by system.", false);
                    return FileManagerResult.SystemDenied;
                }
                LogCriticalStatic(e, classname, $"CopyItemsToDirectory() -> Error occurs.", false);
                return FileManagerResult.SystemError;
            }
        }

        /// <summary>
        /// Delete items.
        /// </summary>
        /// <param name="itemPaths">Paths of items.</param>
        /// <returns>The manager result.</returns>
        public static FileManagerResult DeleteItems(string[] itemPaths)
        {
            try
            {
                bool isAllExist = true;
                // Paths are used as given, without trimming, and are not checked against any rule
                // in this method.
                foreach (string itemPath in itemPaths)
                {
                    if (File.Exists(itemPath))
                    {
                        File.Delete(itemPath);
                    }
                    else if (Directory.Exists(itemPath))
                    {
                        // The recursive flag deletes the directory together with everything below
                        // it.
                        Directory.Delete(itemPath, true);
                    }
                    else
                    {
                        isAllExist = false;
                    }
                }
                if (!isAllExist)
                {
                    throw new FileNotFoundException("One or more items are not found.");
                }

                return FileManagerResult.Success;
            }
            catch (Exception e)
            {
                // A DirectoryNotFoundException raised during deletion is treated like a missing
                // item, not like a missing destination.
                if (e is DirectoryNotFoundException || e is FileNotFoundException)
                {
                    LogCriticalStatic(e, classname, $"DeleteItems() -> Item(s) is not found.", false);
                    return FileManagerResult.TargetItemNotFound;
                }
                if (e is ArgumentException || e is NotSupportedException)
                {
                    LogCriticalStatic(e, classname, $"DeleteItems() -> Path(s) is invalid.", false);
                    return FileManagerResult.InvalidPath;
                }
                if (e is UnauthorizedAccessException || e is IOException)
                {
                    LogCriticalStatic(e, classname, $"DeleteItems() -> Access denied by system.", false);
                    return FileManagerResult.SystemDenied;
                }
                LogCriticalStatic(e, classname, $"DeleteItems() -> Error occurs.", false);
                return FileManagerResult.SystemError;
            }
        }

        /// <summary>
        /// Rename an item.
        /// </summary>
        /// <param name="itemPath">Path of the item.</param>
        /// <param name="newName">New name wants to be renamed.</param>
        /// <param name="cusid">The Briveria identifier.</param>
        /// <returns>The manager result.</returns>
        public static FileManagerResult RenameItem(string itemPath, string newName, string cusid)
        {
            try
            {
                // Trailing separators are trimmed first so that the parent of "C:\data\docs\" is
                // "C:\data" and not "C:\data\docs".
                string parentPath = Path.GetDirectoryName(itemPath.TrimEnd('\\', '/'));
                // The new name is trimmed at both ends. If it is rooted, Path.Combine returns it
                // unchanged, e.g. "D:\x".
                string targetPath = Path.Combine(parentPath, newName.Trim(new char[] { '\\', '/', ' ' }));
                // Rooted names and names that climb out, such as "..\other", resolve outside the
                // parent folder. Names such as "" or "." resolve to the parent folder itself. All
                // of these fail the check and are reported as InvalidPath.
                if (!IsPathInsideDirectory(parentPath, targetPath))
                {
                    throw new ArgumentException("The new name is invalid.");
                }
                // The untrimmed itemPath is compared, so renaming an item to its current name
                // keeps the path, while any other clash gets a " (n)" suffix.
                string newPath = itemPath == targetPath ? targetPath : UpdatePathIfAlreadyExist(targetPath);
                if (File.Exists(itemPath))
                {
                    File.Move(itemPath, newPath);
                    FileManagerRule rule = RuleManager.Instance.GetFMRuleByCusid(itemPath, cusid);
                    if (rule != null)
                    {
                        LogDebugStatic(null, classname, $"RenameItem() -> Update file rule [{itemPath}] to [{newPath}].", false);
                        RuleManager.Instance.RemoveFMRuleByCusid(itemPath, cusid);
                        RuleManager.Instance.AddOrUpdateFMRuleByCusid(newPath, rule.Rights, rule.ApplyToSubdirectory, cusid);
                    }
                    else
                    {
                        LogDebugStatic(null, classname, $"RenameItem() -> File rule [{itemPath}] not found.", false);
                    }
                }
                else if (Directory.Exists(itemPath))
                {
                    Directory.Move(itemPath, newPath);
                    // Unlike MoveItemsToDirectory, the directory rule is looked up under itemPath
                    // exactly as passed, with no separator appended.
                    FileManagerRule rule = RuleManager.Instance.GetFMRuleByCusid(itemPath, cusid);
                    if (rule != null)
                    {
                        LogDebugStatic(null, classname, $"RenameItem() -> Update directory rule [{itemPath}] to [{newPath}].", false);
                        RuleManager.Instance.RemoveFMRuleByCusid(itemPath, cusid);
                        RuleManager.Instance.AddOrUpdateFMRuleByCusid(newPath, rule.Rights, rule.ApplyToSubdirectory, cusid);
                    }
                    else
                    {
                        LogDebugStatic(null, classname, $"RenameItem() -> Directory rule [{itemPath}] not found.", false);
                    }
                }
                else
                {
                    // A single missing item throws FileNotFoundException, which the catch block
                    // reports as TargetItemNotFound.
                    throw new FileNotFoundException("One or more items are not found.");
                }

                return FileManagerResult.Success;
            }
            catch (Exception e)
            {
                if (e is DirectoryNotFoundException || e is FileNotFoundException)
                {
                    LogCriticalStatic(e, classname, $"RenameItem() -> Item is not found.", false);
                    return FileManagerResult.TargetItemNotFound;
                }
                if (e is ArgumentException || e is NotSupportedException)
                {
                    LogCriticalStatic(e, classname, $"RenameItem() -> Path is invalid.", false);
                    return FileManagerResult.InvalidPath;
                }
                if (e is UnauthorizedAccessException || e is IOException)
                {
                    LogCriticalStatic(e, classname, $"RenameItem() -> Access denied by system.", false);
                    return FileManagerResult.SystemDenied;
                }
                LogCriticalStatic(e, classname, $"RenameItem() -> Error occurs.", false);
                return FileManagerResult.SystemError;
            }
        }

        /// <summary>
        /// Create a folder under a directory.
        /// </summary>
        /// <param name="folderName">Name of target folder to be created.</param>
        /// <param name="dirPath">Path of the target directory.</param>
        /// <returns>The manager result.</returns>
        public static FileManagerResult CreateFolderToDirectory(string folderName, string dirPath)
        {
            try
            {
                if (!Directory.Exists(dirPath))
                {
                    throw new DirectoryNotFoundException("Destination directory is not found.");
                }

                // Leading and trailing separators and spaces are trimmed before the name is
                // combined and checked to lie inside dirPath.
                folderName = folderName.Trim(new char[] { '\\', '/', ' ' });
                string folderPath = Path.Combine(dirPath, folderName);
                if (!IsPathInsideDirectory(dirPath, folderPath))
                {
                    throw new ArgumentException("The folder name is invalid.");
                }
                // An existing folder of the same name does not cause a failure: a new "name (n)"
                // folder is created next to it.
                Directory.CreateDirectory(UpdatePathIfAlreadyExist(folderPath));

                return FileManagerResult.Success;
            }
            catch (Exception e)
            {
                if (e is DirectoryNotFoundException)
                {
                    LogCriticalStatic(e, classname, $"CreateFolderToDirectory() -> Path is not found.", false);
                    return FileManagerResult.DestPathNotFound;
                }
                if (e is ArgumentException || e is NotSupportedException)
                {
                    LogCriticalStatic(e, classname, $"CreateFolderToDirectory() -> The folder name is invalid.", false);
                    return FileManagerResult.InvalidPath;
                }
                if (e is UnauthorizedAccessException || e is IOException)
                {
                    LogCriticalStatic(e, classname, $"CreateFolderToDirectory() -> Access denied by system.", false);
                    return FileManagerResult.SystemDenied;
                }
                LogCriticalStatic(e, classname, $"CreateFolderToDirectory() -> Error occurs.", false);
                return FileManagerResult.SystemError;
            }
        }

        /// <summary>
        /// Get items in a directory.
        /// </summary>
        /// <param name="dirPath">Is path the target directory.</param>
        /// <param name="order">File order tyote, see more detail to <see cref="OrderType"/></param>
        /// <param name="limit">Is count that limit the entries.</param>
        /// <param name="offset">Is offset that specify where the items will be start at.</param>
        /// <param name="container"><see cref="PathItemsContainer"/> instance that store the result, using attribute [in] [out]</param>
        /// <param name="cusid">The Briveria identifier.</param>
        /// <returns>The manager result.</returns>
        public static FileManagerResult GetItemsInDirectory(string dirPath, OrderType order, int limit, int offset, out PathItemsContainer container, string cusid)
        {
            // The container is filled before the try block so that the out parameter is always
            // assigned. On failure PathItems stays null and the counts stay 0.
            container = new PathItemsContainer
            {
                Limit = limit,
                Offset = offset,
                TotalCount = 0,
                Order = order,
                ItemsCount = 0,
                PathItems = null
            };

            try
            {
                List<PathItem> itemList = null;
                // An empty string lists the machine's drives instead of a folder. Drive entries
                // are not filtered by rules. A null dirPath takes the folder branch and fails
                // there with InvalidPath.
                if (dirPath == string.Empty)
                {
                    itemList = new List<PathItem>();
                    foreach (DriveInfo drive in DriveInfo.GetDrives())
                    {
                        if (drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.Ram)
                        {
                            // Only ready drives are listed, since reading VolumeLabel or
                            // RootDirectory on a drive that is not ready throws an IOException.
                            // Example: label "System" on drive "C:\" is shown as "System (C:)".
                            if (drive.IsReady)
                            {
                                itemList.Add(
                                    new PathItem()
                                    {
                                        Name = drive.VolumeLabel + " (" + drive.Name.Trim(new char[] { '\\', '/' }) + ")",
                                        AbsolutePath = drive.Name,
                                        IsDirectory = true,
                                        Size = 0,
                                        ModifiedTime = drive.RootDirectory.LastWriteTime
                                    }
                                );
                            }
                        }
                    }
                }
                else
                {
                    List<PathItem> fileItems = new List<PathItem>();
                    foreach (string filePath in Directory.GetFiles(dirPath))
                    {
                        // Entries that cusid may not navigate are skipped before their attributes
                        // are read. GetItemByPath then drops hidden and system entries, as well as
                        // entries that vanish between listing and lookup.
                        if(!RuleManager.Instance.CheckFMRightsByCusid(filePath, FileManagerRights.Navigate, cusid))
                        {
                            continue;
                        }
                        PathItem fileItem = GetItemByPath(filePath);
                        if (fileItem != null)
                        {
                            fileItems.Add(fileItem);
                        }
                    }
                    List<PathItem> dirItems = new List<PathItem>();
                    foreach (string dirName in Directory.GetDirectories(dirPath))
                    {
                        if(!RuleManager.Instance.CheckFMRightsByCusid(dirName, FileManagerRights.Navigate, cusid))
                        {
                            continue;
                        }
                        PathItem dirItem = GetItemByPath(dirName);
                        if (dirItem != null)
                        {
                            dirItems.Add(dirItem);
                        }
                    }

                    itemList = GetItemListWithOrder(fileItems, dirItems, order);
                }

                container.TotalCount = itemList.Count();
                // An offset equal to TotalCount is allowed and returns an empty page. With 10
                // items, offset 10 gives 0 items. Offset 11 throws OverflowException, which none
                // of the specific branches below match, so the result is SystemError.
                if (container.TotalCount >= offset)
                {
                    PathItem[] tmpResult = null;
                    // A limit of 0 means no limit. Example: 25 items with offset 20 and limit 10
                    // give items 21 to 25, so ItemsCount is 5 while TotalCount is 25.
                    if (limit == 0)
                    {
                        tmpResult = itemList.Skip(offset).ToArray();
                    }
                    else
                    {
                        tmpResult = itemList.Skip(offset).Take(limit).ToArray();
                    }
                    container.PathItems = tmpResult;
                    container.ItemsCount = tmpResult.Length;
                }
                else
                {
                    throw new OverflowException("Offset is greater than the number of items.");
                }

                return FileManagerResult.Success;
            }
            catch (Exception e)
            {
                // Here the missing directory is the item being read, so the result is
                // TargetItemNotFound rather than DestPathNotFound.
                if (e is DirectoryNotFoundException)
                {
                    LogCriticalStatic(e, classname, $"GetItemsInDirectory() -> Directory is not found.", false);
                    return FileManagerResult.TargetItemNotFound;
                }
                if (e is InvalidDataException || e is ArgumentException || e is NotSupportedException)
                {
                    LogCriticalStatic(e, classname, $"GetItemsInDirectory() -> Path is invalid.", false);
                    return FileManagerResult.InvalidPath;
                }
                if (e is UnauthorizedAccessException || e is IOException)
                {
                    LogCriticalStatic(e, classname, $"GetItemsInDirectory() -> Access denied by system.", false);
                    return FileManagerResult.SystemDenied;
                }
                LogCriticalStatic(e, classname, $"GetItemsInDirectory() -> Error occurs.", false);
                return FileManagerResult.SystemError;
            }
        }

        /// <summary>
        /// Add a file to the specified directory.
        /// </summary>
        /// <param name="fileName">Name of the file to be added.</param>
        /// <param name="dirPath">Path of target directory to be added the file.</param>
        /// <param name="newFileStream">Stream of adding file</param>
        /// <returns>The manager result.</returns>
        public static async Task<FileManagerResult> AddFileToDirectory(string fileName, string dirPath, Stream newFileStream)
        {
            try
            {
                if (!Directory.Exists(dirPath))
                {
                    throw new DirectoryNotFoundException("Destination directory to be added file is not found.");
                }

                // The file name gets the same trimming and inside-directory check as folder names,
                // so names that climb out, or rooted names, give InvalidPath.
                fileName = fileName.Trim(new char[] { '\\', '/', ' ' });
                string filePath = Path.Combine(dirPath, fileName);
                if (!IsPathInsideDirectory(dirPath, filePath))
                {
                    throw new ArgumentException("The file name is invalid.");
                }
                string savePath = UpdatePathIfAlreadyExist(filePath);
                // FileMode.CreateNew throws an IOException if the chosen path appears between the
                // free-name check and the open; that is reported as SystemDenied.
                using (FileStream saveFileStream = new FileStream(savePath, FileMode.CreateNew, FileAccess.Write))
                {
                    // The upload is copied from the stream's current position. The stream belongs
                    // to the caller and is not disposed here.
                    await newFileStream.CopyToAsync(saveFileStream);
                }

                return FileManagerResult.Success;
            }
            catch (Exception e)
            {
                if (e is DirectoryNotFoundException)
                {
                    LogCriticalStatic(e, classname, $"AddFileToDirectory() -> Directory is not found.", false);
                    return FileManagerResult.DestPathNotFound;
                }
                if (e is ArgumentException || e is NotSupportedException)
                {
                    LogCriticalStatic(e, classname, $"AddFileToDirectory() -> Path is invalid.", false);
                    return FileManagerResult.InvalidPath;
                }
                if (e is UnauthorizedAccessException || e is SecurityException || e is IOException)
                {
                    LogCriticalStatic(e, classname, $"AddFileToDirectory() -> Access denied.", false);
                    return FileManagerResult.SystemDenied;
                }
                LogCriticalStatic(e, classname, $"AddFileToDirectory() -> Error occurs.", false);
                return FileManagerResult.SystemError;
            }
        }

        /// <summary>
        /// Pack all items in a stream.
        /// </summary>
        /// <param name="itemPaths">Path of items.</param>
        /// <param name="packStream">The stream to be packed to.</param>
        /// <param name="packSize">The size of packing stream.</param>
        /// <returns>The manager task result.</returns>
        public static FileManagerResult PackItemsIntoFileBinary(string[] itemPaths, Stream packStream, out long packSize)
        {
            try
            {
                // A single entry that is not a directory is copied as raw bytes, with no archive.
                // An empty itemPaths array goes to the zip branch and produces an archive with no
                // entries.
                if(itemPaths.Length == 1 && !Directory.Exists(itemPaths[0]))
                {
                    // use file stream directly instead of making a zip file
                    using (FileStream itemStream = new FileStream(itemPaths[0], FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        itemStream.CopyTo(packStream);
                    }
                }
                else
                {
                    // leaveOpen is true so that packStream survives the archive's disposal. The
                    // using block must end before the Seek below so that the archive is completely
                    // written to the stream.
                    using (ZipArchive packArcv = new ZipArchive(packStream, ZipArchiveMode.Create, true))
                    {
                        foreach (string itemPath in itemPaths)
                        {
                            packArcv.CreateEntryFromAny(itemPath, "", CompressionLevel.Fastest);
                        }
                    }
                }
                // The stream is rewound so the caller can read the packed data from the start.
                // This requires packStream to be seekable; packSize is then its total length.
                packStream.Seek(0, SeekOrigin.Begin);
                packSize = packStream.Length;
                    
                return FileManagerResult.Success;
            }
            catch(Exception e)
            {
                // The out parameter must be assigned on every path, so it is set to 0 before the
                // error is classified.
                packSize = 0;
                if (e is FileNotFoundException || e is DirectoryNotFoundException)
                {
                    LogCriticalStatic(e, classname, $"GetItemsInDirectory() -> Item(s) is not found.", false);
                    return FileManagerResult.TargetItemNotFound;
                }
                if (e is UnauthorizedAccessException || e is IOException || e is SecurityException)
                {
                    LogCriticalStatic(e, classname, $"GetItemsInDirectory() -> Access denied.", false);
                    return FileManagerResult.SystemDenied;
                }
                LogCriticalStatic(e, classname, $"GetItemsInDirectory() -> Error occurs.", false);
                return FileManagerResult.SystemError;
            }
        }

        /// <summary>
        /// Get new path that is not already exists on the system.
        /// </summary>
        /// <param name="path">File or directory path target to check.</param>
        /// <returns>A string</returns>
        public static string UpdatePathIfAlreadyExist(string path)
        {
            try
            {
                int cnt = 0;
                string result = path;
                // Each candidate is rebuilt from the original path with a rising counter and
                // joined with "/". Example: "C:\a\report.txt" becomes "C:\a/report (0).txt", then
                // "C:\a/report (1).txt", until no such file exists.
                while (File.Exists(result))
                {
                    result = Path.GetDirectoryName(path) + "/" + Path.GetFileNameWithoutExtension(path) + string.Format(" ({0})", cnt++) + Path.GetExtension(path);
                }
                // Directory names get the suffix after the whole trimmed path, so a name with a
                // dot such as "C:\a\v1.2" becomes "C:\a\v1.2 (0)". The counter continues from the
                // file loop.
                while (Directory.Exists(result))
                {
                    result = string.Format("{0} ({1})", path.TrimEnd(new char[] { '\\', '/', ' ' }), cnt++);
                }

                return result;
            }
            catch (Exception e)
            {
                // Null is returned on any error. The callers in this class then pass null to a
                // File, Directory or FileStream call, which throws ArgumentNullException and is
                // reported as InvalidPath.
                LogCriticalStatic(e, classname, $"UpdatePathIfAlreadyExist() -> Error occurs.", false);
                return null;
            }
        }

        /// <summary>
        /// Get directory size.
        /// </summary>
        /// <param name="dirPath">Path of directory.</param>
        /// <returns>size of directory</returns>
        public static long GetDirectorySize(string dirPath)
        {
            try
            {
                // The private overload does not catch, so an error anywhere in the tree, such as
                // one unreadable subfolder or a missing directory, makes the whole result 0.
                return GetDirectorySize(new DirectoryInfo(dirPath));
            }
            catch (Exception e)
            {
                LogCriticalStatic(e, classname, $"GetDirectorySize() -> Error occurs.", false);
                return 0;
            }
        }

        /// <summary>
        /// Check whether a path lies below the specified directory.
        /// </summary>
        /// <param name="dirPath">Path of the directory.</param>
        /// <param name="path">Path to be checked.</param>
        /// <returns>True if the path lies below the directory.</returns>
        private static bool IsPathInsideDirectory(string dirPath, string path)
        {
            // Both sides are normalized with GetFullPath, which resolves ".." segments. The base
            // gets exactly one trailing separator so that "C:\data" does not match
            // "C:\database\x", and a path equal to the directory itself returns false. An empty
            // dirPath stands for the current working directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(dirPath) ? "." : dirPath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // The comparison ignores case, so "C:\Data\x" counts as lying inside "c:\data".
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Check path item by specified path.
        /// </summary>
        /// <param name="path">Is path of item.</param>
        /// <returns>The path item.</returns>
        private static PathItem GetItemByPath(string path)
        {
            if (File.Exists(path))
            {
                FileInfo fileInfo = new FileInfo(path);
                // Hidden and system entries return null and so are left out of listings.
                if (fileInfo.Attributes.HasFlag(FileAttributes.Hidden) || fileInfo.Attributes.HasFlag(FileAttributes.System))
                {
                    return null;
                }
                return new PathItem()
                {
                    AbsolutePath = path,
                    IsDirectory = false,
                    Name = fileInfo.Name,
                    Extension = fileInfo.Extension,
                    Size = fileInfo.Length,
                    ModifiedTime = fileInfo.LastWriteTime
                };
            }
            else if (Directory.Exists(path))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                if (dirInfo.Attributes.HasFlag(FileAttributes.Hidden) || dirInfo.Attributes.HasFlag(FileAttributes.System))
                {
                    return null;
                }
                return new PathItem()
                {
                    AbsolutePath = path,
                    IsDirectory = true,
                    Name = dirInfo.Name,
                    Extension = null,
                    Size = 0,
                    ModifiedTime = dirInfo.LastWriteTime
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Get size of directory.
        /// </summary>
        /// <param name="dirInfo">The directory info.</param>
        /// <returns>size of directory</returns>
        private static long GetDirectorySize(DirectoryInfo dirInfo)
        {
            long size = 0;

            // Adds the length of each file directly in this folder, then the totals of all
            // subfolders through recursion. Hidden and system files are included.
            foreach (FileInfo fi in dirInfo.GetFiles())
            {
                size += fi.Length;
            }

            DirectoryInfo[] subDirInfoList = dirInfo.GetDirectories();
            foreach (DirectoryInfo subDirInfo in subDirInfoList)
            {
                size += GetDirectorySize(subDirInfo);
            }

            return size;
        }

        /// <summary>
        /// Merge file and directory item list with the different order ways.
        /// </summary>
        /// <param name="fileItems">Is file PathItem list to be merged.</param>
        /// <param name="dirItems">Is directory PathItem list to be merged.</param>
        /// <param name="order">It enable user to choice order way. see more detail to <see cref="OrderType"/></param>
        /// <returns>The result of after merged.</returns>
        private static List<PathItem> GetItemListWithOrder(List<PathItem> fileItems, List<PathItem> dirItems, OrderType order)
        {
            switch (order)
            {
                // Ascending orders put directories before files. Descending orders put files
                // before directories. Each group is sorted on its own.
                case OrderType.AscByName:
                    fileItems = fileItems.OrderBy(x => x.Name).ToList();
                    dirItems = dirItems.OrderBy(x => x.Name).ToList();
                    return dirItems.Concat(fileItems).ToList();

                case OrderType.AscByType:
                    fileItems = fileItems.OrderBy(x => x.Extension).ToList();
                    // Every directory has a null Extension and Size 0. Because OrderBy is stable,
                    // directories keep the order in which GetDirectories returned them for type
                    // and size sorting.
                    dirItems = dirItems.OrderBy(x => x.Extension).ToList();
                    return dirItems.Concat(fileItems).ToList();

                case OrderType.AscByDate:
                    fileItems = fileItems.OrderBy(x => x.ModifiedTime).ToList();
                    dirItems = dirItems.OrderBy(x => x.ModifiedTime).ToList();
                    return dirItems.Concat(fileItems).ToList();

                case OrderType.AscBySize:
                    fileItems = fileItems.OrderBy(x => x.Size).ToList();
                    dirItems = dirItems.OrderBy(x => x.Size).ToList();
                    return dirItems.Concat(fileItems).ToList();

                case OrderType.DescByName:
                    fileItems = fileItems.OrderByDescending(x => x.Name).ToList();
                    dirItems = dirItems.OrderByDescending(x => x.Name).ToList();
                    return fileItems.Concat(dirItems).ToList();

                case OrderType.DescByType:
                    fileItems = fileItems.OrderByDescending(x => x.Extension).ToList();
                    dirItems = dirItems.OrderByDescending(x => x.Extension).ToList();
                    return fileItems.Concat(dirItems).ToList();

                case OrderType.DescByDate:
                    fileItems = fileItems.OrderByDescending(x => x.ModifiedTime).ToList();
                    dirItems = dirItems.OrderByDescending(x => x.ModifiedTime).ToList();
                    return fileItems.Concat(dirItems).ToList();

                case OrderType.DescBySize:
                    fileItems = fileItems.OrderByDescending(x => x.Size).ToList();
                    dirItems = dirItems.OrderByDescending(x => x.Size).ToList();
                    return fileItems.Concat(dirItems).ToList();
                // An unknown order value returns null instead of a list.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Calculate checksum of a file in MD5 way.
        /// </summary>
        /// <param name="stream">The file stream to be checksumed.</param>
        /// <param name="offset">Offset to be applied.</param>
        /// <param name="cancelToken">Cancel token.</param>
        /// <returns></returns>
        public static async Task<string> CalculateChecksum(FileStream stream, long offset, CancellationToken cancelToken)
        {
            try
            {
                // The buffer holds 4 * 1048576 = 4,194,304 bytes.
                byte[] buffer = new byte[4 * 1048576]; // use 4MB buffer
                // The hash covers only the bytes from offset to the end of the stream.
                stream.Seek(offset, SeekOrigin.Begin);
                using (MD5 md5 = MD5.Create())
                {
                    // read 4MB per loop
                    while (true)
                    {
                        // Check cancel token if canceled
                        cancelToken.ThrowIfCancellationRequested();

                        int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                        // A chunk that leaves the position at the end is hashed as the final
                        // block. A 10 MiB file is read as 4, 4 and 2 MiB, and the 2 MiB read ends
                        // the loop. If nothing remains after offset, the first read returns 0
                        // bytes and the hash is that of empty input.
                        if (stream.Position == stream.Length)
                        {
                            md5.TransformFinalBlock(buffer, 0, bytesRead);
                            break;
                        }
                        offset += md5.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                    }

                    // The 16-byte hash becomes 32 uppercase hex characters once BitConverter's
                    // dashes are removed.
                    return BitConverter.ToString(md5.Hash).Replace("-", "");
                }
            }
            catch (Exception e)
            {
                LogCriticalStatic(e, classname, $"CalculateChecksum() -> Failed to calculate checksum of [{stream.Name}].", false);
                // An empty string signals failure of any kind, including cancellation.
                return string.Empty;
            }
        }

        /// <summary>
        /// Copy a directory recursively.
        /// </summary>
        /// <param name="srcDirPath">Source directory path to be copied.</param>
        /// <param name="dstDirPath">Destination directory path to be copied to.</param>
        private static void CopyDirectoryRecursively(string srcDirPath, string dstDirPath)
        {
            DirectoryInfo srcDirInfo = new DirectoryInfo(srcDirPath);
            DirectoryInfo dstDirInfo = new DirectoryInfo(dstDirPath);

            LogDebugStatic(null, classname, $"CopyDirectoryRecursively() -> Create directory [{dstDirInfo.FullName}]", false);
            // Create does nothing if the destination root already exists. The caller passes a path
            // just found to be free.
            dstDirInfo.Create();
            CopyDirectoryRecursively(srcDirInfo, dstDirInfo);
        }

        /// <summary>
        /// Copy a directory recursively.
        /// </summary>
        /// <param name="srcDirInfo">Source directory info item to be copied.</param>
        /// <param name="dstDirInfo">Destination directory info item to be copied to.</param>
        private static void CopyDirectoryRecursively(DirectoryInfo srcDirInfo, DirectoryInfo dstDirInfo)
        {
            // Subfolders are created and filled first, then the files at this level are copied.
            foreach (DirectoryInfo subSrcDirInfo in srcDirInfo.GetDirectories())
            {
                LogDebugStatic(null, classname, $"CopyDirectoryRecursively() -> Create directory [{dstDirInfo.FullName}\\{subSrcDirInfo.Name}]", false);
                CopyDirectoryRecursively(subSrcDirInfo, dstDirInfo.CreateSubdirectory(subSrcDirInfo.Name));
            }
            foreach (FileInfo fileInfo in srcDirInfo.GetFiles())
            {
                LogDebugStatic(null, classname, $"CopyDirectoryRecursively() -> Copy file [{fileInfo.Name}] to [{dstDirInfo.FullName}\\{fileInfo.Name}]", false);
                // CopyTo does not overwrite, so a file already present at the destination throws
                // an IOException that reaches CopyItemsToDirectory's catch block.
                fileInfo.CopyTo(Path.Combine(dstDirInfo.FullName, fileInfo.Name));
            }
        }
    }
}
