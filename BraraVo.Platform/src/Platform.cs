/*
 * Implements the platform services for Android: a shared SQLite connection, a data folder on the
 * app's external storage, outgoing and app-data files kept in that folder, SHA-256 hashing, and
 * account-based background sync. Startup stores the MDT instance and service URLs, then SetupSync
 * registers the user's account with the AccountManager, copying the password, security token, URLs
 * and application identifier into account user data, and schedules periodic sync.
 * StartTransmitting and StartAppDataUpdate request an immediate sync for each account of the app's
 * type. Static twins of the instance methods let code without a Platform instance reach the same
 * folder and connection.
 */
using System;
using System.IO;
using System.Text;
using MobileDataTransferV2ServiceTypes;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Security.Cryptography;
using SQLite;
using Android.Accounts;

namespace BraraVo.Platform
{
	public class Platform : IMDTPlatform
	{
		/// <summary>
		/// One connection is shared by all instances; GetDBConnectionStatic creates it lazily under
		/// dbConnectionInitLock and returns the same object afterwards.
		/// </summary>
		static SQLiteConnection dbConnection = null;
		static object dbConnectionInitLock = new Object();

        private MDT mdt;
        private string mdtURL;
        private string authURL;

        static string _dataFilesFolder = null;
        /// <summary>
        /// Computed on first access as a "VELTATOR" subfolder of the app's external files
        /// directory, created if absent, then cached for later calls.
        /// </summary>
        internal static string DataFilesFolder
        {
            get
            {
                if (_dataFilesFolder == null)
                {
                    _dataFilesFolder = System.IO.Path.Combine(Application.Context.GetExternalFilesDir(null).Path, "VELTATOR");
                    if (!System.IO.Directory.Exists(_dataFilesFolder))
                    {
                        System.IO.Directory.CreateDirectory(_dataFilesFolder);
                    }
                }

                return _dataFilesFolder;
            }
        }

		public Platform()
		{
		}
		public string test()
		{
			return "Android";
		}
        /// <summary>
        /// The fields must be assigned before SetupSync runs, because it copies mdt.securityToken,
        /// mdtURL and authURL into the account's user data.
        /// </summary>
        public void Startup(MDT mdt, string authServiceURL, string MDTServiceURL, string userName, string password)
        {
            this.mdt = mdt;
            this.mdtURL = MDTServiceURL;
            this.authURL = authServiceURL;

            SetupSync(userName, password);
        }

        public void Shutdown()
        {

        }

        /// <summary>
        /// The manual and expedited extras ask the sync framework to run now, ahead of queued syncs
        /// and regardless of the user's auto-sync setting; with no accounts of the type, nothing is
        /// requested.
        /// </summary>
        public void StartTransmitting()
        {
            var context = Application.Context;
            var bundle = new Bundle();
            bundle.PutBoolean(ContentResolver.SyncExtrasManual, true);
            bundle.PutBoolean(ContentResolver.SyncExtrasExpedited, true);

            var am = AccountManager.FromContext(context);

            foreach (Account account in am.GetAccountsByType(context.GetString(Resource.String.VELTATOR_AccountType)))
            {
                ContentResolver.RequestSync(
                    account,
                    context.GetString(Resource.String.VELTATOR_ContentAuthority),
                    bundle);
            }
        }

        public void StartAppDataUpdate()
        {
            this.StartTransmitting();
        }

		/// <summary>
		/// Keeps every account of the app's type whose name equals userName and refreshes its
		/// password and user data; every other account of that type is removed, so after this call
		/// only the current user's account remains.
		/// </summary>
		private void SetupSync(string userName, string password)
        {
            var context = Application.Context;
            var am = AccountManager.FromContext(context);
            Account account = null;

            foreach (Account acc in am.GetAccountsByType(context.GetString(Resource.String.VELTATOR_AccountType)))
            {
                if (acc.Name == userName)
                {
                    account = acc;
                    am.SetPassword(account, password);
                    am.SetUserData(account, "token", this.mdt.securityToken);
                    am.SetUserData(account, "mdtURL", mdtURL);
                    am.SetUserData(account, "authURL", authURL);
                    am.SetUserData(account, "applicationIdentifier", this.mdt.applicationIdentifier);
                }
                else
                {
                    // The null callback and handler mean the removal is started without waiting
                    // for or checking its result.
                    am.RemoveAccount(acc, null, null);
                }
            }

            // No matching account existed, so one is added with the password and no extras, then
            // given the same user-data keys as the update branch.
            if (account == null)
            {
                account = new Account(userName, context.GetString(Resource.String.VELTATOR_AccountType));
                am.AddAccountExplicitly(account, password, null);
                am.SetUserData(account, "token", this.mdt.securityToken);
                am.SetUserData(account, "mdtURL", mdtURL);
                am.SetUserData(account, "authURL", authURL);
                am.SetUserData(account, "applicationIdentifier", this.mdt.applicationIdentifier);
            }

            // Inform the system that this account supports sync
            ContentResolver.SetSyncAutomatically(account, context.GetString(Resource.String.VELTATOR_ContentAuthority), true);

            // Recommend a schedule for automatic synchronization. The system may modify this based
            // on other scheduled syncs and network utilization.

            ContentResolver.AddPeriodicSync(account, context.GetString(Resource.String.VELTATOR_ContentAuthority), Bundle.Empty, this.mdt.appDataUpdateInterval);
		}
        public SQLite.SQLiteConnection GetDBConnection()
        {
            return Platform.GetDBConnectionStatic();
        }
        /// <summary>
        /// Returns the cached connection when present; otherwise opens MDTDB.db3 in the data folder
        /// and creates the schema through MDT.InitDB only for a new database.
        /// </summary>
        public static SQLite.SQLiteConnection GetDBConnectionStatic()
        {
            lock (dbConnectionInitLock)
            {
                if (dbConnection != null)
                    return dbConnection;

                string dbFilename = "MDTDB.db3";
                string dbPath = System.IO.Path.Combine(DataFilesFolder, dbFilename);

                bool initTables = false;

                // A missing file and a zero-length file both count as new, e.g. a 0-byte MDTDB.db3
                // still gets MDT.InitDB; any non-empty file is opened as is.
                if (!System.IO.File.Exists(dbPath))
                {
                    initTables = true;
                }
                else if (new System.IO.FileInfo(dbPath).Length == 0)
                {
                    initTables = true;
                }
                dbConnection = new SQLite.SQLiteConnection(dbPath, true);

                if (initTables)
                {
                    MDT.InitDB(dbConnection);
                }

                return dbConnection;
            }
        }

        /// <summary>
        /// Writes "&lt;guid&gt;.MDTOUT" in the data folder, replacing any existing file with the
        /// same id.
        /// </summary>
        public void SaveOutgoingDataFile(Guid id, byte[] data)
        {
            string path = System.IO.Path.Combine(DataFilesFolder, id.ToString() + ".MDTOUT");
            System.IO.File.WriteAllBytes(path, data);
        }
        /// <summary>
        /// File.Delete does not throw when the file is absent, so deleting an id twice is harmless.
        /// </summary>
        public static void DeleteOutgoingDataFileStatic(Guid id)
        {
            string path = System.IO.Path.Combine(DataFilesFolder, id.ToString() + ".MDTOUT");
            System.IO.File.Delete(path);

        }

        public void DeleteOutgoingDataFile(Guid id)
        {
            Platform.DeleteOutgoingDataFileStatic(id);
        }

        /// <summary>
        /// BitConverter yields "AB-CD-..."; removing the dashes leaves 64 uppercase hex characters
        /// for the 32-byte SHA-256 digest.
        /// </summary>
        public static string HashStatic(byte[] data)
        {
            SHA256 mySHA256 = SHA256.Create();

            byte[] hashData = mySHA256.ComputeHash(data);

            return BitConverter.ToString(hashData).Replace("-", "");
        }

        public string Hash(byte[] data)
        {
            return Platform.HashStatic(data);
        }
        /// <summary>
        /// Hashes the stream from its current position to its end.
        /// </summary>
        public static string HashStatic(System.IO.Stream inputStream)
        {
            SHA256 mySHA256 = SHA256.Create();

            byte[] hashData = mySHA256.ComputeHash(inputStream);

            return BitConverter.ToString(hashData).Replace("-", "");
        }

        /// <summary>
        /// Pushes the current mdt.securityToken into the "token" user data of every account of the
        /// app's type, so the sync side reads the new token.
        /// </summary>
        public void NotifySecurityTokenUpdated()
        {
            var context = Application.Context;
            var am = AccountManager.FromContext(context);

            foreach (Account acc in am.GetAccountsByType(context.GetString(Resource.String.VELTATOR_AccountType)))
            {
                am.SetUserData(acc, "token", this.mdt.securityToken);
            }
        }

        /// <summary>
        /// Builds "&lt;identifier&gt; - &lt;original name&gt;" or "&lt;identifier&gt;.appdata" with
        /// invalid file-name characters dropped; e.g. identifier "x/1" and name "report.pdf" give
        /// "x1 - report.pdf", and a missing row gives "x1.appdata".
        /// </summary>
        public static string GetAppDataFilePathStatic(string appDataIdentifier)
        {
            string fileName = null;

            // Locking on the connection object serializes this query with other code that locks
            // the same connection.
            lock (dbConnection)
            {
                fileName = dbConnection.ExecuteScalar<string>("SELECT OriginalFileName FROM AppDataItem WHERE AppDataID = ?", appDataIdentifier);

            }
            if (fileName == null)
            {
                fileName = ".appdata";
            }
            else
            {
                fileName = " - " + string.Concat(fileName.Split(Path.GetInvalidFileNameChars()));
            }

            fileName = string.Concat(appDataIdentifier.Split(Path.GetInvalidFileNameChars())) + fileName;

            return Path.Combine(DataFilesFolder, fileName);
        }

        /// <summary>
        /// Same naming rule, but takes the file name from the list entry instead of the database,
        /// so the path matches the string overload when FileName equals the stored
        /// OriginalFileName.
        /// </summary>
        public static string GetAppDataFilePathStatic(ApplicationDataListResponse.AppDataEntry masterItem)
        {
            string fileName = masterItem.FileName;
            if (fileName == null)
            {
                fileName = ".appdata";
            }
            else
            {
                fileName = " - " + string.Concat(fileName.Split(Path.GetInvalidFileNameChars()));
            }

            fileName = string.Concat(masterItem.identifier.Split(Path.GetInvalidFileNameChars())) + fileName;

            return Path.Combine(DataFilesFolder, fileName);
        }

        public string GetAppDataFilePath(string appDataIdentifier)
        {
            return Platform.GetAppDataFilePathStatic(appDataIdentifier);
        }

        /// <summary>
        /// Returns null instead of throwing when the file does not exist.
        /// </summary>
        public byte[] ReadFullFile(string path)
        {
            if (!System.IO.File.Exists(path))
                return null;

            return System.IO.File.ReadAllBytes(path);
        }

        public static void DeleteAppDataFileStatic(string appDataIdentifier)
        {
            string filePath = Platform.GetAppDataFilePathStatic(appDataIdentifier);

            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }
        }
        /// <summary>
        /// The temporary file sits beside the app-data file, with ".temp" appended to its full
        /// path.
        /// </summary>
        public static void DeleteAppDataTempFileStatic(string appDataIdentifier)
        {
            string filePath = Platform.GetAppDataFilePathStatic(appDataIdentifier) + ".temp";

            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }
        }
        public void DeleteAppDataFile(string appDataIdentifier)
        {
            Platform.DeleteAppDataFileStatic(appDataIdentifier);
        }
        public void DeleteAppDataTempFile(string appDataIdentifier)
        {
            Platform.DeleteAppDataTempFileStatic(appDataIdentifier);
        }



    }

}
