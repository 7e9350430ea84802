/*
 * Runs one process-wide data-transfer engine that queues outgoing data for upload and serves app
 * data from a local SQLite database. Init builds the instance: it loads a platform implementation
 * by reflection, gets and upgrades the database, drops user-specific items when the stored user
 * name differs, and only then starts the platform. Public calls read and write rows under a lock
 * on the shared connection and ask the platform to start transmitting or updating. The Notify
 * methods, the outgoing-queue helpers and the error setters are internal, so only code in this
 * assembly can raise the events, drop queued items or set the error flags.
 */
using BraraVo.DataClasses;
using MobileDataTransferV2ServiceTypes;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Reflection;

namespace BraraVo
{
	public class MDT
	{
		internal const int AppDataSizeFileThreshhold = 1048576;

		private static MDT instance = null;

		/// <summary>
		/// Replaces any existing instance, shutting its platform down before the new one is built;
		/// the constructor does all setup synchronously, including platform startup.
		/// </summary>
		public static void Init(string applicationIdentifier, int appDataUpdateInterval, string authServiceURL, string MDTServiceURL, string userName, string password, string currentSecurityToken)
        {
			if (instance != null)
				DeInit();

            instance = new MDT(applicationIdentifier, appDataUpdateInterval, authServiceURL, MDTServiceURL, userName, password, currentSecurityToken);
        }

        /// <summary>
        /// With no instance this only leaves the field null; afterwards Instance returns null until
        /// Init runs again.
        /// </summary>
        public static void DeInit()
        {
			if (instance != null)
				instance.platform.Shutdown();

            instance = null;
        }

        /// <summary>
        /// Splitting on both characters with RemoveEmptyEntries makes a CRLF act as one break,
        /// because the empty piece between '\r' and '\n' is dropped.
        /// </summary>
        private static readonly char[] lineSplitChars = new char[] { '\n', '\r' };

        private IMDTPlatform platform;
        /// <summary>
        /// The shared connection; every public method that touches the database locks on this
        /// object, so it also serves as the lock.
        /// </summary>
        internal SQLiteConnection dbConnection;
        internal string applicationIdentifier;
        internal int appDataUpdateInterval;
        /// <summary>
        /// Starts as the token given to Init and is replaced by SetSecurityToken.
        /// </summary>
        internal string securityToken;
        internal string MDTServiceURL;
        internal MDTUploadServiceClient uploadService;
        internal MDTDownloadServiceClient downloadService;
        internal AuthenticationClient.AuthenticationClient authService;

        /// <summary>
        /// Backing fields for the Errored properties at the end of the class; writing these
        /// directly leaves the matching error set untouched.
        /// </summary>
        public bool _erroredGeneral;
        public bool _erroredUpload;
        public bool _erroredDownload;

        /// <summary>
        /// As HashSets, a repeated error message is kept only once.
        /// </summary>
        public HashSet<string> GeneralErrors { get; } = new HashSet<string>();
        public HashSet<string> UploadErrors { get; } = new HashSet<string>();
        public HashSet<string> DownloadErrors { get; } = new HashSet<string>();

        private MDT(string applicationIdentifier, int appDataUpdateInterval, string authServiceURL, string MDTServiceURL, string userName, string password, string currentSecurityToken)
        {
            this.applicationIdentifier = applicationIdentifier;
            this.appDataUpdateInterval = appDataUpdateInterval;
            this.securityToken = currentSecurityToken;
            this.MDTServiceURL = MDTServiceURL;
            this.uploadService = new MDTUploadServiceClient(MDTServiceURL);
            this.downloadService = new MDTDownloadServiceClient(MDTServiceURL);
            authService = new AuthenticationClient.AuthenticationClient(authServiceURL);

            // The platform type is found by copying the full name of the assembly holding
            // IMDTPlatform, renaming it, and asking for BraraVo.Platform.Platform in it, so
            // version, culture and key token are taken from this assembly; GetType with true
            // throws when the type cannot be loaded.
            AssemblyName an = new AssemblyName(typeof(IMDTPlatform).GetTypeInfo().Assembly.FullName);
            an.Name = "BraraVo.Platform"; // Name of assembly containing platform specific code
            Type t = Type.GetType("BraraVo.Platform.Platform, " + an.FullName, true);
            platform = (IMDTPlatform)Activator.CreateInstance(t);

            dbConnection = platform.GetDBConnection();
            // The upgrade runs before the UserName lookup, so a database lacking a DBVersion row
            // is brought to the current layout before any row is read.
            CheckAndUpgradeDB();
            MDTVariable userNameVar = dbConnection.Find<MDTVariable>("UserName");

            if(userNameVar != null)
            {
				// User names compare case-insensitively through ToLower, and a null stored or
				// given name throws here; on a change only rows flagged IsUserSpecific are
				// deleted, so shared app data survives a user switch.
				if (userNameVar.Value.ToLower() != userName.ToLower())
				{
					dbConnection.Execute("DELETE FROM AppDataItem WHERE IsUserSpecific = 1");
					userNameVar.Value = userName;
					dbConnection.InsertOrReplace(userNameVar);
				}
			}
            else
            {
				// On first run the user is only recorded; nothing is deleted.
				userNameVar = new MDTVariable() { Name = "UserName", Value = userName };
				dbConnection.InsertOrReplace(userNameVar);
			}

            // Startup comes last, once the database is upgraded and the user recorded, and
            // receives this instance.
            platform.Startup(this, authServiceURL, MDTServiceURL, userName, password);
        }

        /// <summary>
        /// Creates every table and writes DBVersion 2 in one transaction, so a fresh database
        /// already has the row that makes CheckAndUpgradeDB skip its upgrade.
        /// </summary>
        internal static void InitDB(SQLiteConnection dbConnection)
        {
            dbConnection.BeginTransaction();

			dbConnection.CreateTable<OutgoingItem>();
			dbConnection.CreateTable<AppDataItem>();
			dbConnection.CreateTable<AppDataItemChunk>();
			dbConnection.CreateTable<MDTVariable>();
			dbConnection.CreateTable<OptionalAppDataItem>();

			MDTVariable dbVersion = new MDTVariable() { Name = "DBVersion", Value = "2" };
			dbConnection.InsertOrReplace(dbVersion);

            dbConnection.Commit();
        }

        /// <summary>
        /// A missing DBVersion row marks the older layout: in one transaction the chunk table is
        /// dropped and recreated, losing any stored chunks, the optional-item table is created,
        /// AppDataItem gains OriginalFileName, and version 2 is written. Any existing DBVersion
        /// value skips all of this.
        /// </summary>
        private void CheckAndUpgradeDB()
        {
            MDTVariable dbVersion = dbConnection.Find<MDTVariable>("DBVersion");
            if (dbVersion == null)
            {
                dbConnection.BeginTransaction();
                dbConnection.DropTable<AppDataItemChunk>();
                dbConnection.CreateTable<AppDataItemChunk>();
                dbConnection.CreateTable<OptionalAppDataItem>();
                dbConnection.Execute(@"ALTER TABLE AppDataItem ADD COLUMN OriginalFileName varchar");
                dbVersion = new MDTVariable() { Name = "DBVersion", Value = "2" };
                dbConnection.InsertOrReplace(dbVersion);
                dbConnection.Commit();
            }
        }

        public static MDT Instance
        {
            get { return instance; }
        }

        public string PlatformTest()
        {
            return platform.test();
        }

        public void SetSecurityToken(string token)
        {
            this.securityToken = token;
            platform.NotifySecurityTokenUpdated();
        }

        /// <summary>
        /// The ID is returned only after the pool-thread work completes. The payload file is saved
        /// before the row is inserted, so a row is only written once its file was saved; a null
        /// array throws at data.Length and surfaces through the await.
        /// </summary>
        public async Task<Guid> SendData(byte[] data)
        {
            Guid id = Guid.NewGuid();
            await Task.Run(() =>
                {
                    var item = new OutgoingItem();
                    item.ID = id;
                    item.ApplicationIdentifier = applicationIdentifier;
                    item.DateAdded = DateTime.UtcNow;
                    item.DataLength = data.Length;
                    item.DataHash = platform.Hash(data);
                    platform.SaveOutgoingDataFile(item.ID, data);
                    lock (this.dbConnection)
                    {
                        this.dbConnection.Insert(item);
                    }

                    platform.StartTransmitting();
                });

            return id;
        }

        /// <summary>
        /// Every row still in OutgoingItem counts as transmitting; RemoveOutgoing is what deletes
        /// rows.
        /// </summary>
        public List<Guid> GetItemsStillTransmitting()
        {
            lock (this.dbConnection)
            {
                return this.dbConnection.Query<IDQueryValue>("SELECT ID FROM OutgoingItem").Select(i => i.ID).ToList();
            }
        }

        public List<string> GetAppDataIDList()
        {
            lock (this.dbConnection)
            {
                // Aliasing the column to Value lets sqlite-net map it onto the placeholder's
                // property by name.
                return this.dbConnection.Query<StringQueryPlaceholder>("SELECT AppDataID AS Value FROM AppDataItem").Select(i => i.Value).ToList();
            }
        }

        public List<OptionalAppDataItemStatus> GetOptionalAppDataList()
        {
            lock (this.dbConnection)
            {
                // Each row is copied into the public status type, which carries neither the
                // DownloadNew flag nor the chunk count.
                return this.dbConnection.Table<OptionalAppDataItem>().Select(i => new OptionalAppDataItemStatus(i)).ToList();
            }
        }

        /// <summary>
        /// Returns 100 when the current version is already the new one, -1 when the item is not
        /// selected for download, otherwise the percent of chunks stored, e.g. 3 of 12 chunks gives
        /// 25. Throws ArgumentException for an unknown identifier.
        /// </summary>
        public float GetOptionalItemDownloadStatus(string appDataIdentifier)
        {
            lock (this.dbConnection)
            {
                OptionalAppDataItem o = this.dbConnection.Find<OptionalAppDataItem>(appDataIdentifier);
                if (o == null)
                    throw new ArgumentException("Invalid optional app data item identifier");
                if (o.CurrentVersion == o.NewVersion)
                    return 100.0f;
                if (!o.DownloadNew)
                    return -1.0f;
                else
                {
                    // Only chunks of the offered version are counted. The division is in float, so
                    // a NewVersionDownloadChunks of 0 yields infinity, or NaN with no chunks,
                    // instead of an exception.
                    int chunks = this.dbConnection.ExecuteScalar<int>("SELECT COUNT(AppDataID) FROM AppDataItemChunk WHERE AppDataID = ? AND Version = ?", appDataIdentifier, o.NewVersion);
                    return 100.0f * chunks / o.NewVersionDownloadChunks;
                }
            }
        }

        /// <summary>
        /// An unknown identifier throws before anything changes; the update is started only after
        /// the flag is saved and the lock released.
        /// </summary>
        public void StartDownloadingOptionalItem(string appDataIdentifier)
        {
            lock (this.dbConnection)
            {
                OptionalAppDataItem o = this.dbConnection.Find<OptionalAppDataItem>(appDataIdentifier);
                if (o == null)
                    throw new ArgumentException("Invalid optional app data item identifer");
                o.DownloadNew = true;
                this.dbConnection.Update(o);
            }
            this.platform.StartAppDataUpdate();
        }

        /// <summary>
        /// Unknown identifiers are ignored. Chunk rows of every version are deleted along with the
        /// temp file, so a later start counts from zero; CurrentVersion and any installed data
        /// stay.
        /// </summary>
        public void CancelDownloadingOptionalItem(string appDataIdentifier)
        {
            lock (this.dbConnection)
            {
                OptionalAppDataItem o = this.dbConnection.Find<OptionalAppDataItem>(appDataIdentifier);
                if (o != null)
                {
                    o.DownloadNew = false;
                    this.dbConnection.Update(o);
                    this.platform.DeleteAppDataTempFile(appDataIdentifier);
                    this.dbConnection.Execute("DELETE FROM AppDataItemChunk WHERE AppDataID = ?", appDataIdentifier);
                }
            }
        }

        /// <summary>
        /// Unknown identifiers are ignored. The optional row is kept with CurrentVersion 0 so it
        /// still lists as not installed, while the data file, temp file, AppDataItem row and all
        /// its chunks are removed.
        /// </summary>
        public void DeleteOptionalItem(string appDataIdentifier)
        {
            lock (this.dbConnection)
            {
                OptionalAppDataItem o = this.dbConnection.Find<OptionalAppDataItem>(appDataIdentifier);
                if (o != null)
                {
                    o.DownloadNew = false;
                    o.CurrentVersion = 0;
                    this.dbConnection.Update(o);
                    this.platform.DeleteAppDataFile(appDataIdentifier);
                    this.platform.DeleteAppDataTempFile(appDataIdentifier);
                    this.dbConnection.Delete<AppDataItem>(appDataIdentifier);
                    this.dbConnection.Execute("DELETE FROM AppDataItemChunk WHERE AppDataID = ?", appDataIdentifier);
                }
            }
        }

        public int GetAppDataVersion(string appDataIdentifier)
        {
            lock (this.dbConnection)
            {
                // ExecuteScalar<int> yields 0 when no row matches, so an unknown identifier reads
                // as version 0.
                return this.dbConnection.ExecuteScalar<int>("SELECT Version FROM AppDataItem WHERE AppDataID = ?", appDataIdentifier);
            }
        }

        /// <summary>
        /// Returns null for data held inline; with an empty blob, or no row at all, the platform is
        /// asked for the path.
        /// </summary>
        public string GetAppDataFilePath(string appDataIdentifier)
        {
            lock (this.dbConnection)
            {
                byte[] data = this.dbConnection.ExecuteScalar<byte[]>("SELECT Data FROM AppDataItem WHERE AppDataID = ?", appDataIdentifier);
                // An item kept on disk has an empty Data blob.
                if (data != null && data.Length > 0)
                    return null;
            }

            return platform.GetAppDataFilePath(appDataIdentifier);
        }

        /// <summary>
        /// Null when no row exists; an empty blob is replaced by the file's bytes, or by null when
        /// the platform gives no path.
        /// </summary>
        public byte[] GetAppDataItem(string appDataIdentifier)
        {
            byte[] result;
            lock (this.dbConnection)
            {
                result = this.dbConnection.ExecuteScalar<byte[]>("SELECT Data FROM AppDataItem WHERE AppDataID = ?", appDataIdentifier);
            }

            if (result != null && result.Length == 0)
            {
                string path = platform.GetAppDataFilePath(appDataIdentifier);
                if (path == null)
                    return null;
                result = platform.ReadFullFile(path);
            }
            return result;
        }

        /// <summary>
        /// Gunzips the stored bytes; a missing item passes null to MemoryStream, which throws
        /// ArgumentNullException.
        /// </summary>
        public byte[] GetAppDataCompressedItem(string appDataIdentifier)
        {
            var input = new MemoryStream(GetAppDataItem(appDataIdentifier), false);
            var deflate = new GZipStream(input, CompressionMode.Decompress);
            var output = new System.IO.MemoryStream();
            deflate.CopyTo(output);
            return output.ToArray();
        }

        public string GetAppDataString(string appDataIdentifier)
        {
            // A missing item makes data null, so data.Length throws.
            byte[] data = GetAppDataItem(appDataIdentifier);
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }

        public string GetAppDataCompressedString(string appDataIdentifier)
        {
            byte[] data = GetAppDataCompressedItem(appDataIdentifier);
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }

        public Dictionary<string, string> GetAppDataCompressedDictionary(string appDataIdentifier)
        {
            String temp = GetAppDataCompressedString(appDataIdentifier);
            // Each line holds key, tab, value. Text after a second tab is dropped, a repeated key
            // keeps its last value, and a line with no tab throws IndexOutOfRangeException; for
            // example the lines "a\tb" and "c\td\te" give a→b and c→d.
            var lines = temp.Split(lineSplitChars, StringSplitOptions.RemoveEmptyEntries);
            var result = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                var lineParts = line.Split('\t');
                result[lineParts[0]] = lineParts[1];
            }
            return result;
        }

        public List<string> GetAppDataCompressedList(string appDataIdentifier)
        {
            String temp = GetAppDataCompressedString(appDataIdentifier);
            // Blank lines vanish through RemoveEmptyEntries, but lines of only spaces are kept.
            return new List<string>(temp.Split(lineSplitChars, StringSplitOptions.RemoveEmptyEntries));
        }

        public void ForceStartAppDataUpdate()
        {
            platform.StartAppDataUpdate();
        }

        /// <summary>
        /// Single-column result holders; sqlite-net Query maps result columns onto properties by
        /// name.
        /// </summary>
        class IDQueryValue
        {
            public Guid ID { get; set; }
        }

        class StringQueryPlaceholder
        {
            public string Value { get; set; }
        }

        internal void RemoveOutgoing(OutgoingItem item)
        {
            lock (this.dbConnection)
            {
                // The file is deleted before the row, so if deleting the file throws, the row
                // stays queued.
                this.platform.DeleteOutgoingDataFile(item.ID);
                this.dbConnection.Delete(item);
            }
        }

        /// <summary>
        /// Takes the connection as an argument and does no locking itself. All rows are loaded and
        /// then sorted in memory: false orders before true, so items that already have an UploadKey
        /// come first, each group oldest DateAdded first.
        /// </summary>
        internal static List<OutgoingItem> GetUnsentOutgoingItems(SQLiteConnection dbConnection)
        {
            return dbConnection.Table<OutgoingItem>().ToList().OrderBy(oi => oi.UploadKey == null).ThenBy(oi => oi.DateAdded).ToList();
        }

        public event AppDataUpdatedEventHandler AppDataUpdated;

        public event DataSendCompleteEventHandler DataSendComplete;

        internal void NotifyAppDataUpdated()
        {
            // Raises the event only when it has subscribers; handlers run on the calling thread.
            if (AppDataUpdated != null)
                AppDataUpdated();
        }

        internal void NotifyDataSendComplete(Guid itemID)
        {
            if (DataSendComplete != null)
                DataSendComplete(itemID);
        }

        /// <summary>
        /// Setting a flag to false empties its message set; setting it to true keeps earlier
        /// messages.
        /// </summary>
        public bool ErroredGeneral { get { return _erroredGeneral; } internal set { _erroredGeneral = value; if (!value) GeneralErrors.Clear(); } }
        public bool ErroredUpload { get { return _erroredUpload; } internal set { _erroredUpload = value; if (!value) UploadErrors.Clear(); } }
        public bool ErroredDownload { get { return _erroredDownload; } internal set { _erroredDownload = value; if (!value) DownloadErrors.Clear(); } }
	}

    public delegate void AppDataUpdatedEventHandler();

    public delegate void DataSendCompleteEventHandler(Guid itemID);

    /// <summary>
    /// MDT calls Startup once from its constructor and Shutdown from DeInit; the platform also
    /// supplies the database connection, hashing, and file storage for outgoing payloads and app
    /// data.
    /// </summary>
    public interface IMDTPlatform
    {
        void Startup(MDT mdt, string authServiceURL, string MDTServiceURL, string userName, string password);

        void Shutdown();

        void StartTransmitting();

        void StartAppDataUpdate();

        string test();

        SQLiteConnection GetDBConnection();

        void SaveOutgoingDataFile(Guid ID, byte[] data);

        void DeleteOutgoingDataFile(Guid ID);

        string Hash(byte[] data);

        void NotifySecurityTokenUpdated();

        string GetAppDataFilePath(string appDataIdentifier);

        byte[] ReadFullFile(string path);

        void DeleteAppDataFile(string appDataIdentifier);

        void DeleteAppDataTempFile(string appDataIdentifier);
    }



    enum CommunicationResult
    {
        SUCCESS,
        AUTHENTICATION_FAILED,
        ERROR
    }

}
