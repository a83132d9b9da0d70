/*
 * Builds an in-memory upload payload of tracking events grouped by configuration, from one of two
 * sources at _filePath: an AES-encrypted line file read by ParserAndStatistics, or a SQLite
 * database merged through SqliteHelper by ParseSqliteData. In the line file, a configuration line
 * selects the current group, and each later event line is either added to that group or folded
 * into an equal event already there by summing counts. Callers then drain the container with
 * repeated ExtractBatchSizeData calls and use RefreshReadyFlag to learn whether events remain.
 */
using BusinessIntelligence.ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace BusinessIntelligenceTransfer.Statistics
{
    /// <summary>
    /// Statistics event records by rule and create an object
    /// </summary>
    internal sealed class SemanticsStatistics : IDisposable
    {
        /// <summary>
        /// Values must match positions in the classify array of GetRecordType, which casts the
        /// matching position straight to this enum: 0 is EVENT, 1 is CONFIG.
        /// </summary>
        enum RecordType
        {
            EVENT = 0,
            CONFIG = 1,
            UNKNOWN = 99,
        }

        string _filePath;
        /// <summary>
        /// Each value's Client_Events holds its key's events. Lookups use freshly built or
        /// deserialized keys, so grouping depends on how BITrackingEventConfigSet defines Equals
        /// and GetHashCode.
        /// </summary>
        Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> _statisticsContainer;
        /// <summary>
        /// Group that line-file events go to; while it is null, the dictionary lookup for an event
        /// throws, and the event is logged and dropped.
        /// </summary>
        BITrackingEventConfigSet _currentConfig;
        /// <summary>
        /// Scratch state shared with CountIndex: index counts elements visited by the duplicate
        /// scan, and resultIndex keeps the last match position.
        /// </summary>
        int resultIndex = 0;
        int index = 0;
        /// <summary>
        /// Set by ParseSqliteData on success and recomputed by RefreshReadyFlag;
        /// ParserAndStatistics leaves it unchanged.
        /// </summary>
        bool _readyToUpload;
        string _clientSerialNumber;

        /// <summary>
        /// Returns the live container rather than a copy; assigning replaces the dictionary that
        /// every other method works on.
        /// </summary>
        public Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> UploadPayload
        {
            get { return _statisticsContainer; }
            set { _statisticsContainer = value; }
        }

        public bool ReadyToUpload
        {
            get { return _readyToUpload; }
            set { _readyToUpload = value; }
        }

        /// <summary>
        /// Constractor
        /// </summary>
        /// <param name="filePath"></param>
        public SemanticsStatistics(string filePath, string clientSerialNumber)
        {
            _statisticsContainer = new Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet>();
            _filePath = filePath;
            _clientSerialNumber = clientSerialNumber;
            _currentConfig = null;
        }

        /// <summary>
        /// Parser and statistics
        /// </summary>
        /// <returns></returns>
        public async Task<BIUploadStatus> ParserAndStatistics()
        {
            BIUploadStatus uploadStatus = BIUploadStatus.Fail;
            // The existence check runs before any task starts, so a missing file returns PathFail
            // at once.
            if (!File.Exists(_filePath))
            {
                return BIUploadStatus.PathFail;
            }

            return await Task.Run(() =>
            {
                try
                {
                    string line = string.Empty;
                    using (StreamReader reader = new StreamReader(_filePath))
                    {
                        AesDesktopEncryptDecrypt aes = new AesDesktopEncryptDecrypt(_clientSerialNumber);

                        // Lines are handled in file order, so a configuration line governs the
                        // event lines after it until the next one.
                        while ((line = reader?.ReadLine()) != null)
                        {
                            string decryptResult = aes.Decrypt(line);
                            string postProcessSource = PostProcessSpecialCharacter(decryptResult);
                            MergeStatisticsRecord(postProcessSource, GetRecordType(postProcessSource));

                            line = string.Empty;
                        }
                        reader?.Close();

                        uploadStatus = CheckStatisticsListCount();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception here ends the loop with Fail, and records merged before it
                    // stay in the container.
                    BILog.LogError(nameof(SemanticsStatistics), "ParserAndStatistics Exception: " + ex.ToString());
                }
                return uploadStatus;
            });
        }

        public async Task<BIUploadStatus> ParseSqliteData()
        {
            BIUploadStatus uploadStatus = BIUploadStatus.Fail;
            if (!File.Exists(_filePath))
            {
                return BIUploadStatus.PathFail;
            }

            return await Task.Run(() =>
            {
                try
                {
                    //SQLite
                    SqliteHelper dbMerger = new SqliteHelper();
                    // Rows are added to whatever the container already holds.
                    uploadStatus = dbMerger.MergeSQLiteRecord(_statisticsContainer, _filePath, _clientSerialNumber);
                }
                catch (Exception ex)
                {
                    BILog.LogError(nameof(SemanticsStatistics), "ParseSqliteData Exception: " + ex.ToString());
                }
                
                if (uploadStatus == BIUploadStatus.Success)
                {
                    _readyToUpload = true;
                }
                
                return uploadStatus;
            });
        }

        /// <summary>
        /// Extract _statisticsContainer to small limited size container
        /// </summary>
        /// <param name="batchSize"></param>
        /// <returns></returns>
        public Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> ExtractBatchSizeData(int batchSize)
        {
            Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> payload = new Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet>();
            List<BITrackingEventDataSet> events;
            // gap is how many more events the batch may take. With batchSize 5, key A holding 3
            // and key B holding 4: A's whole list moves and gap becomes 2; B's first 2 are copied
            // out and removed, leaving 2, and the loop stops. A batchSize of 0 yields an empty
            // payload, and a negative one makes GetRange throw.
            int gap = batchSize;

            foreach (BITrackingEventConfigSet key in _statisticsContainer.Keys)
            {
                if (gap == 0)
                {
                    break;
                }

                if (_statisticsContainer[key].Client_Events.Count == 0)
                {
                    continue;
                }

                if (_statisticsContainer[key].Client_Events.Count > gap)
                {
                    // RemoveRange below drops the copied events from the source, so the next call
                    // resumes after them.
                    events = _statisticsContainer[key].Client_Events.GetRange(0, gap);

                    if (!payload.ContainsKey(key))
                    {
                        BITrackingEventConfigSet tmpConfig = new BITrackingEventConfigSet();
                        tmpConfig.Client_Events = events;
                        payload.Add(key, tmpConfig);
                    }
                    else
                    {
                        payload[key].Client_Events = events;
                    }

                    _statisticsContainer[key].Client_Events.RemoveRange(0, gap);

                    break;
                }
                else
                {
                    if (!payload.ContainsKey(key))
                    {
                        BITrackingEventConfigSet tmpConfig = new BITrackingEventConfigSet();
                        // The list object itself moves to the payload, and the source gets a fresh
                        // list rather than being cleared, so the payload's list stays intact.
                        tmpConfig.Client_Events = _statisticsContainer[key].Client_Events;
                        payload.Add(key, tmpConfig);
                    }
                    else
                    {
                        payload[key].Client_Events = _statisticsContainer[key].Client_Events;
                    }

                    gap -= _statisticsContainer[key].Client_Events.Count;//compute events count.
                    _statisticsContainer[key].Client_Events = new List<BITrackingEventDataSet>();//clear record
                }
            }

            // Payload values carry only Client_Events; configuration details stay on the shared
            // key objects.
            return payload;
        }

        public void RefreshReadyFlag()
        {
            foreach (BITrackingEventConfigSet key in _statisticsContainer.Keys)
            {
                if (_statisticsContainer[key].Client_Events.Count > 0)
                {
                    _readyToUpload = true;
                    return;
                }
            }
            _readyToUpload = false;
        }

        /// <summary>
        /// Post process for special character case
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        string PostProcessSpecialCharacter(string source)
        {
            // Doubles every backslash before JSON parsing: decrypted text C:\temp becomes
            // C:\\temp, which deserializes back to one backslash.
            return source.Replace("\\", "\\\\");
        }

        /// <summary>
        /// Plain substring search for a property name anywhere in the text, in array order, so a
        /// line holding both names counts as EVENT. Null, empty or unmatched text gives UNKNOWN,
        /// which MergeStatisticsRecord skips.
        /// </summary>
        RecordType GetRecordType(string info)
        {
            bool isValid = false;
            int recordTypeIndex = 0;

            string[] classify = new string[]{
                nameof(BITrackingEventDataSet.EventSubject),//顯示event紀錄字串明細
                nameof(BITrackingEventConfigSet.UI_Language)//顯示乃為CONFIG字串
            };

            if (string.IsNullOrEmpty(info))
            {
                return RecordType.UNKNOWN;
            }

            foreach (string key in classify)
            {
                if (info.Contains(key))
                {
                    isValid = true;
                    break;
                }

                recordTypeIndex += 1;
            }

            if (!isValid)
            {
                return RecordType.UNKNOWN;
            }

            return (RecordType)recordTypeIndex;
        }

        void MergeStatisticsRecord(string recordInfo, RecordType type = RecordType.UNKNOWN)
        {
            switch (type)
            {
                case RecordType.EVENT:
                    StatisticsBatchRecords(recordInfo);
                    break;
                case RecordType.CONFIG:
                    SetConfiguration(recordInfo);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Configuration instance
        /// </summary>
        /// <param name="recordInfo"></param>
        void SetConfiguration(string recordInfo)
        {
            BITrackingEventConfigSet config = new BITrackingEventConfigSet();
            config = GiftBoxRecordCast(config, recordInfo);
            //New configuration add to dictionary, else find key point to config; a record that does not cast leaves no current config.
            if (config == null)
            {
                _currentConfig = null;
            }
            else if (!_statisticsContainer.ContainsKey(config))
            {
                _currentConfig = config;
                // The config itself becomes the key, paired with a separate empty value whose
                // Client_Events collects events.
                _statisticsContainer.Add(_currentConfig, new BITrackingEventConfigSet());
            }
            else
            {
                //asign to currentconfig
                _currentConfig = config;
            }
        }

        /// <summary>
        /// Convert event record from file content and export statistical container.
        /// </summary>
        /// <param name="recordInfo">Event record</param>
        void StatisticsBatchRecords(string recordInfo)
        {
            try
            {
                resultIndex = index = 0;
                BITrackingEventDataSet ev = new BITrackingEventDataSet();
                ev = GiftBoxRecordCast(ev, recordInfo);
                if (ev == null)
                {
                    return;
                }
                //如果計算類別數量> 0代表已經有統計次數 : 原始次數 + 1新增次數.            
                if (_statisticsContainer[_currentConfig].Client_Events.Where(sv => CountIndex(sv, ev)).ToList().Count > 0)
                {
                    // Where with ToList visits every element, so resultIndex ends at the last
                    // equal event. With [X, Y, Y2] where Y and Y2 equal ev, resultIndex is 2, and
                    // only that entry grows by ev.EventCount.
                    _statisticsContainer[_currentConfig].Client_Events[resultIndex].EventCount += ev.EventCount;
                }
                else//else 沒有相同的累加，要增加紀錄.
                {
                    _statisticsContainer[_currentConfig].Client_Events.Add(ev);
                }
            }
            catch(Exception ex)
            {
                // Includes a null current configuration; the event is lost, but later lines still
                // run.
                BILog.LogError(nameof(SemanticsStatistics), "SemanticsStatistics EXception: " + ex.ToString());
            }
        }

        //Count Duplicate value add to Where method check value
        bool CountIndex(BITrackingEventDataSet sv, BITrackingEventDataSet ev)
        {
            // Uses the == operator of BITrackingEventDataSet, which compares references unless
            // that type overloads it.
            bool isSame = sv == ev;

            if (isSame)
            {
                resultIndex = index;
            }

            index++;

            return isSame;
        }

        void RemoveFile()
        {
            try
            {
                File.Delete(_filePath);
            }
            catch (Exception ex)
            {
                BILog.LogError(nameof(SemanticsStatistics), "RemoveFile : " + ex.ToString());
            }
        }

        /// <summary>
        /// Both NoRecords cases delete the source file on a task that is not awaited, so the file
        /// may still exist on return; with events present, the file is kept.
        /// </summary>
        BIUploadStatus CheckStatisticsListCount()
        {
            if (_statisticsContainer.Count == 0)
            {
                Task.Run(() => { RemoveFile(); });
                return BIUploadStatus.NoRecords;
            }

            if (_statisticsContainer.Where(k => k.Value.Client_Events.Count > 0).Count() == 0)
            {
                Task.Run(() => { RemoveFile(); });
                return BIUploadStatus.NoRecords;
            }

            return BIUploadStatus.Success;
        }

        /// <summary>
        /// Cast record to Class Object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="tc">Implement Class Object</param>
        /// <param name="info">Json Value</param>
        /// <returns></returns>
        T GiftBoxRecordCast<T>(T tc, string info) where T : class
        {
            // tc only selects the runtime type for the serializer. Null comes back after any
            // failure or when the result isn't a T.
            try
            {
                var jsonToBytes = Encoding.UTF8.GetBytes(info);
                MemoryStream mem = new MemoryStream(jsonToBytes);
                DataContractJsonSerializer recordJsonCast = new DataContractJsonSerializer(tc.GetType());

                T result = recordJsonCast.ReadObject(mem) as T;
                mem.Close();
                return result;
            }
            catch (Exception ex)
            {
                BILog.LogError(nameof(SemanticsStatistics), "Cast " + nameof(T) +" fail EXception: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Nothing is released; finalization is only suppressed.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
