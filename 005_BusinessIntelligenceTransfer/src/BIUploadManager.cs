using TellaVik.Statistics.ControlConfig;
using BusinessIntelligenceTransfer;
using BusinessIntelligenceTransfer.Statistics;
using BusinessIntelligenceTransfer.Uploader;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessIntelligenceTransfer
{
    public sealed class BIUploadManager : System.IDisposable
    {
        private string _uapBISource;               // uap business intelligence directory
        private string _desktopBISource;           // desktop business intelligence directory
        private string _clientSerialNumber;        // BIOS serial number
        private List<string> _uploadFileList;      // all business intelligene report name list

        // Object for locking the Task
        private static SemaphoreSlim _concurrencySemaphore = new SemaphoreSlim(_maxConcurrency, _maxConcurrency);

        // Set the maximum concurrency to be used by our tasks
        const int _maxConcurrency = 1;           // Maximum one for sending data to BI server

        const string RCD = ".rcd";
        const string ABI = ".abi";

        private const string _className = "BIUploadManager";

        private bool _isDebugBI = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="clientSerialNumber">BIOS serial number</param>
        public BIUploadManager(string clientSerialNumber, bool isDebugBI = false)
        {
            _uapBISource = string.Empty;
            _desktopBISource = string.Empty;
            _clientSerialNumber = clientSerialNumber;
            _uploadFileList = new List<string>();
            _isDebugBI = isDebugBI;
        }

        public Dictionary<string, string> GetAllTrackIdAndPath()
        {
            Dictionary<string, string> pathMap = new Dictionary<string, string>();
            try
            {
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey keyRegistry = localMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\BIConfig");
                if (keyRegistry != null)
                {
                    string[] subKeyNames = keyRegistry.GetSubKeyNames();
                    foreach (string subKeyName in subKeyNames)
                    {
                        try
                        {
                            RegistryKey subKey = localMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\BIConfig\" + subKeyName);
                            string currentPath = subKey.GetValue("folder") as string;
                            string currentTrackId = subKey.GetValue("trackid") as string;
                            string path = currentPath.ToString();
                            string abitrackid = currentTrackId.ToString();
                            pathMap.Add(abitrackid, path);
                        }
                        catch (Exception e)
                        {
                            BILog.LogCritical(_className, "[GetAllTrackIdAndPath] exception: " + e.ToString());
                        }
                    }
                }
            }
            catch (Exception)
            {
                pathMap.Clear();
                pathMap = null;
            }

            return pathMap;
        }

        /// <summary>
        /// Send all model business intelligenece report
        /// </summary>
        public async Task<BIUploadStatus> SendBIAllReportAsync()
        {
            BIUploadStatus ret = BIUploadStatus.Fail;

            return await Task.Run(async () =>
            {
                Dictionary<string, string> pathMap = GetAllTrackIdAndPath();
                if (pathMap == null)
                {                    
                    return ret;
                }

                foreach(var pathPair in pathMap)
                {
                    // Assign new task into the TaskFactory
                    await Task.Factory.StartNew(
                        async () =>
                        {
                            try
                            {
                                // Wait to enter the semaphore. If the concurrency level is
                                // reached then Task will wait here until a semaphore slot
                                // becomes available.
                                await _concurrencySemaphore.WaitAsync();

                                string trackId = pathPair.Key;
                                string path = pathPair.Value;
                                List<string> AbiFileList = GetAllAbiFileListByPath(path);
                                if (AbiFileList != null)
                                {
                                    // set BIRecorder to ABIHandler and execute Handle() function
                                    ret = await UploadBIByFileList(AbiFileList, path, trackId);
                                }

                                return;
                            }
                            catch (Exception e)
                            {
                                BILog.LogCritical(_className, "[SendBIAllReportAsync] Exception: " + e.ToString());
                            }
                            finally
                            {
                                // release semaphoreSlim for using later
                                _concurrencySemaphore.Release();
                            }
                        }).Unwrap();
                }

                return ret;
            });
        }

        /// <summary>
        /// Send business intelligenece record file lists
        /// </summary>
        public async Task<BIUploadStatus> SendBIReportAsync(string UapBISource, string DesktopBISource)
        {
            BIUploadStatus ret = BIUploadStatus.Fail;

            if (string.IsNullOrEmpty(UapBISource) || string.IsNullOrEmpty(DesktopBISource))
            {
                return BIUploadStatus.PathFail;
            }

            return await Task.Run(async () =>
            {
                // Set UAP and Desktop path and get all required file path lists.
                _uapBISource = UapBISource;
                _desktopBISource = DesktopBISource;
                ret = GetAllAbiFileList();
                if (ret != BIUploadStatus.Success)
                {
                    return ret;
                }
                List<string> uploadFileList = _uploadFileList.ToList();

                // Assign new task into the TaskFactory
                await Task.Factory.StartNew(
                    async () =>
                    {
                        try
                        {
                            // Wait to enter the semaphore. If the concurrency level is
                            // reached then Task will wait here until a semaphore slot
                            // becomes available.
                            await _concurrencySemaphore.WaitAsync();

                            // set BIRecorder to ABIHandler and execute Handle() function
                            ret = await UploadBIByFileList(uploadFileList, UapBISource);

                            return;
                        }
                        catch (Exception e)
                        {
                            BILog.LogCritical(_className, "[SendBIReportAsync] exception: " + e.ToString());
                        }
                        finally
                        {
                            // release semaphoreSlim for using later
                            _concurrencySemaphore.Release();
                        }
                    }).Unwrap();

                return ret;
            });
        }


        /// <summary>
        /// Object dispose
        /// </summary>
        public void Dispose()
        {
            try
            {
                // _concurrencySemaphore is static: every manager shares it, so it outlives this one
            }
            catch (Exception)
            { }
            finally
            {
                // Suppress finalization of the object once because we don't use this object anymore
                System.GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Upload BI report by a given file lists.
        /// </summary>
        /// <param name="recordList"></param>
        /// <param name="configDir"></param>
        /// <param name="trackId"></param>
        private async Task<BIUploadStatus> UploadBIByFileList(List<string> recordList, string configDir, string trackId = "")
        {
            BIUploadStatus result = BIUploadStatus.Fail;
            // Config loading must run after BIOSserial
            if (!ConfigUtils.LoadConfig(configDir, _clientSerialNumber))
            {
                // Config is invalid. Renew config.
                ConfigUtils.ResetConfig();
            }

            if (ConfigUtils.CheckUploadPeriod())
            {
                // Execute all file abi and bidb in one task
                foreach (var fn in recordList)
                {
                    var record = new BIFileInfo();
                    record.FilePath = fn;
                    record.ClientSerialNumber = _clientSerialNumber;
                    record.IsDebugBI = _isDebugBI;
                    record.TrackID = trackId;

                    var handler = new AbiHandler(new SqliteDataHandler(null));
                    result = await handler.Handle(record);
                }

                // Record latest server type to registry
                CommonUtils.RecordLastBIServer(PayloadUploader.LastBIServer);
            }

            // Save config
            ConfigUtils.SaveConfig(configDir, _clientSerialNumber);

            return result;
        }

        private bool RemoveFile(FileInfo fnInfo)
        {
            try
            {
                fnInfo.Delete();
            }
            catch
            { }

            return true;
        }

        /// <summary>
        /// Get all UAP and DT paths abi file lists
        /// </summary>
        /// <returns>All model abi file list in the directory</returns>
        private BIUploadStatus GetAllAbiFileList()
        {
            BIUploadStatus ret = BIUploadStatus.NoRecords;

            try
            {
                var needSearchPaths = new List<string>();
                _uploadFileList.Clear();

                var uapBiFiles = new List<string>();
                if (Directory.Exists(_uapBISource))
                {
                    uapBiFiles = Directory.GetFiles(_uapBISource, "*" + RCD).ToList();
                }

                if (Directory.Exists(_desktopBISource))
                {
                    uapBiFiles.AddRange(Directory.GetFiles(_desktopBISource, "*" + RCD).ToList());
                }

                foreach (var filepath in uapBiFiles)
                {
                    if (File.GetLastWriteTimeUtc(filepath).AddDays(1) < System.DateTime.UtcNow)
                    {
                        File.Move(filepath, filepath.Replace(RCD, ABI));
                    }
                }

                if (Directory.Exists(_uapBISource))
                {
                    if (!CommonUtils.IsSymbolicDir(_uapBISource))
                    {
                        needSearchPaths.AddRange(Directory.GetFiles(_uapBISource, "*" + ABI).ToList());
                        needSearchPaths.AddRange(Directory.GetFiles(_uapBISource, "*" + SqliteHelper.BIDB).ToList());
                    }
                    else
                    {
                        BILog.Log(_className, "[GetAllAbiFileList] Detect Symbolic directory. Do nothing.");
                    }
                }

                if (Directory.Exists(_desktopBISource))
                {
                    if (!CommonUtils.IsSymbolicDir(_desktopBISource))
                    {
                        needSearchPaths.AddRange(Directory.GetFiles(_desktopBISource, "*" + ABI).ToList());
                        needSearchPaths.AddRange(Directory.GetFiles(_desktopBISource, "*" + SqliteHelper.BIDB).ToList());
                    }
                    else
                    {
                        BILog.Log(_className, "[GetAllAbiFileList] Detect Symbolic directory. Do nothing.");
                    }
                }

                if (needSearchPaths.Count == 0)
                {
                    return BIUploadStatus.NoRecords;
                }

                foreach (var file in needSearchPaths)
                {
                    if (file.Contains(SqliteHelper.BIDB))
                    {
                        _uploadFileList.Add(file);
                        continue; //skip .bidb file
                    }

                    try
                    {
                        var fninfo = new FileInfo(file);

                        // File size over upload limited. Remove it.
                        if (fninfo.Length >= 52428800)
                        {
                            RemoveFile(fninfo);
                            continue;
                        }

                        // File create time over 180 natural days. Remove it.
                        if (System.DateTime.Now > fninfo.LastWriteTime.AddDays(180))
                        {
                            RemoveFile(fninfo);
                            continue;
                        }

                        _uploadFileList.Add(file);
                    }
                    catch (Exception) { }
                }

                ret = _uploadFileList.Count > 0 ? BIUploadStatus.Success : BIUploadStatus.FileNotExisted;
            }
            catch (Exception e)
            {
                BILog.LogCritical(_className, "[GetAllAbiFileList] exception: " + e.ToString());
                ret = BIUploadStatus.Fail;
            }

            return ret;
        }

        private List<string> GetAllAbiFileListByPath(string path)
        {
            var allFilesPaths = new List<string>();
            List<string> paths = new List<string>();

            try
            {
                if (Directory.Exists(path))
                {
                    if (CommonUtils.IsSymbolicDir(path))
                    {
                        BILog.Log(_className, "[GetAllAbiFileListByPath] Detect Symbolic directory. Do nothing.");
                        return allFilesPaths;
                    }

                    paths = Directory.GetFiles(path, "*" + ABI).ToList();
                }

                if (paths.Count > 0)
                {
                    foreach (var file in paths)
                    {
                        try
                        {
                            var fninfo = new FileInfo(file);

                            // File size over upload limited. Remove it.
                            if (fninfo.Length >= 52428800L)
                            {
                                RemoveFile(fninfo);
                                continue;
                            }

                            // File create time over 180 natural days. Remove it.
                            if (System.DateTime.Now > fninfo.LastWriteTime.AddDays(180))
                            {
                                RemoveFile(fninfo);
                                continue;
                            }

                            allFilesPaths.Add(file);
                        }
                        catch (Exception) { }
                    }
                }

                if (Directory.Exists(path))
                {
                    paths = Directory.GetFiles(path, "*" + SqliteHelper.BIDB).ToList();
                }

                if (paths.Count > 0)
                {
                    allFilesPaths.AddRange(paths);
                }
                

                if (allFilesPaths.Count <= 0)
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                BILog.LogCritical(_className, "[GetAllAbiFileListByPath] exception: " + e.ToString());
                allFilesPaths = null;
            }

            return allFilesPaths;
        }
    }
}
