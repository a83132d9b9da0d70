/*
 * Stores tracking events in a SQLite table named BIData and reads them back for upload.
 * WriteEventItemSqliteAsync creates the table if needed and then either raises the count of a
 * recent identical event or inserts a row. MergeSQLiteRecord deletes rows that are too old or fail
 * hash checks and groups the rest by configuration into the caller's container, while
 * DeleteSQLiteRecordByGuid removes rows by GUID. Each public method opens its own connection and
 * logs exceptions instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dapper;
using System.Data.SQLite;
using BusinessIntelligence.ProtoBuf;

namespace BusinessIntelligenceTransfer.Statistics
{
    public class SqliteHelper
    {
        const string _className = nameof(SqliteHelper);
        const string _connectionPrefix = "data source=";
        const string _selectAllBIDataScript = @"SELECT * FROM BIData";
        /// <summary>
        /// Dapper expands the list parameter into one parameter per GUID.
        /// </summary>
        const string _deleteBIDataByGuidScript = @"DELETE FROM BIData WHERE GUID IN @Guids";
        const string _deleteOneBIDataByGuidScript = @"DELETE FROM BIData WHERE GUID = @Guid";
        /// <summary>
        /// Matches only the six event-identity columns; a NULL Category or Label never equals
        /// anything in SQL, so such events never match.
        /// </summary>
        const string _selectSameBIDataScript = @"SELECT * FROM BIData WHERE 
Subject = @Subject 
AND Category = @Category 
AND AppId = @AppId 
AND Action = @Action 
AND Page = @Page 
AND Label = @Label";

        const string _insertBIDataScript = @"INSERT INTO BIData VALUES (
@GUID,
@ClientTime,
@SN,
@DeviceUUID,
@Model,
@ProductType,
@CallerAppName,
@ManufacturingDate,
@Lang,
@CallerAppVer,
@CallerOSVer,
@CallerServiceVer,
@Subject,
@Category,
@AppId,
@Action,
@Page,
@Label,
@Count,
@Reserved,
@Hash)";

        /// <summary>
        /// GUID is the primary key, so inserting an existing GUID throws and the write returns
        /// Fail.
        /// </summary>
        const string _createBIDataScript = @"
CREATE TABLE IF NOT EXISTS BIData (
    GUID VARCHAR(70),
    ClientTime DATETIME,
    SN VARCHAR(65),
    DeviceUUID VARCHAR(70),
    Model VARCHAR(64),
    ProductType INTEGER,
    CallerAppName VARCHAR(40),
    ManufacturingDate DATETIME,
    Lang VARCHAR(20),
    CallerAppVer VARCHAR(30),
    CallerOSVer VARCHAR(30),
    CallerServiceVer VARCHAR(30),
    Subject INTEGER,
    Category VARCHAR(512),
    AppId INTEGER,
    Action INTEGER,
    Page INTEGER,
    Label VARCHAR(256),
    Count INTEGER,
    Reserved VARCHAR(256),
    Hash VARCHAR(800),
    CONSTRAINT BIData_PK PRIMARY KEY (GUID)
)";
        public const string BIDB = ".bidb";

        /// <summary>
        /// 開啟 SQLite 讀取未處理的事件, 併入統計.
        /// </summary>
        /// <param name="statisticsContainer"></param>
        /// <param name="dbPath"></param>
        /// <param name="sn"></param>
        /// <returns></returns>
        public BIUploadStatus MergeSQLiteRecord(Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> statisticsContainer, string dbPath, string sn)
        {
            BIUploadStatus status = BIUploadStatus.Fail;
            try
            {
                using (var conn = new SQLiteConnection(_connectionPrefix + dbPath))
                {
                    conn.Open();

                    // A missing table makes this query throw, and the result is Fail.
                    IEnumerable<BIEventData> allBIData = conn.Query<BIEventData>(_selectAllBIDataScript);
                    // Rows run oldest first, so each group's new events are appended in ascending
                    // client time.
                    foreach (var data in allBIData.OrderBy(b => b.ClientTime).ToList())
                    {
                        // Invalid rows are deleted as they are met, and valid rows stay in the
                        // table.
                        if (!VerifyClientTime(data.ClientTime) || !VerifyHashData(data.Hash, data, sn))
                        {
                            conn.Execute(_deleteOneBIDataByGuidScript, new { Guid = data.GUID });
                            continue;
                        }

                        // Only these four fields form the group key; rows differing in serial,
                        // model or other columns share a group when these match.
                        var configSetKey = new BITrackingEventConfigSet()
                        {
                            Service_Version = data.CallerServiceVer,
                            CallerOSVersion = data.CallerOSVer,
                            UI_Language = data.Lang,
                            UAP_Version = data.CallerAppVer
                        };
                        var eventDataSetValue = new BITrackingEventDataSet()
                        {
                            EventSubject = data.Subject,
                            EventPage = data.Page,
                            EventAction = data.Action,
                            EventAppID = data.AppId,
                            EventCategory = data.Category,
                            EventLabel = data.Label,
                            EventCount = data.Count,
                            EventClientTime = data.ClientTime,
                            Reserved = data.Reserved,
                            GUID = data.GUID
                        };
                        if (!statisticsContainer.ContainsKey(configSetKey))
                        {
                            var eventDataSet = new BITrackingEventConfigSet();
                            eventDataSet.Client_Events.Add(eventDataSetValue);
                            statisticsContainer.Add(configSetKey, eventDataSet);
                        }
                        else
                        {
                            statisticsContainer[configSetKey].Client_Events.Add(eventDataSetValue);
                        }
                    }
                }
                // This counts groups, not events, including groups present before the call. If an
                // exception occurs, deletions made before it still stand.
                if (statisticsContainer.Count > 0)
                {
                    status = BIUploadStatus.Success;
                }
                else
                {
                    status = BIUploadStatus.NoRecords;
                }
            }
            catch (Exception ex)
            {
                BILog.LogCritical(_className, "[MergeSQLiteRecord] exception: " + ex.ToString());
            }
            return status;
        }

        /// <summary>
        /// 刪除已知的處理完成事件記錄.
        /// </summary>
        /// <param name="guidList"></param>
        /// <param name="dbPath"></param>
        public void DeleteSQLiteRecordByGuid(List<string> guidList, string dbPath)
        {
            try
            {
                using (var conn = new SQLiteConnection(_connectionPrefix + dbPath))
                {
                    conn.Open();

                    // Failures are logged and swallowed, so the caller gets no failure signal.
                    conn.Execute(_deleteBIDataByGuidScript, new { Guids = guidList });
                }
            }
            catch (Exception ex)
            {
                BILog.LogCritical(_className, "[DeleteSQLiteRecordByGuid] exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// 寫入最新埋點事件到SQLite.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="dbPath"></param>
        /// <returns></returns>
        public BIUploadStatus WriteEventItemSqliteAsync(BIEventData data, string dbPath)
        {
            // Starting at Success means null data returns Success without opening the database.
            BIUploadStatus status = BIUploadStatus.Success;
            try
            {
                using (var conn = new SQLiteConnection(_connectionPrefix + dbPath))
                {
                    if (data == null)
                    {
                        return status;
                    }

                    conn.Open();
                    conn.Execute(_createBIDataScript);

                    var queryData = conn.Query<BIEventData>(_selectSameBIDataScript, new { Subject = data.Subject, Category = data.Category, AppId = data.AppId, Action = data.Action, Page = data.Page, Label =  data.Label }).OrderByDescending(b => b.ClientTime).ToList();
                    if (queryData.Count() > 0)
                    {
                        // 10 分鐘內累加紀錄.
                        BIEventData tempData = queryData[0];
                        // If the newest match is 7 minutes older than data.ClientTime, its Count
                        // rises; at 11 minutes a new row is inserted. A data.ClientTime earlier
                        // than the stored one gives a negative gap, which also merges.
                        if ((data.ClientTime - tempData.ClientTime) < TimeSpan.FromMinutes(10))
                        {
                            // Adds exactly one whatever data.Count holds, and leaves Hash as is,
                            // which still verifies since Count is not hashed.
                            conn.Execute("UPDATE BIData SET Count = @Count WHERE GUID = @GUID", new { Count = (tempData.Count + 1), GUID = tempData.GUID });
                            return status;
                        }
                    }
                    // The caller's GUID and Hash are written as given; this method computes no
                    // hash.
                    conn.Execute(_insertBIDataScript, data);
                }
            }
            catch (Exception ex)
            {
                status = BIUploadStatus.Fail;
                BILog.LogCritical(_className, "[WriteEventItemSqliteAsync] Exception :" + ex.ToString());
            }

            return status;
        }

        /// <summary>
        /// 確認hash內容.
        /// </summary>
        /// <param name="biData"></param>
        /// <returns></returns>
        private bool VerifyHashData(string hash, BIEventData biData, string sn)
        {
            bool verifyResult = false;

            if (string.IsNullOrWhiteSpace(hash))
            {
                return verifyResult;
            }

            // Each field is followed by a semicolon, the last included. Subject 1, Page 2, Action
            // 3, AppId 5, Category c, Label l and CallerAppVer 1.0 give 1;2;3;5;c;l; followed by
            // the millisecond time, a semicolon and 1.0;.
            StringBuilder strBld = new StringBuilder();
            strBld.Append(biData.Subject);
            strBld.Append(";");
            strBld.Append(biData.Page);
            strBld.Append(";");
            strBld.Append(biData.Action);
            strBld.Append(";");
            strBld.Append(biData.AppId);
            strBld.Append(";");
            strBld.Append(biData.Category);
            strBld.Append(";");
            strBld.Append(biData.Label);
            strBld.Append(";");
            strBld.Append(biData.ClientTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            strBld.Append(";");
            strBld.Append(biData.CallerAppVer);
            strBld.Append(";");
            AesDesktopEncryptDecrypt aes = new AesDesktopEncryptDecrypt(sn);
            // The decrypted hash must equal this text exactly; Count, Reserved, Model and other
            // fields are not covered.
            if (aes.Decrypt(hash).Equals(strBld.ToString()))
            {
                verifyResult = true;
            }

            return verifyResult;
        }

        private bool VerifyClientTime(DateTime clientTime)
        {
            // A row fails once UTC now is more than 90 days past its ClientTime: 91 days old is
            // deleted and exactly 90 days is kept. ClientTime is compared as stored, without
            // conversion.
            if ((DateTime.UtcNow > clientTime + TimeSpan.FromDays(90)))
            {
                return false;
            }

            return true;
        }

    }

    /// <summary>
    /// 單筆事件資料.
    /// </summary>
    public class BIEventData
    {
        /// <summary>
        /// SQLite 內容的 Primary KEY.
        /// </summary>
        public string GUID { get; set; }
        public DateTime ClientTime { get; set; }
        /// <summary>
        /// A value read from the SN column replaces this default.
        /// </summary>
        public string SN { get; set; } = "n/a";
        /// <summary>
        /// 注意 Device UUID 用這個欄位表示裝置序號.
        /// </summary>
        public string DeviceUUID { get; set; }
        public string Model { get; set; }
        public int ProductType { get; set; }
        public string CallerAppName { get; set; }
        public DateTime ManufacturingDate { get; set; }
        public string Lang { get; set; }
        public string CallerAppVer { get; set; }
        public string CallerServiceVer { get; set; }
        public string CallerOSVer { get; set; }
        public int Subject { get; set; }
        public string Category { get; set; }
        public int AppId { get; set; }
        public int Action { get; set; }
        public int Page { get; set; }
        public int Count { get; set; }
        public string Label { get; set; }
        public string Reserved { get; set; }
        public string Hash { get; set; }
    }
}
