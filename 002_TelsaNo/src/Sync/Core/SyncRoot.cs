/*
 * Keeps an in-memory map of the files and directories under one local folder in step with the disk
 * and with repository records, and finds local items that the remote listing lacks. Start launches
 * a background loop and attaches a FileSystemWatcher. Every 20 seconds the loop runs
 * UpdateSyncRoot, which re-flags vanished or restored items and then walks the folder to add new
 * or changed entries. When the DOWNLOAD bit is set, the loop then hands each item from
 * FindRemoteNeeds to PushSyncItemBlock. Stop cancels the loop, waits on _scanFinished for it to
 * exit, then disposes the watcher. Item FullName values are paths relative to the root, so the
 * path on disk is the root path plus FullName.
 */
using BRIVERIA.Galteno.Sync.Database;
using BRIVERIA.Galteno.Sync.FileSystem;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno.Sync.Core
{
    public class SyncRoot : GaltenoLog
    {
        public SyncRootInfo Info { get { return _info; } }
        public string Id { get { return _info.Id; } }
        public string Name { get { return _info.Name; } }
        public int Configuration { get { return _info.Configuration; } }
        public string LocalPath { get { return _path; } }
        /// <summary>
        /// Constructors leave this false. The scan loop sets it only after a pass finishes without
        /// throwing, push phase included.
        /// </summary>
        public bool Initialized { get { return _initialized; } }

        /// <summary>
        /// The live map is keyed by item id. Changes made through this property do not take
        /// _itemSemaphore.
        /// </summary>
        public ConcurrentDictionary<string, SyncItem> SyncItems { get { return _items; } }

        /// <summary>
        /// The scan loop sets this only when it exits, so Stop can block until no pass is still
        /// running.
        /// </summary>
        private ManualResetEventSlim _scanFinished = new ManualResetEventSlim(false);
        /// <summary>
        /// Lets only one caller at a time create or tear down the token source and the watcher.
        /// </summary>
        private SemaphoreSlim _rootStartStopSem = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes item-map edits and repository writes across the scan loop, watcher callbacks
        /// and the public add and destroy methods. It is not reentrant, so code holding it must not
        /// call another method that waits on it.
        /// </summary>
        private SemaphoreSlim _itemSemaphore = new SemaphoreSlim(1, 1);
        private SyncRootInfo _info = null;
        private string _path = "";

        private ConcurrentDictionary<string, SyncItem> _items = new ConcurrentDictionary<string, SyncItem>();

        private Timer _timer;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Non-null exactly while a scan loop has been launched and not yet stopped. Start checks
        /// it to avoid launching a second loop.
        /// </summary>
        private CancellationTokenSource _cancelTokenSrc = null;
        private bool _initialized = false;

        public SyncRoot(SyncRootRecord record)
        {
            // Loads a root from a stored record without writing anything back to the repository. A
            // record whose base64 hash is malformed makes Convert.FromBase64String throw out of
            // the constructor.
            if (!Directory.Exists(record.LocalPath)) { Directory.CreateDirectory(record.LocalPath); }

            _info = new SyncRootInfo() { Id = record.Id, Name = record.Name, Configuration = record.Configuration };
            // The normalized full path matters because relative names are produced later by
            // removing this exact string from item paths.
            _path = new DirectoryInfo(record.LocalPath).FullName;

            foreach (SyncItemRecord item in record.SyncItems)
            {
                // TryAdd ignores a second record with an id already in the map, so the first one
                // loaded wins.
                _items.TryAdd(item.Id, new SyncItem()
                {
                    Id = item.Id,
                    FullName = item.FullName,
                    Type = (SyncItemType)item.Type,
                    Size = item.Size,
                    Deleted = item.Deleted,
                    Hash = Convert.FromBase64String(item.Base64HashString),
                    ModifiedUtcTicks = item.ModifiedUtcTicks
                });
            }

            _initialized = false;
        }

        /// <summary>
        /// The folder is created before registration, so a false result from CreateSyncRootRecord
        /// throws after the directory may already exist on disk.
        /// </summary>
        public SyncRoot(string id, string name, string path, int config)
        {
            if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }

            _info = new SyncRootInfo() { Id = id, Name = name, Configuration = config };
            _path = new DirectoryInfo(path).FullName;
            _initialized = false;

            if (!SyncRepository.Instance.CreateSyncRootRecord(this)) { throw new Exception("Error create sync root reposity."); }
        }

        /// <summary>
        /// Same as the id-taking constructor, except that the id is a freshly generated GUID
        /// string.
        /// </summary>
        public SyncRoot(string name, string path, int config)
        {
            if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }

            _info = new SyncRootInfo() 
            { 
                Id = Guid.NewGuid().ToString(), 
                Name = name, 
                Configuration = config 
            };
            _path = new DirectoryInfo(path).FullName;
            _initialized = false;

            if (!SyncRepository.Instance.CreateSyncRootRecord(this)) { throw new Exception("Error create sync root reposity."); }
        }

        public void Start()
        {
            // Each part is created only while its field is null, so calling Start on a running
            // root launches no second loop and no second watcher.
            _rootStartStopSem.Wait();
            LogInfo("Start() -> Root is starting.");

            if (_cancelTokenSrc == null)
            {
                _cancelTokenSrc = new CancellationTokenSource();
                _scanFinished.Reset(); // a Stop right after this start waits for this run, not the last one's set event
                // The token is copied out before Task.Run, so the loop never reads
                // _cancelTokenSrc, which Stop disposes and nulls.
                CancellationToken cancelToken = _cancelTokenSrc.Token;
                Task.Run(() => ScanSyncItemsRoutine(cancelToken));
            }

            if (_watcher == null)
            {
                // IncludeSubdirectories keeps its default of false, so only changes directly in
                // the root folder raise events. Created and Changed reach the handler, but the
                // handler acts only on Deleted and Renamed. Other changes are picked up by the
                // next scan pass.
                _watcher = new FileSystemWatcher(_path);
                _watcher.Created += SyncRootChangedHandler;
                _watcher.Changed += SyncRootChangedHandler;
                _watcher.Deleted += SyncRootChangedHandler;
                _watcher.Renamed += SyncRootChangedHandler;
                _watcher.Error += (s, e) => LogError($"FileSystemWatcher() -> Handler encounters error. {e.GetException()}");
                _watcher.Disposed += (s, e) => LogError($"FileSystemWatcher() -> Handler is disposed.");
                // No events are raised until this is set, after every handler is attached.
                _watcher.EnableRaisingEvents = true;
            }

            LogInfo($"Start() -> Root is started.");
            _rootStartStopSem.Release();
        }
        public void Stop()
        {
            _rootStartStopSem.Wait();
            LogInfo($"Start() -> Root is stopping.");

            if (_cancelTokenSrc != null)
            {
                // Cancelling ends the loop's Task.Delay early. A pass that is already inside
                // UpdateSyncRoot or a push still runs until it returns.
                if (!_cancelTokenSrc.IsCancellationRequested) { _cancelTokenSrc.Cancel(); }
                // This wait has no timeout and keeps _rootStartStopSem held, so a concurrent Start
                // waits behind it.
                _scanFinished.Wait();
                _cancelTokenSrc.Dispose();
                _cancelTokenSrc = null;
            }

            if (_watcher != null)
            {
                // Event raising is switched off before Dispose, so no new callbacks start while
                // the watcher is torn down.
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }

            LogInfo($"Start() -> Root is stopped.");
            _rootStartStopSem.Release();
        }

        //==================================================================

        async private Task ScanSyncItemsRoutine(CancellationToken cancelToken)
        {
            // Any exception in a pass is logged and swallowed, so one failing pass does not end
            // the loop. Cancelling the delay throws, that is caught, and the while condition then
            // ends the loop.
            _scanFinished.Reset();

            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    await UpdateSyncRoot();

                    // The test passes only when every bit of DOWNLOAD is also set in
                    // Configuration. Other bits in Configuration have no effect on it.
                    if ((Configuration & (int)SyncRootDirectives.DOWNLOAD) == (int)SyncRootDirectives.DOWNLOAD)
                    {
                        var localNeeds = await FindRemoteNeeds();
                        // Items are pushed one at a time, awaiting each push. Passing the token
                        // lets Stop cut a long push run short.
                        foreach (SyncItem item in localNeeds) { await BRIVERIA.Galteno.Core.Instance.PushSyncItemBlock(this, item, cancelToken); }
                    }

                    if (!_initialized) { _initialized = true; }
                }
                catch (Exception e) { LogDebug($"ScanSyncItemsRoutine() -> Error occurs. {e}"); }

                // This 20-second pause sets the rescan interval.
                try { await Task.Delay(TimeSpan.FromSeconds(20), cancelToken); }
                catch (Exception) { }
            }

            // Reached only after the while loop ends, which is what releases Stop.
            _scanFinished.Set();
        }

        public Task UpdateSyncRoot()
        {
            // UpdateSyncRoot is public and may run on another thread at the same time as the loop.
            // Each item change takes _itemSemaphore inside the called methods, not here.
            var explorer = new Explorer(_path);

            // Blocks the calling thread until deleted or restored flags are settled, so the
            // traversal then sees current flags. A failure arrives as an AggregateException.
            UpdateSyncItems().Wait();

            return explorer.Traverse((info) =>
            {
                // A file held open by another process fails this check and is skipped, then
                // retried on the next pass.
                if (CanFileBeOpened(info.FullName))
                {
                    if (info is FileInfo) { AddOrUpdateSyncItem(info as FileInfo); }
                    else if (info is DirectoryInfo) { AddOrUpdateSyncItem(info as DirectoryInfo); }
                }
            });
        }

        //==================================================================

        public SyncItem AddOrUpdateSyncItem(DirectoryInfo info, string itemId = null)
        {
            // Directory overload. It matches by relative name. A missing entry gets the supplied
            // id or a fresh unused GUID, and it joins the map only after its repository record is
            // created. An existing entry changes only when an id is supplied. It returns the
            // existing item, or null if record creation failed or anything threw.
            SyncItem syncItem = null;
            // Example: root C:\data\root and entry C:\data\root\docs give \docs. string.Replace
            // removes every occurrence of the root string, not only the leading one.
            string relName = info.FullName.Replace(_path, "");

            _itemSemaphore.Wait();

            try
            {
                // SingleOrDefault throws when two items share a name. The catch logs that and the
                // method returns null.
                var existSyncItem = _items.Values.SingleOrDefault(x => x.FullName.Equals(relName));

                if (existSyncItem == null)
                {
                    string id = itemId;
                    if (string.IsNullOrEmpty(id))
                    {
                        Guid tmpId = Guid.NewGuid();
                        id = tmpId.ToString();
                        SyncItem tmpItem;
                        // Regenerates until the id is not already a key, so a new item never
                        // overwrites a map entry.
                        while (_items.TryGetValue(id, out tmpItem))
                        {
                            tmpId = Guid.NewGuid();
                            id = tmpId.ToString();
                        }
                    }

                    var newSyncItem = new SyncItem(id, info, _path);
                    // The record is written first, so a repository failure leaves the map
                    // unchanged.
                    if (SyncRepository.Instance.CreateSyncItemRecord(Id, newSyncItem) == true)
                    {
                        _items.TryAdd(newSyncItem.Id, newSyncItem);
                        LogDebug($"AddOrUpdateSyncItem() -> New     - [{newSyncItem.Type}]  Full Name [{info.FullName}]  Size [{newSyncItem.Size}]");
                        syncItem = newSyncItem;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(itemId))
                    {
                        existSyncItem.Id = itemId;
                        // The row is located by name because the id itself is what changes here.
                        SyncRepository.Instance.UpdateSyncItemRecordByName(Id, existSyncItem);
                    }

                    syncItem = existSyncItem;
                }
            }
            catch (Exception e) { LogDebug($"AddOrUpdateSyncItem() -> Error occurs. {e}"); }

            _itemSemaphore.Release();

            return syncItem;
        }

        public SyncItem AddOrUpdateSyncItem(FileInfo info, string itemId = null)
        {
            // File overload. It follows the same creation path as the directory overload. An
            // existing entry is rebuilt from current file info, then replaced only when size or
            // hash differs. An unchanged file returns null here, while the directory overload
            // returns the existing item.
            SyncItem syncItem = null;
            string relName = info.FullName.Replace(_path, "");

            _itemSemaphore.Wait();

            try
            {
                var existSyncItem = _items.Values.SingleOrDefault(x => x.FullName.Equals(relName));

                if (existSyncItem == null)
                {
                    string id = itemId;
                    if (string.IsNullOrEmpty(id))
                    {
                        Guid tmpId = Guid.NewGuid();
                        id = tmpId.ToString();
                        SyncItem tmpItem;
                        while (_items.TryGetValue(id, out tmpItem))
                        {
                            tmpId = Guid.NewGuid();
                            id = tmpId.ToString();
                        }
                    }

                    var newSyncItem = new SyncItem(id, info, _path);
                    if (SyncRepository.Instance.CreateSyncItemRecord(Id, newSyncItem) == true)
                    {
                        _items.TryAdd(newSyncItem.Id, newSyncItem);
                        LogDebug($"AddOrUpdateSyncItem() -> New     - [{newSyncItem.Type}]  Full Name [{info.FullName}]  Size [{newSyncItem.Size}]");
                        syncItem = newSyncItem;
                    }
                }
                else
                {
                    // The existing id is kept unless the caller supplies one, so a plain rescan
                    // keeps ids stable.
                    var newSyncItem = new SyncItem(string.IsNullOrEmpty(itemId) ? existSyncItem.Id : itemId, info, _path);
                    if (!SyncItemUnchanged(existSyncItem, newSyncItem))
                    {
                        if (SyncRepository.Instance.UpdateSyncItemRecordByName(Id, newSyncItem) == true)
                        {
                            SyncItem oldSyncItem;
                            // The entry is removed under its old key and added under the new
                            // item's id, so the key matches the item even when the id changed.
                            _items.TryRemove(existSyncItem.Id, out oldSyncItem);
                            _items.TryAdd(newSyncItem.Id, newSyncItem);
                            LogDebug($"AddOrUpdateSyncItem() -> Updated - [{newSyncItem.Type}]  Full Name [{info.FullName}]  Size [{newSyncItem.Size}]");
                            syncItem = newSyncItem;
                        }
                    }
                }
            }
            catch (Exception e) { LogDebug($"AddOrUpdateSyncItem() -> Error occurs. {e}"); }

            _itemSemaphore.Release();

            return syncItem;
        }

        public bool DestroySyncItem(string id)
        {
            // An unknown id counts as success and returns true. Deletion happens on disk first,
            // then in the map, then in the repository. Because the condition short-circuits, the
            // repository row is not deleted if the map removal fails. Any failure returns false.
            bool result = false;

            _itemSemaphore.Wait();

            SyncItem syncItem = null;
            if (_items.TryGetValue(id, out syncItem))
            {
                string fullname = _path + syncItem.FullName;
                LogDebug($"DestroySyncItem() -> Request to delete item [{id}] at [{fullname}].");

                try
                {
                    // Directory.Delete without the recursive flag removes only an empty directory.
                    // A non-empty one throws IOException, which returns false with the item still
                    // tracked. A path that exists as neither still has its record removed.
                    if (File.Exists(fullname)) { File.Delete(fullname); }
                    else if (Directory.Exists(fullname)) { Directory.Delete(fullname); }

                    SyncItem existSyncItem;

                    if (!_items.TryRemove(id, out existSyncItem) || !SyncRepository.Instance.DeleteSyncItemRecordById(Id, id))
                    {
                        LogDebug($"DestroySyncItem() -> Failed to delete record [{fullname}] from DB.");
                        result = false;
                    }
                    else { result = true; }
                }
                catch (Exception e)
                {
                    LogDebug($"DestroySyncItem() -> Failed to delete item [{fullname}] on disk. {e}");
                    result = false;
                }
            }
            else { result = true; }

            _itemSemaphore.Release();

            return result;
        }

        private Task UpdateSyncItems()
        {
            // For each File or Directory item, compares the Deleted flag with whether the path
            // exists on disk, and writes only flag flips. Items already in agreement cause no
            // repository write. The semaphore is taken per item, not for the whole loop, so
            // watcher callbacks and add calls can run between items.
            return Task.Run(() =>
            {
                foreach (SyncItem item in _items.Values)
                {
                    _itemSemaphore.Wait();

                    var fullname = _path + item.FullName;

                    if (item.Type == SyncItemType.File)
                    {
                        try
                        {
                            if (!File.Exists(fullname) && !item.Deleted)
                            {
                                item.Deleted = true;
                                SyncRepository.Instance.UpdateSyncItemRecordByName(Id, item);
                                LogDebug($"UpdateSyncItems() -> Deleted     - [{item.Type}]  Full Name [{fullname}]  Size [{item.Size}]");
                            }
                            else if (File.Exists(fullname) && item.Deleted)
                            {
                                // A restored file keeps its stored size and hash here. The
                                // traversal that follows compares them with the file now on disk.
                                item.Deleted = false;
                                SyncRepository.Instance.UpdateSyncItemRecordByName(Id, item);
                                LogDebug($"UpdateSyncItems() -> New     - [{item.Type}]  Full Name [{fullname}]  Size [{item.Size}]");
                            }
                        }
                        catch (Exception e) { LogError($"UpdateSyncItems() -> Error occurs. {e}"); }
                    }
                    else if (item.Type == SyncItemType.Directory)
                    {
                        try
                        {
                            // if directory is deleted...
                            if (!Directory.Exists(fullname) && !item.Deleted)
                            {
                                item.Deleted = true;
                                SyncRepository.Instance.UpdateSyncItemRecordByName(Id, item);
                                LogDebug($"UpdateSyncItems() -> Deleted     - [{item.Type}]  Full Name [{fullname}]  Size [{item.Size}]");
                            }
                            // if directory is restored...
                            else if (Directory.Exists(fullname) && item.Deleted)
                            {
                                item.Deleted = false;
                                SyncRepository.Instance.UpdateSyncItemRecordByName(Id, item);
                                LogDebug($"UpdateSyncItems() -> New     - [{item.Type}]  Full Name [{fullname}]  Size [{item.Size}]");
                            }
                        }
                        catch (Exception e) { LogError($"UpdateSyncItems() -> Error occurs. {e}"); }
                    }

                    _itemSemaphore.Release();
                }
            });
        }

        /// <summary>
        /// Size is compared first as a cheap check, then the hash bytes. Modification time is
        /// ignored, so a file that was touched but is byte-identical counts as unchanged.
        /// </summary>
        private bool SyncItemUnchanged(SyncItem before, SyncItem current)
        {
            if (before.Size != current.Size) { return false; }
            if (!before.Hash.SequenceEqual(current.Hash)) { return false; }

            return true;
        }

        private async Task<List<SyncItem>> FindRemoteNeeds()
        {
            // Returns the local items whose relative name is absent from the remote listing. With
            // AUTO_CLEAN set, items flagged deleted are candidates too. Without it, only live
            // items are.
            LogDebug($"FindRemoteNeeds() -> Enter");

            List<SyncItem> locals;

            if ((Configuration & (int)SyncRootDirectives.AUTO_CLEAN) == (int)SyncRootDirectives.AUTO_CLEAN)
            {
                locals = _items.Values.ToList();
            }
            else
            {
                locals = _items.Values.Where((i) => { return !i.Deleted; }).ToList();
            }

            var remotes = new List<SyncItem>();
            var remoteItems = await BRIVERIA.Galteno.Core.Instance.QuerySyncItemsInfoFromRemote(Id, @"\", 0, DateTime.UtcNow.Ticks);

            // A null reply is treated as an empty remote set, so every candidate local item comes
            // back as a difference.
            if (remoteItems != null) { remotes.AddRange(remoteItems); }

            // The comparer ignores the Deleted flag, so a deleted local item still matches a live
            // remote one with the same name. Except also drops local duplicates by name. The lazy
            // sequence is enumerated twice, once for the log and once for the list, over the same
            // snapshot lists.
            var differences = locals.Except(remotes, new SyncItemFullNameComparer(true));

            LogDebug($"  Local Differences -");
            if (differences != null)
            {
                foreach (var item in differences)
                {
                    LogDebug($"    [{item.Type}]  [{item.FullName}]  [{item.Size}]  [{item.Deleted}]");
                }
            }

            return new List<SyncItem>(differences);
        }

        private void SyncRootChangedHandler(object s, FileSystemEventArgs e)
        {
            // Runs on watcher threads and blocks while a scan or an add holds _itemSemaphore.
            // Writes here go by id because the name is what the rename changes.
            _itemSemaphore.Wait();

            try
            {
                switch (e.ChangeType)
                {
                    case WatcherChangeTypes.Deleted:
                        {
                            var relName = e.FullPath.Replace(_path, "");
                            var item = _items.Values.SingleOrDefault(i => i.FullName.Equals(relName));

                            if (item != null)
                            {
                                // The item stays in the map with a deletion flag and a fresh
                                // timestamp rather than being removed.
                                item.Deleted = true;
                                item.ModifiedUtcTicks = DateTime.UtcNow.Ticks;
                                LogDebug($"Start() -> Deleted     - [{item.Type}]  Full Name [{relName}]  Size [{item.Size}]");

                                SyncRepository.Instance.UpdateSyncItemRecordById(Id, item);
                            }
                        }
                        break;

                    case WatcherChangeTypes.Renamed:
                        {
                            // Renamed events are raised with RenamedEventArgs, which carries the
                            // old path needed for the lookup.
                            RenamedEventArgs renamed = e as RenamedEventArgs;

                            var oldName = renamed.OldFullPath.Replace(_path, "");
                            var newName = renamed.FullPath.Replace(_path, "");
                            var item = _items.Values.SingleOrDefault(i => i.FullName.Equals(oldName));

                            if (item != null)
                            {
                                // Only the renamed entry itself changes. Items under a renamed
                                // directory keep their old names until a scan flags them as
                                // deleted and adds them again under the new path.
                                item.FullName = newName;
                                item.ModifiedUtcTicks = DateTime.UtcNow.Ticks;
                                LogDebug($"Start() -> Renamed     - [{item.Type}]  Old Name [{oldName}]  New Name [{newName}]  Size [{item.Size}]");

                                SyncRepository.Instance.UpdateSyncItemRecordById(Id, item);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex) { LogDebug($"FileSystemWatcher() -> Error occurs. {ex}"); }

            _itemSemaphore.Release();
        }

        private bool CanFileBeOpened(string filename)
        {
            // Directories pass without being opened. A file passes only if it can be opened
            // read-write with no sharing, and it is closed at once. A locked file (IOException), a
            // read-only or denied file (UnauthorizedAccessException) or a vanished path
            // (FileNotFoundException, an IOException) gives false. Other exceptions propagate.
            bool result = true;

            try
            {
                var attributes = File.GetAttributes(filename);

                if ((attributes & FileAttributes.Directory) == FileAttributes.Directory) { return true; }
                else { File.Open(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close(); }
            }
            catch (IOException) { result = false; }
            catch (UnauthorizedAccessException) { result = false; }

            return result;
        }
    }

    /// <summary>
    /// Compares items by relative FullName. The constructor flag decides whether the Deleted flag
    /// must also match. GetHashCode uses FullName alone, which stays consistent with Equals in both
    /// modes, and it throws for a null item.
    /// </summary>
    class SyncItemFullNameComparer : EqualityComparer<SyncItem>
    {
        private bool _ignoreDelete;

        public SyncItemFullNameComparer(bool ignoreDelete = false) { _ignoreDelete = ignoreDelete; }

        public override bool Equals(SyncItem i1, SyncItem i2)
        {
            if ((i1 == null) && (i2 == null)) { return true; }
            if ((i1 == null) || (i2 == null)) { return false; }
            if (!_ignoreDelete && !i1.Deleted.Equals(i2.Deleted)) { return false; }
            return (i1.FullName == i2.FullName);
        }

        public override int GetHashCode(SyncItem item)
        {
            return item.FullName.GetHashCode();
        }
    }
}
