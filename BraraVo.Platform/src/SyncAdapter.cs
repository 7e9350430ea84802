/*
 * Runs an Android background sync that logs the account in, then uploads queued outgoing items and
 * downloads application data at the same time. Service clients and the application identifier come
 * from MDT.Instance when it exists, and otherwise are built from the account's stored user data.
 * Uploads are split into 1 MiB chunks, and the server's list of completed chunks lets an upload
 * resume where it stopped. Downloads merge the server's data list into SQLite, fetch new or newer
 * items in parallel chunks, check each hash, then store the item as a database blob or as a file.
 * Both tasks share one SQLiteConnection, so every database access locks it; outcomes are recorded
 * in the SyncResult counters and in MDT.Instance error flags and lists.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Accounts;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AuthenticationClient;
using AuthenticationServiceTypes;
using BraraVo;
using BraraVo.DataClasses;
using MobileDataTransferV2ServiceTypes;
using SQLite;

namespace BraraVo.Platform
{
    /// <summary>
    /// AbstractThreadedSyncAdapter calls OnPerformSync on a background thread. Every result is
    /// reported through the SyncResult counters, since OnPerformSync returns nothing.
    /// </summary>
    public class SyncAdapter : AbstractThreadedSyncAdapter
    {
        /// <summary>
        /// Passed to CreateMessage and used to split the outgoing file. For example, a
        /// 2,500,000-byte item is ceil(2.384) = 3 chunks, and the last holds 2,500,000 - 2,097,152
        /// = 402,848 bytes.
        /// </summary>
        private const int uploadChunkSize = 1024 * 1024; // 1 Mb
        /// <summary>
        /// Size of each download chunk and the threshold for storage: items smaller than this are
        /// kept as a blob in the database, larger ones as a file. A 3,000,000-byte item is fetched
        /// from offsets 0, 1,048,576 and 2,097,152.
        /// </summary>
        private const int downloadChunkSize = 1024 * 1024; // 1 Mb

        /// <summary>
        /// Delegates with allowParallelSyncs set to false.
        /// </summary>
        public SyncAdapter(Context context, bool autoInitialize) : this(context, autoInitialize, false) { }
        public SyncAdapter(Context context, bool autoInitialize, bool allowParallelSyncs) : base(context, autoInitialize, allowParallelSyncs) { }

        /// <summary>
        /// Resolves the service clients, checks or renews the token, then runs upload and download
        /// side by side and blocks until both finish. Exceptions are caught here and counted as IO
        /// exceptions.
        /// </summary>
        public override void OnPerformSync(Account account, Bundle extras, string authority, ContentProviderClient provider, SyncResult syncResult)
        {
            try
            {
                Log.Info("VELTATOR", "OnPerformSync start");

                // Supplies the account's user data, password and stored token.
                var am = (AccountManager)global::Android.App.Application.Context.GetSystemService(Context.AccountService);
                MDTUploadServiceClient uploadService;
                MDTDownloadServiceClient downloadService;
                AuthenticationClient.AuthenticationClient authService;
                string applicationIdentifier;

                // With MDT.Instance present, its clients are reused; otherwise new ones are built
                // from the "mdtURL" and "authURL" values stored on the account.
                if (MDT.Instance != null)
                {
                    uploadService = MDT.Instance.uploadService;
                    downloadService = MDT.Instance.downloadService;
                    authService = MDT.Instance.authService;
                    applicationIdentifier = MDT.Instance.applicationIdentifier;
                }
                else
                {
                    var mdtURL = am.GetUserData(account, "mdtURL");
                    var authURL = am.GetUserData(account, "authURL");
                    applicationIdentifier = am.GetUserData(account, "applicationIdentifier");

                    uploadService = new MDTUploadServiceClient(mdtURL);
                    downloadService = new MDTDownloadServiceClient(mdtURL);
                    authService = new AuthenticationClient.AuthenticationClient(authURL);
                }

                // A token saved by an earlier sync is checked first, so a token that is still
                // valid avoids a password login.
                var token = am.GetUserData(account, "token");

                if (!String.IsNullOrWhiteSpace(token))
                {
                    Log.Info("VELTATOR", "authenticateToken");
                    // .Result blocks this sync thread. A rejected token is cleared so the next
                    // block logs in with the password, and an exception from the task surfaces as
                    // the AggregateException handled below.
                    if ((authService.authenticateToken(token)).Result.success == false)
                    {
                        token = null;
                    }
                }

                // Reached when no token was stored or the stored one was rejected.
                if (String.IsNullOrWhiteSpace(token))
                {
                    var username = account.Name;
                    var password = am.GetPassword(account);

                    AuthenticationResponse authResult = authService.authenticate(username, password).Result;

                    if (authResult.success)
                    {
                        token = authResult.token;
                        // Saving the new token on the account lets the next sync try it before the
                        // password.
                        am.SetUserData(account, "token", token);
                    }
                    else
                    {
                        var message = "OnPerformSync: login failed:\n" + authResult.errorCode.ToString();
                        Log.Info("VELTATOR", message);
                        if (MDT.Instance != null)
                        {
                            MDT.Instance.ErroredGeneral = true;
                            MDT.Instance.GeneralErrors.Add(message);
                        }
                        // Counting an auth exception tells the sync framework the login failed;
                        // returning here skips both upload and download.
                        syncResult.Stats.NumAuthExceptions++;
                        return;
                    }
                }

                // Both tasks run on the thread pool and share the token and syncResult. They also
                // share the SQLiteConnection, which is why each database access in them locks it.
                var uploadData = Task.Run(() => UploadData(token, uploadService, syncResult));
                var updateAppData = Task.Run(() => UpdateAppData(applicationIdentifier, token, downloadService, syncResult));

                // Wait rethrows a failed task's exception wrapped in an AggregateException, which
                // the first catch handles.
                uploadData.Wait();
                updateAppData.Wait();

                Log.Info("VELTATOR", "OnPerformSync complete");

                if (MDT.Instance != null)
                {
                    // The general error flag is cleared only after both tasks have finished
                    // without throwing.
                    MDT.Instance.ErroredGeneral = false;
                }
            }
            catch (AggregateException err)
            {
                // Only InnerException, the first wrapped exception, goes into the message.
                var message = "OnPerformSync Error: " + err.InnerException.ToString();
                Log.Error("VELTATOR", message);
                syncResult.Stats.NumIoExceptions++;
                if (MDT.Instance != null)
                {
                    MDT.Instance.ErroredGeneral = true;
                    MDT.Instance.GeneralErrors.Add(message);
                }
            }
            catch (Exception err)
            {
                var message = "OnPerformSync Error: " + err.ToString();
                Log.Error("VELTATOR", message);
                syncResult.Stats.NumIoExceptions++;
                if (MDT.Instance != null)
                {
                    MDT.Instance.ErroredGeneral = true;
                    MDT.Instance.GeneralErrors.Add(message);
                }
            }
        }

        /// <summary>
        /// Keeps fetching unsent outgoing items and uploading them in order until the query returns
        /// none. The list is read again after each pass because an item can stay unsent after a
        /// SUCCESS result (a reset upload key, or chunks sent without completion), and it is then
        /// handled in the next pass.
        /// </summary>
        private async Task UploadData(string token, MDTUploadServiceClient uploadService, SyncResult syncResult)
        {
            Log.Info("VELTATOR", "UploadData");

            SQLiteConnection dbConnection = Platform.GetDBConnectionStatic();
            List<OutgoingItem> unsent;

            // Locked because UpdateAppData uses the same connection at the same time.
            lock (dbConnection)
            {
                unsent = MDT.GetUnsentOutgoingItems(dbConnection);
            }

            while (unsent.Count > 0)
            {
                foreach (OutgoingItem item in unsent)
                {
                    CommunicationResult result = uploadItem(item, token, uploadService, dbConnection);

                    // The first result that is not SUCCESS ends the whole upload; the remaining
                    // items wait for a later sync.
                    if (result != CommunicationResult.SUCCESS)
                    {
                        if (result == CommunicationResult.AUTHENTICATION_FAILED)
                        {
                            syncResult.Stats.NumAuthExceptions++;
                            return;
                        }
                        
                        // Only ERROR adds to the IO count; any other result that is not SUCCESS
                        // returns without counting.
                        if (result == CommunicationResult.ERROR)
                        {
                            syncResult.Stats.NumIoExceptions++;
                        }

                        return;
                    }

                    // Counts each item whose upload call returned SUCCESS, including one whose key
                    // was only reset.
                    syncResult.Stats.NumUpdates++;
                }

                lock (dbConnection)
                {
                    unsent = MDT.GetUnsentOutgoingItems(dbConnection);
                }
            }
        }

        /// <summary>
        /// Runs the upload protocol for one item: CreateMessage if it has no key yet, then
        /// GetMessageStatus, then transmitChunks for whatever the server lacks. Returns SUCCESS,
        /// AUTHENTICATION_FAILED or ERROR, and any exception is mapped to ERROR.
        /// </summary>
        private CommunicationResult uploadItem(OutgoingItem item, string token, MDTUploadServiceClient uploadService, SQLiteConnection dbConnection)
        {
            Log.Info("VELTATOR", "uploadItem: " + item.ID.ToString());

            try
            {
                // A null UploadKey means the server has not yet registered this message.
                if (item.UploadKey == null)
                {
                    var createResult = uploadService.CreateMessage(item.ID, item.DataLength, item.DataHash, uploadChunkSize, item.ApplicationIdentifier, token);

                    if (createResult.errorCode == null)
                    {
                        // The key is saved before any chunk is sent, so an interrupted upload can
                        // resume with the same key in a later sync.
                        item.UploadKey = createResult.uploadKey;
                        lock (dbConnection)
                        {
                            dbConnection.Update(item);
                        }
                    }
                    else
                    {
                        var message = "CreateMessage error: " + createResult.errorCode.ToString();
                        Log.Error("VELTATOR", message);
                        if (MDT.Instance != null)
                        {
                            MDT.Instance.ErroredUpload = true;
                            MDT.Instance.UploadErrors.Add(message);
                        }

                        switch (createResult.errorCode)
                        {
                            // BAD_MESSAGE_ID is grouped with AUTH_FAILED, so both stop uploading
                            // and are counted as authentication failures.
                            case MobileDataTransferV2ServiceTypes.ErrorCode.AUTH_FAILED:
                            case MobileDataTransferV2ServiceTypes.ErrorCode.BAD_MESSAGE_ID:
                                return CommunicationResult.AUTHENTICATION_FAILED;
                            default:
                                return CommunicationResult.ERROR;
                        }
                    }
                }

                // Catches a create response that had no error code but gave a null uploadKey.
                if (item.UploadKey == null)
                {
                    var message = "uploadItem: UploadKey null.\nThis should never happen!";
                    Log.Error("VELTATOR", message);
                    if (MDT.Instance != null)
                    {
                        MDT.Instance.ErroredUpload = true;
                        MDT.Instance.UploadErrors.Add(message);
                    }

                    return CommunicationResult.ERROR;
                }

                // The status response tells whether the message is complete and which chunks the
                // server already holds.
                var statusResult = uploadService.GetMessageStatus(item.ID, item.UploadKey);

                if (statusResult.errorCode == null)
                {
                    // The server already has the whole message, so the local copy is removed
                    // without sending anything.
                    if (statusResult.completed)
                    {
                        removeOutgoing(item, dbConnection);

                        if (MDT.Instance != null)
                        {
                            MDT.Instance.ErroredUpload = false;
                        }
                        
                        return CommunicationResult.SUCCESS;
                    }

                    // Only chunks missing from completedChunks are sent.
                    return transmitChunks(item, statusResult.completedChunks, uploadService, dbConnection);
                }
                else
                {
                    var message = "GetMessageStatus error: " + statusResult.errorCode.ToString();
                    Log.Error("VELTATOR", message);
                    if (MDT.Instance != null)
                    {
                        MDT.Instance.ErroredUpload = true;
                        MDT.Instance.UploadErrors.Add(message);
                    }

                    switch (statusResult.errorCode)
                    {
                        case MobileDataTransferV2ServiceTypes.ErrorCode.AUTH_FAILED:
                            return CommunicationResult.AUTHENTICATION_FAILED;
                        // The key is cleared and saved, and SUCCESS lets the UploadData loop go
                        // on. Because the item is still unsent, the next pass picks it up again
                        // and CreateMessage gets a fresh key.
                        case MobileDataTransferV2ServiceTypes.ErrorCode.BAD_UPLOAD_KEY:
                            item.UploadKey = null;
                            lock (dbConnection)
                            {
                                dbConnection.Update(item);
                            }
                            return CommunicationResult.SUCCESS;
                        default:
                            return CommunicationResult.ERROR;
                    }
                }
            }
            catch (Exception err)
            {
                var message = "uploadItem exception: " + err.ToString();
                Log.Error("VELTATOR", message);
                if (MDT.Instance != null)
                {
                    MDT.Instance.ErroredUpload = true;
                    MDT.Instance.UploadErrors.Add(message);
                }
                return CommunicationResult.ERROR;
            }
        }

        /// <summary>
        /// Reads "&lt;ID&gt;.MDTOUT" from the data files folder and sends each chunk the server
        /// lacks, together with its hash, stopping once the server reports the message complete.
        /// When every chunk is accepted without that flag, the item stays queued and its status is
        /// checked again in the next pass.
        /// </summary>
        private CommunicationResult transmitChunks(OutgoingItem item, MessageStatusResponse.ChunkList completedChunks, MDTUploadServiceClient uploadService, SQLiteConnection dbConnection)
        {
            Log.Info("VELTATOR", "transmitChunks: " + item.ID.ToString());

            var dataFilesFolder = Platform.DataFilesFolder;

            using (FileStream fs = File.OpenRead(Path.Combine(dataFilesFolder, item.ID.ToString() + ".MDTOUT")))
            {
                // For example, a DataLength of 2,097,152 gives exactly 2 chunks, and 2,097,153
                // gives 3.
                var chunkCount = (int)Math.Ceiling(item.DataLength / (double)uploadChunkSize);
                var chunksToSend = new List<int>();

                // Chunk numbers start at zero, matching the numbers the server reports in
                // completedChunks.
                for (int i = 0; i < chunkCount; i++)
                {
                    if (!completedChunks.Contains(i))
                    {
                        chunksToSend.Add(i);
                    }
                }

                foreach (var chunkNumber in chunksToSend)
                {
                    var chunkStart = chunkNumber * uploadChunkSize;

                    int chunkSize = uploadChunkSize;
                    // The last chunk holds the remainder. For 2,500,000 bytes, chunk 2 is 402,848
                    // bytes; for exactly 2,097,152 bytes, chunk 1 is a full 1,048,576 bytes.
                    if (chunkNumber == chunkCount - 1)
                    {
                        chunkSize = item.DataLength - (uploadChunkSize * chunkNumber);
                    }

                    // Seeking to chunkNumber × 1 MiB lets chunks be sent in any order when only
                    // some are missing.
                    fs.Seek(chunkStart, SeekOrigin.Begin);

                    byte[] chunk = new byte[chunkSize];

                    fs.Read(chunk, 0, chunkSize);

                    // The hash goes with the chunk so the server can check it.
                    var chunkHash = Platform.HashStatic(chunk);

                    var response = uploadService.UploadChunk(item.ID, item.UploadKey, chunkNumber, chunkHash, chunk);

                    if (response.errorCode == null)
                    {
                        // The server has every chunk, so the local row and file are removed.
                        if (response.messageCompleted)
                        {
                            removeOutgoing(item, dbConnection);

                            if (MDT.Instance != null)
                            {
                                MDT.Instance.ErroredUpload = false;
                            }
                            
                            return CommunicationResult.SUCCESS;
                        }
                    }
                    else
                    {
                        var message = "UploadChunk error: " + response.errorCode.ToString();
                        Log.Error("VELTATOR", message);
                        if (MDT.Instance != null)
                        {
                            MDT.Instance.ErroredUpload = true;
                            MDT.Instance.UploadErrors.Add(message);
                        }
                        return CommunicationResult.ERROR;
                    }
                }

                // Reached when every chunk sent was accepted without messageCompleted; the item
                // stays in the outgoing table until a later status check finds it complete.
                if (MDT.Instance != null)
                {
                    MDT.Instance.ErroredUpload = false;
                }
            
                return CommunicationResult.SUCCESS;
            }
        }

        /// <summary>
        /// When MDT.Instance exists, removal and the send-complete notification go through it.
        /// Otherwise the data file and the row are deleted directly under the connection lock.
        /// </summary>
        private void removeOutgoing(OutgoingItem item, SQLiteConnection dbConnection)
        {
            if (MDT.Instance != null)
            {
                MDT.Instance.RemoveOutgoing(item);
                MDT.Instance.NotifyDataSendComplete(item.ID);
            }
            else
            {
                lock (dbConnection)
                {
                    Platform.DeleteOutgoingDataFileStatic(item.ID);
                    dbConnection.Delete(item);
                }
            }
        }

        /// <summary>
        /// Fetches the server's application data list, stores the optional entries, removes local
        /// items the server no longer lists, downloads mandatory items that are missing or older,
        /// then downloads optional items flagged DownloadNew. Any exception stops the remaining
        /// steps and is recorded through hadError.
        /// </summary>
        private async Task UpdateAppData(string applicationIdentifier, string token, MDTDownloadServiceClient downloadService, SyncResult syncResult)
        {
            Log.Info("VELTATOR", "UpdateAppData");

            SQLiteConnection dbConnection = Platform.GetDBConnectionStatic();
            bool hadError = false;

            try
            {
                var response = downloadService.GetApplicationDataList(applicationIdentifier, token, true);

                if (response.errorCode == null)
                {
                    // pull down optional list and merge into existing database
                    var masterList = response.appDataList.ToDictionary(i => i.identifier.ToLowerInvariant(), i => i);
                    // masterList is keyed by lowercase identifier so lookups here and below ignore
                    // case. Two identifiers that differ only in case make ToDictionary throw,
                    // which the catch below records.
                    lock (dbConnection)
                    {
                        // Each optional entry is upserted into OptionalAppDataItem.
                        foreach (var item in masterList.Where(i => i.Value.IsOptional))
                        {
                            var optionalItem = dbConnection.Find<OptionalAppDataItem>(item.Value.identifier);
                            if (optionalItem == null)
                            {
                                // A new row starts with CurrentVersion 0 and DownloadNew false, so
                                // nothing downloads until DownloadNew is set. A 500,000-byte entry
                                // gets NewVersionDownloadChunks = ceil(0.477) = 1.
                                optionalItem = new OptionalAppDataItem()
                                {
                                    AppDataID = item.Value.identifier,
                                    CurrentVersion = 0,
                                    DownloadNew = false,
                                    Description = item.Value.Description,
                                    NewVersion = item.Value.version,
                                    NewVersionSize = item.Value.dataLength,
                                    NewVersionDownloadChunks = (int)Math.Ceiling(item.Value.dataLength / (double)downloadChunkSize),
                                };
                            }
                            else
                            {
                                // Only fields taken from the server are refreshed, so the stored
                                // CurrentVersion and DownloadNew choice survive the update.
                                optionalItem.Description = item.Value.Description;
                                optionalItem.NewVersion = item.Value.version;
                                optionalItem.NewVersionSize = item.Value.dataLength;
                                optionalItem.NewVersionDownloadChunks = (int)Math.Ceiling(item.Value.dataLength / (double)downloadChunkSize);
                            }
                            dbConnection.InsertOrReplace(optionalItem);
                        }
                    }

                    Dictionary<string, ItemQueryValue> existingList;

                    lock (dbConnection)
                    {
                        // Only identifiers, versions and the user flag are needed; keys are
                        // lowercased to match masterList.
                        var result = dbConnection.Query<ItemQueryValue>("SELECT AppDataID, Version, IsUserSpecific FROM AppDataItem");
                        existingList = result.ToDictionary(i => i.AppDataID.ToLowerInvariant(), i => i);
                    }

                    lock (dbConnection)
                    {
                        // Local items no longer on the server are deleted. Both mandatory and
                        // optional ones are removed, along with the files of optional ones, which
                        // go first while their AppDataItem rows still give the file names.
                        foreach (var optionalItem in dbConnection.Table<OptionalAppDataItem>())
                        {
                            // Compared in lowercase, the same way masterList is keyed.
                            if (!masterList.ContainsKey(optionalItem.AppDataID.ToLowerInvariant()))
                            {
                                dbConnection.Delete(optionalItem);
                                Platform.DeleteAppDataFileStatic(optionalItem.AppDataID);
                                Platform.DeleteAppDataTempFileStatic(optionalItem.AppDataID);
                            }
                        }

                        foreach (var id in existingList.Keys)
                        {
                            if (!masterList.ContainsKey(id))
                            {
                                // Deletes by the stored identifier, keeping its original case.
                                dbConnection.Delete<AppDataItem>(existingList[id].AppDataID);
                                // NumDeletes counts only AppDataItem rows, not optional rows.
                                syncResult.Stats.NumDeletes++;
                            }
                        }
                    }

                    // update db with response hosted items
                    // chunk/download new or updated items
                    // write chunks to database (and file if necessary)
                    // assemble chunks into file if necessary

                    var dataDownloadList = masterList.Where(i => !i.Value.IsOptional);
                    // A mandatory item is downloaded when it is missing locally or the local
                    // version is lower. For example, local 3 and server 4 downloads; local 4 or 5
                    // is skipped. Items are handled one at a time, while chunks within an item are
                    // fetched in parallel.
                    foreach (var masterItem in dataDownloadList)
                    {
                        // if we have the app data there and its the right version we don't need to download
                        if (!existingList.ContainsKey(masterItem.Key) || existingList[masterItem.Key].Version < masterItem.Value.version)
                        {
                            // An exception from the item's download goes to the catch below and
                            // skips the remaining items.
                            await UpdateAppDataItem(applicationIdentifier, masterItem.Value, token, dbConnection, downloadService);
                            syncResult.Stats.NumUpdates++;
                        }
                    }

                    List<OptionalAppDataItem> optionalWorkList;
                    lock (dbConnection)
                    {
                        // Only the optional rows flagged for download are worked on.
                        optionalWorkList = dbConnection.Query<OptionalAppDataItem>("SELECT * FROM OptionalAppDataItem WHERE DownloadNew = 1");
                    }
                    foreach (var masterItem in optionalWorkList)
                    {
                        // Optional rows missing from masterList were deleted above, so this
                        // lowercase lookup finds every remaining row.
                        if (masterItem.CurrentVersion != masterItem.NewVersion)
                        {
                            await UpdateAppDataItem(applicationIdentifier, masterList[masterItem.AppDataID.ToLowerInvariant()], token, dbConnection, downloadService);
                            syncResult.Stats.NumUpdates++;
                        }

                        // CurrentVersion is read back from the AppDataItem row. DownloadNew is
                        // cleared only once it equals NewVersion, so an item whose download did
                        // not finish keeps its flag for the next sync.
                        lock (dbConnection)
                        {
                            var item = dbConnection.Find<OptionalAppDataItem>(masterItem.AppDataID);
                            var version = dbConnection.ExecuteScalar<int>("SELECT Version FROM AppDataItem WHERE AppDataID = ?", masterItem.AppDataID);
                            item.CurrentVersion = version;
                            if (item.CurrentVersion == item.NewVersion)
                            {
                                item.DownloadNew = false;
                            }
                            dbConnection.Update(item);
                        }
                    }

                    //Remove any leftover temp files that we might have caused by user cancelling installation of new
                    //optional packages
                    foreach (var file in Directory.EnumerateFiles(Platform.DataFilesFolder, "*.temp"))
                    {
                        File.Delete(file);
                    }

                    // We need to specifically notify the service that we updated


                    if (MDT.Instance != null)
                    {
                        // Sent once after the whole update, in addition to the per-item
                        // notifications.
                        MDT.Instance.NotifyAppDataUpdated();
                    }
                }
                else
                {
                    // A list error skips every step above and marks the download as errored.
                    hadError = true;
                    var message = "UpdateAppData - GetApplicationDataList error: " + response.errorCode.ToString();
                    Log.Error("VELTATOR", message);
                    if (MDT.Instance != null)
                    {
                        MDT.Instance.ErroredDownload = true;
                        MDT.Instance.DownloadErrors.Add(message);
                    }
                }
            }
            catch(Exception err)
            {
                hadError = true;
                var message = "UpdateAppData - exception:\n" + err.ToString();
                Log.Error("VELTATOR", message);
                if (MDT.Instance != null)
                {
                    MDT.Instance.ErroredDownload = true;
                    MDT.Instance.DownloadErrors.Add(message);
                }
            }

            
            // At most one IO exception is counted per run. ErroredDownload is cleared only when
            // nothing failed.
            if (hadError)
            {
                syncResult.Stats.NumIoExceptions++;
            }
            else if(MDT.Instance != null)
            {
                MDT.Instance.ErroredDownload = false;
            }
        }

        /// <summary>
        /// Works out which chunks of this identifier and version are already stored, downloads the
        /// rest with up to four at a time, then assembles the item, or cleans up when an optional
        /// download was cancelled. Stored chunk rows let an interrupted download resume.
        /// </summary>
        private async Task UpdateAppDataItem(string aplicationIdentifier, ApplicationDataListResponse.AppDataEntry masterItem, string token, SQLiteConnection dbConnection, MDTDownloadServiceClient downloadService)
        {
            Log.Info("VELTATOR", "UpdateAppDataItem: " + masterItem.identifier + " version: " + masterItem.version + " hash: " + masterItem.dataHash);

            List<int> existingChunks;

            lock (dbConnection)
            {
                existingChunks = dbConnection.Query<ChunkQueryTempType>("SELECT StartPos FROM AppDataItemChunk WHERE AppDataID = ? AND Version = ? ORDER BY StartPos ASC", masterItem.identifier, masterItem.version)
                                            .Select(c => c.StartPos).ToList();
            }

            var neededChunks = new List<int>();
            // Chunks are tracked by byte offset, unlike the numbered upload chunks. A
            // 3,000,000-byte item needs offsets 0, 1,048,576 and 2,097,152, minus any already
            // stored; a zero-length item needs none.
            for (var chunkStart = 0; chunkStart < masterItem.dataLength; chunkStart += downloadChunkSize)
            {
                if (!existingChunks.Contains(chunkStart))
                {
                    neededChunks.Add(chunkStart);
                }
            }

            // Set from the parallel bodies; if any one sets it, the item goes to cleanup instead
            // of assembly.
            var optionalCancelled = false;

            // At most four chunk requests run at once.
            var parallelOptions = new ParallelOptions()
            {
                MaxDegreeOfParallelism = 4,
            };
            // Serializes writes to the shared temp file without holding the database lock.
            var fileLockObject = new object();

            Parallel.ForEach(neededChunks, parallelOptions, (chunkStart, state) =>
            {
                // For an optional item, each chunk checks the row again: if it is gone, unflagged,
                // or now wants a different version, the download counts as cancelled.
                if (masterItem.IsOptional)
                {
                    lock (dbConnection)
                    {
                        var item = dbConnection.Find<OptionalAppDataItem>(masterItem.identifier);
                        if (item == null || !item.DownloadNew || item.NewVersion != masterItem.version)
                        {
                            optionalCancelled = true;
                            // Break stops later iterations from starting, but this body still goes
                            // on to the download call, which repeats the check before storing
                            // anything.
                            state.Break();
                        }
                    }
                }

                DownloadAppDataItemChunk(aplicationIdentifier, masterItem, chunkStart, token, dbConnection, downloadService, fileLockObject);
            });

            // AssembleAppDataItem throws if chunks are missing or the hash does not match, and the
            // exception reaches UpdateAppData's catch.
            if (!optionalCancelled)
            {
                AssembleAppDataItem(masterItem, dbConnection);

                MDT.Instance?.NotifyAppDataUpdated();
            }
            else
            {
                CleanupCancelledOptionalItem(masterItem, dbConnection);
            }
        }

        /// <summary>
        /// Fetches one chunk, checks its hash, checks the optional row again, then puts the bytes
        /// in the chunk row (small items) or at its offset in the temp file (large items). The
        /// chunk row is written last, so a stored row means its bytes are already in place.
        /// </summary>
        private void DownloadAppDataItemChunk(string applicationIdentifier, MobileDataTransferV2ServiceTypes.ApplicationDataListResponse.AppDataEntry masterItem, int chunkStart, string token, SQLiteConnection dbConnection, MDTDownloadServiceClient downloadService, object fileLockObject)
        {
            Log.Info("VELTATOR", "DownloadAppDataItemChunk: " + masterItem.identifier + " " + chunkStart);

            // Clips the last chunk: offset 2,097,152 of a 3,000,000-byte item gives 902,848 bytes,
            // and a 500,000-byte item is fetched in one 500,000-byte request.
            var chunkLength = Math.Min(downloadChunkSize, masterItem.dataLength - chunkStart);

            var chunkResult = downloadService.GetApplicationDataChunk(applicationIdentifier, masterItem.identifier, chunkStart, chunkLength, token);

            // A mismatch throws inside Parallel.ForEach, which surfaces as an AggregateException.
            // No row is stored, so the chunk is fetched again later.
            if (chunkResult.hash != Platform.HashStatic(chunkResult.data))
            {
                throw new Exception("Hash mismatch downloading chunk");
            }

            lock (dbConnection)
            {
                // double triple checking, for optionals
                if (masterItem.IsOptional)
                {
                    var item = dbConnection.Find<OptionalAppDataItem>(masterItem.identifier);
                    // Returning here drops the fetched data without recording the chunk.
                    if (item == null || !item.DownloadNew || item.NewVersion != masterItem.version) return;
                }
            }

            // The key combines identifier, version and offset, so fetching the same chunk again
            // replaces its row. The version comes from the chunk response.
            var chunk = new AppDataItemChunk()
            {
                Key = masterItem.identifier + "-" + chunkResult.version + "-" + chunkStart,
                AppDataID = masterItem.identifier,
                StartPos = chunkStart,
                Version = chunkResult.version,
            };

            // An item of exactly 1,048,576 bytes fails this test and goes to the file branch, even
            // though it is one chunk.
            if (masterItem.dataLength < downloadChunkSize) // less than 1MB so 1 chunk, save as blob
            {
                chunk.Data = chunkResult.data;
            }
            else//write chunk to specific spot in data file. Final file will be assembled in assemblefile
            {
                lock (fileLockObject)
                {
                    // OpenWrite opens the file without truncating it, or creates it, so chunks
                    // from separate calls and syncs land at their own offsets in the same file.
                    using (var fs = File.OpenWrite(Platform.GetAppDataFilePathStatic(masterItem) + ".temp"))

                    {
                        fs.Seek(chunkStart, SeekOrigin.Begin);
                        fs.Write(chunkResult.data, 0, chunkResult.data.Length);
                        fs.Close();
                    }
                }
            }

            // The chunk row is stored after the data is written.
            lock (dbConnection)
            {
                dbConnection.InsertOrReplace(chunk);
            }
        }

        /// <summary>
        /// Loads the stored chunk rows for this identifier and version and requires at least the
        /// expected count. It then rebuilds small items from the blob rows, or verifies the temp
        /// file of large ones and moves it into place. Finally it stores the AppDataItem and
        /// deletes the chunk rows.
        /// </summary>
        private void AssembleAppDataItem(ApplicationDataListResponse.AppDataEntry masterItem, SQLiteConnection dbConnection)
        {
            Log.Info("VELTATOR", "AssembleAppDataItem: " + masterItem.identifier);

            int chunkCount = (int)Math.Ceiling(masterItem.dataLength / (double)downloadChunkSize);

            List<AppDataItemChunk> chunkList;

            lock (dbConnection)
            {
                chunkList = dbConnection.Query<AppDataItemChunk>("SELECT * FROM AppDataItemChunk WHERE AppDataID = ? AND Version = ? ORDER BY StartPos ASC", masterItem.identifier, masterItem.version);
            }

            // Fewer rows than ceil(dataLength / 1 MiB) means some chunks were never stored.
            if (chunkList.Count < chunkCount)
            {
                throw new Exception("Not Enough Chunks");
            }

            var assembledItem = new AppDataItem()
            {
                AppDataID = masterItem.identifier,
                IsUserSpecific = masterItem.isUserSpecific,
                Version = masterItem.version,
                OriginalFileName = masterItem.FileName
            };

            // Uses the same threshold as DownloadAppDataItemChunk, so items in this branch have
            // their bytes in chunk rows.
            if (masterItem.dataLength < downloadChunkSize)
            {
                byte[] data = new byte[masterItem.dataLength];

                MemoryStream ms = new MemoryStream(data);

                //Assemble chunks
                foreach (var chunk in chunkList)
                {
                    // Each chunk is written at its own StartPos within the buffer.
                    ms.Seek(chunk.StartPos, SeekOrigin.Begin);
                    ms.Write(chunk.Data, 0, chunk.Data.Length);
                }

                // On a mismatch, chunk rows for every version of the identifier are deleted before
                // throwing, so the next sync downloads the item from scratch.
                if (Platform.HashStatic(data) != masterItem.dataHash)
                {
                    lock (dbConnection)
                    {
                        dbConnection.Execute("DELETE FROM AppDataItemChunk WHERE AppDataID = ?", masterItem.identifier);
                    }

                    throw new Exception("Hash mismatch in assembled item (db)");
                }

                assembledItem.Data = data;
            }
            else
            {
                // Large items were written into filePath + ".temp" by the chunk downloads.
                var filePath = Platform.GetAppDataFilePathStatic(masterItem);
                var tempFilePath = filePath + ".temp";

                string hash;
                using (var fs = File.OpenRead(tempFilePath))
                {
                    // The hash covers the whole temp file.
                    hash = Platform.HashStatic(fs);
                    fs.Close();
                }

                // A bad assembled file is deleted with its chunk rows, so the next sync downloads
                // it again from scratch.
                if (hash != masterItem.dataHash)
                {
                    lock (dbConnection)
                    {
                        dbConnection.Execute("DELETE FROM AppDataItemChunk WHERE AppDataID = ?", masterItem.identifier);
                    }
                    File.Delete(tempFilePath);
                    throw new Exception("Hash mismatch in assembled item (file)");
                }

                // A large item stores empty Data, and its content lives at filePath. The old file
                // is removed first because File.Move throws when the destination exists.
                assembledItem.Data = new byte[0];
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                File.Move(tempFilePath, filePath);
            }

            // With the new version stored, later syncs treat the item as current, and its chunk
            // rows are no longer needed.
            lock (dbConnection)
            {
                dbConnection.InsertOrReplace(assembledItem);
                dbConnection.Execute("DELETE FROM AppDataItemChunk WHERE AppDataID = ?", masterItem.identifier);
            }
        }

        /// <summary>
        /// Deletes the chunk rows for every version of the identifier, plus any temp file, so a
        /// later attempt starts from the beginning.
        /// </summary>
        private void CleanupCancelledOptionalItem(MobileDataTransferV2ServiceTypes.ApplicationDataListResponse.AppDataEntry masterItem, SQLiteConnection dbConnection)
        {
            Log.Info("VELTATOR", "CleanupCancelledOptionalItem: " + masterItem.identifier);
            lock (dbConnection)
            {
                dbConnection.Execute("DELETE FROM AppDataItemChunk WHERE AppDataID = ?", masterItem.identifier);
            }

            var filePath = Platform.GetAppDataFilePathStatic(masterItem) + ".temp";

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Receives the AppDataItem columns selected in UpdateAppData; sqlite-net maps the columns
        /// to properties by name.
        /// </summary>
        class ItemQueryValue
        {
            [PrimaryKey]
            public string AppDataID { get; set; }
            [NotNull]
            public int Version { get; set; }
            [NotNull]
            public bool IsUserSpecific { get; set; }
        }

        /// <summary>
        /// Receives only the StartPos column when UpdateAppDataItem reads the stored chunk offsets.
        /// </summary>
        class ChunkQueryTempType
        {
            public int StartPos { get; set; }
        }
    }

    
}
