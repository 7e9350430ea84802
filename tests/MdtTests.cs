/*
 * Exercises MDT against one ServicesRunner fixture shared by the whole class. The constructor
 * writes the files and list.txt the services offer, then calls Init. The tests sync or send data,
 * then inspect the results in several places: the MDT API, the account manager, the device
 * database opened directly, and the services' received folder and host log. Sync waits for the
 * sync system to go idle before and after forcing an update, so results are read only after a
 * complete pass. Dispose waits for idle again, so a sync left running does not spill into the next
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Android.Accounts;
using Android.App;
using Android.Content;
using BraraVo;
using SQLite;
using Xunit;

namespace Observations.Tests
{
    /// <summary>MDT through its public API, as a caller uses it, against the services stand-in.</summary>
    public class MdtTests : IClassFixture<ServicesRunner>, IDisposable
    {
        /// <summary>
        /// The account type finds the single account; the authority is what automatic sync is
        /// checked against.
        /// </summary>
        const string AccountType = "com.veltator.mdt", Authority = "com.veltator.mdt.provider";
        readonly ServicesRunner services;
        readonly string appDir;
        /// <summary>
        /// big is 1,500,000 bytes, so it spans two chunks of 1,048,576. Both arrays come from
        /// Random, so their contents depend only on their lengths.
        /// </summary>
        readonly byte[] big = Random(1_500_000), optional = Random(1_100_000);

        public MdtTests(ServicesRunner services)
        {
            Phone.Init();
            this.services = services;
            appDir = Path.Combine(services.DataDir, "apps", "OBSERVATIONS");
            File.WriteAllBytes(Path.Combine(appDir, "big.bin"), big);
            File.WriteAllBytes(Path.Combine(appDir, "maps.bin"), optional);
            File.WriteAllText(Path.Combine(appDir, "small.txt"), "small item");
            File.WriteAllText(Path.Combine(appDir, "dict.txt"), "a\t1\r\nb\t2\n");
            File.WriteAllText(Path.Combine(appDir, "mine-alice.txt"), "alice's notes");
            // Each line is ID|version|optional|per user|compressed|description|original file
            // name|file, as the tests below bear out. Maps is the only optional item. {user} in
            // Mine's file name resolves to the signed-in user. Dict is read through the compressed
            // getters. Big's original file name gives it a file path.
            WriteList("Small|1|false|false|false|a small item||small.txt",
                      "Big|1|false|false|false|a big item|big file.bin|big.bin",
                      "Dict|1|false|false|true|a dictionary||dict.txt",
                      "Mine|1|false|true|false|the user's own||mine-{user}.txt",
                      "Maps|3|true|false|false|offline maps|maps.bin|maps.bin");
            // Runs before every test, so each one starts signed in with the good password and no
            // token.
            Init("alice", "Alice#123");
        }

        public void Dispose() => ContentResolver.WaitForIdle(TimeSpan.FromSeconds(30));

        static byte[] Random(int n)
        {
            var b = new byte[n];
            // Seeding with n makes the bytes depend only on n, so equal sizes give equal data in
            // every run.
            new Random(n).NextBytes(b);
            return b;
        }

        void WriteList(params string[] lines) => File.WriteAllLines(Path.Combine(appDir, "list.txt"), lines);

        void Init(string user, string password, string token = null, int interval = 3600) =>
            MDT.Init("OBSERVATIONS", interval, services.AuthUrl, services.MdtUrl, user, password, token);

        /// <summary>
        /// Internal, so the page tests can refresh app data after editing list.txt. The first wait
        /// lets a sync that is already running finish, so the forced update starts a fresh pass.
        /// Only the second wait's result is asserted.
        /// </summary>
        internal static void Sync()
        {
            ContentResolver.WaitForIdle(TimeSpan.FromSeconds(30));
            MDT.Instance.ForceStartAppDataUpdate();
            Assert.True(ContentResolver.WaitForIdle(TimeSpan.FromSeconds(60)), "sync did not finish");
        }

        /// <summary>
        /// Assert.Single fails the test unless exactly one account of the type exists. A user
        /// change must therefore rename or replace the account, not add one.
        /// </summary>
        static Account TheAccount => Assert.Single(AccountManager.FromContext(Application.Context).GetAccountsByType(AccountType));

        /// <summary>
        /// Opens the on-device database directly; callers dispose it. The tests that change the
        /// database do so only once the sync system is idle.
        /// </summary>
        static SQLiteConnection OwnDb() => new SQLiteConnection(Path.Combine(Phone.FilesDir, "VELTATOR", "MDTDB.db3"));

        [Fact]
        public void InitCreatesTheDatabaseAndTheAccount()
        {
            Assert.Equal("Android", MDT.Instance.PlatformTest());
            using (var db = OwnDb())
            {
                Assert.Equal("2", db.ExecuteScalar<string>("SELECT Value FROM MDTVariable WHERE Name = 'DBVersion'"));
                Assert.Equal("alice", db.ExecuteScalar<string>("SELECT Value FROM MDTVariable WHERE Name = 'UserName'"));
            }
            var am = AccountManager.FromContext(Application.Context);
            Assert.Equal("alice", TheAccount.Name);
            Assert.Equal("Alice#123", am.GetPassword(TheAccount));
            Assert.Equal(services.MdtUrl, am.GetUserData(TheAccount, "mdtURL"));
            Assert.Equal(services.AuthUrl, am.GetUserData(TheAccount, "authURL"));
            Assert.Equal("OBSERVATIONS", am.GetUserData(TheAccount, "applicationIdentifier"));
            Assert.True(ContentResolver.GetSyncAutomatically(TheAccount, Authority));

            // The token set through MDT is written through to the account's user data.
            MDT.Instance.SetSecurityToken("new-token");
            Assert.Equal("new-token", am.GetUserData(TheAccount, "token"));
        }

        [Fact]
        public void AVersion1DatabaseIsUpgraded()
        {
            // Waits so no sync holds the database while its schema is taken back to version 1.
            // That means no optional table, no OriginalFileName column and no DBVersion row.
            ContentResolver.WaitForIdle(TimeSpan.FromSeconds(30));
            using (var db = OwnDb())
            {
                db.Execute("DROP TABLE OptionalAppDataItem");
                db.Execute("ALTER TABLE AppDataItem DROP COLUMN OriginalFileName");
                db.Execute("DELETE FROM MDTVariable WHERE Name = 'DBVersion'");
            }
            // A second Init finds no DBVersion row and must bring the table, the column and the
            // version back to 2.
            Init("alice", "Alice#123");
            using (var db = OwnDb())
            {
                Assert.Equal("2", db.ExecuteScalar<string>("SELECT Value FROM MDTVariable WHERE Name = 'DBVersion'"));
                Assert.Contains(db.GetTableInfo("AppDataItem"), c => c.Name == "OriginalFileName");
                Assert.NotEmpty(db.GetTableInfo("OptionalAppDataItem"));
            }
        }

        [Fact]
        public void AnotherUserLosesTheUserSpecificData()
        {
            Sync();
            Assert.Equal("alice's notes", MDT.Instance.GetAppDataString("Mine"));
            // Re-initialising as another user drops the item whose file name depends on the user
            // and keeps the shared items. It also renames the single account.
            Init("obsservice", "Service#2020");
            Assert.DoesNotContain("Mine", MDT.Instance.GetAppDataIDList());
            Assert.Contains("Small", MDT.Instance.GetAppDataIDList());
            Assert.Equal("obsservice", TheAccount.Name);
        }

        [Fact]
        public async Task SendDataUploadsInChunks()
        {
            // 2,621,440 bytes is 2.5 × 1,048,576, so the upload needs chunks 0, 1 and 2, the last
            // one half full.
            var data = Random(2_621_440);
            var sent = new TaskCompletionSource<Guid>();
            // Subscribed before SendData, so a fast completion is not missed.
            MDT.Instance.DataSendComplete += id => sent.TrySetResult(id);
            var id = await MDT.Instance.SendData(data);
            Assert.Equal(id, await sent.Task.WaitAsync(TimeSpan.FromSeconds(60)));
            Assert.Empty(MDT.Instance.GetItemsStillTransmitting());
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(services.ReceivedDir, "OBSERVATIONS", id + ".bin")));
            Assert.Equal(new[] { 0, 1, 2 }, Chunks(id));
            // After success, the outgoing file for the message is gone.
            Assert.False(File.Exists(Path.Combine(Phone.FilesDir, "VELTATOR", id + ".MDTOUT")));
        }

        /// <summary>
        /// Reads the services host log. Lines ending in "of message &lt;id&gt;" carry the chunk
        /// number as their second word, so the array lists every chunk the service logged, in log
        /// order.
        /// </summary>
        int[] Chunks(Guid id) => services.Host.Log.Where(l => l.EndsWith("of message " + id)).Select(l => int.Parse(l.Split(' ')[1])).ToArray();

        [Fact]
        public async Task ACutOffUploadResumesWithTheMissingChunks()
        {
            // A wrong password together with a stale token keeps the item unsent, so it stays
            // listed as still transmitting.
            Init("alice", "wrong password", "stale token");
            var data = Random(2_200_000);
            var id = await MDT.Instance.SendData(data);
            ContentResolver.WaitForIdle(TimeSpan.FromSeconds(30));
            Assert.Contains(id, MDT.Instance.GetItemsStillTransmitting());

            // The service already holds chunk 0 of this message, and the item its upload key.
            var http = new HttpClient { BaseAddress = new Uri(services.MdtUrl + "/upload/") };
            // The test signs in on its own to create the message with the service's hash and a
            // 1,048,576-byte chunk size. It then uploads chunk 0 and stores the returned upload
            // key on the outgoing row. The client therefore meets a half-finished upload.
            var token = (await new AuthenticationClient.AuthenticationClient(services.AuthUrl).authenticate("alice", "Alice#123")).token;
            var create = await http.GetStringAsync($"createMessage?messageID={id}&dataLength={data.Length}&dataHash={ServicesHostHash(data)}&chunkSize=1048576&applicationIdentifier=OBSERVATIONS&userSecurityToken={token}");
            var key = System.Text.Json.JsonDocument.Parse(create).RootElement.GetProperty("UploadKey").GetString();
            var first = data.Take(1048576).ToArray();
            await http.PostAsync($"uploadChunk?messageID={id}&uploadKey={key}&chunkNumber=0&hash={ServicesHostHash(first)}", new ByteArrayContent(first));
            using (var db = OwnDb())
                db.Execute("UPDATE OutgoingItem SET UploadKey = ? WHERE ID = ?", key, id.ToString());

            var sent = new TaskCompletionSource<Guid>();
            // The handler goes on the instance both before and after Init, so whichever one raises
            // the completion ends the wait.
            MDT.Instance.DataSendComplete += i => sent.TrySetResult(i);
            Init("alice", "Alice#123");
            MDT.Instance.DataSendComplete += i => sent.TrySetResult(i);
            MDT.Instance.ForceStartAppDataUpdate();
            Assert.Equal(id, await sent.Task.WaitAsync(TimeSpan.FromSeconds(60)));
            // Exactly 0, 1, 2 means chunk 0 was not sent again. Of the 2,200,000 bytes, the client
            // still owed 1,048,576 and 102,848.
            Assert.Equal(new[] { 0, 1, 2 }, Chunks(id));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(services.ReceivedDir, "OBSERVATIONS", id + ".bin")));
        }

        static string ServicesHostHash(byte[] d) => Services.ServicesHost.Hash(d);

        [Fact]
        public void AppDataIsDownloadedUpdatedAndDeleted()
        {
            var updated = false;
            // Set only by the event, so the assert below shows the download pass raised it.
            MDT.Instance.AppDataUpdated += () => updated = true;
            Sync();
            var mdt = MDT.Instance;
            Assert.True(updated);
            // Maps is optional and stays out. Mine is present because its file name resolved to
            // the signed-in user.
            Assert.Equal(new[] { "Big", "Dict", "Mine", "Small" }, mdt.GetAppDataIDList().OrderBy(i => i));
            Assert.Equal(1, mdt.GetAppDataVersion("Small"));
            Assert.Equal("small item", mdt.GetAppDataString("Small"));
            // An item without an original file name has no file path. Big's path ends with its ID,
            // " - ", then that name.
            Assert.Null(mdt.GetAppDataFilePath("Small"));
            Assert.Equal(big, mdt.GetAppDataItem("Big"));
            Assert.Equal(big, File.ReadAllBytes(mdt.GetAppDataFilePath("Big")));
            Assert.EndsWith("Big - big file.bin", mdt.GetAppDataFilePath("Big"));
            Assert.Equal("a\t1\r\nb\t2\n", mdt.GetAppDataCompressedString("Dict"));
            Assert.Equal(Encoding.UTF8.GetBytes("a\t1\r\nb\t2\n"), mdt.GetAppDataCompressedItem("Dict"));
            // The same text read three ways: split on tabs into key/value pairs, and split on both
            // \r\n and \n into lines.
            Assert.Equal(new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" }, mdt.GetAppDataCompressedDictionary("Dict"));
            Assert.Equal(new[] { "a\t1", "b\t2" }, mdt.GetAppDataCompressedList("Dict"));

            File.WriteAllText(Path.Combine(appDir, "small2.txt"), "newer item");
            // The new list raises Small to version 2 and drops Dict, Mine and Maps, so Dict's
            // content is gone after the sync.
            WriteList("Small|2|false|false|false|a small item||small2.txt", "Big|1|false|false|false|a big item|big file.bin|big.bin");
            Sync();
            Assert.Equal(2, mdt.GetAppDataVersion("Small"));
            Assert.Equal("newer item", mdt.GetAppDataString("Small"));
            Assert.Equal(new[] { "Big", "Small" }, mdt.GetAppDataIDList().OrderBy(i => i));
            Assert.Null(mdt.GetAppDataItem("Dict"));

            // A file-backed item whose assembled file fails its hash is fetched anew on the next sync.
            var big2 = Random(1_200_000);
            File.WriteAllBytes(Path.Combine(appDir, "big.bin"), big2);
            WriteList("Big|2|false|false|false|a big item|big file.bin|big.bin");
            // Version 2 of Big is 1,200,000 bytes, so it has chunks starting at 0 and 1,048,576.
            // Rows for both chunks, plus a zero-filled temp file of full length, make the download
            // look complete while the assembled data is wrong.
            using (var db = OwnDb())
                foreach (var start in new[] { 0, 1048576 })
                    db.Execute("INSERT INTO AppDataItemChunk (Key, AppDataID, StartPos, Version) VALUES (?, 'Big', ?, 2)", "Big-2-" + start, start);
            File.WriteAllBytes(mdt.GetAppDataFilePath("Big") + ".temp", new byte[big2.Length]);
            Sync();
            // The first sync rejects the assembled file and keeps version 1; the second downloads
            // version 2 from scratch.
            Assert.Equal(1, mdt.GetAppDataVersion("Big"));
            Sync();
            Assert.Equal(2, mdt.GetAppDataVersion("Big"));
            Assert.Equal(big2, mdt.GetAppDataItem("Big"));
        }

        [Fact]
        public void OptionalItemsDownloadOnlyWhenAskedFor()
        {
            Sync();
            var mdt = MDT.Instance;
            var maps = Assert.Single(mdt.GetOptionalAppDataList(), o => o.AppDataID == "Maps");
            // CurrentVersion 0 means nothing is on the device yet. NewVersionSize is the byte
            // length of maps.bin.
            Assert.Equal(("offline maps", 0, 3, optional.Length), (maps.Description, maps.CurrentVersion, maps.NewVersion, maps.NewVersionSize));
            Assert.DoesNotContain("Maps", mdt.GetAppDataIDList());
            // -1 means not downloaded and 100 means complete. An unknown ID throws instead of
            // returning -1.
            Assert.Equal(-1, mdt.GetOptionalItemDownloadStatus("Maps"));
            Assert.Throws<ArgumentException>(() => mdt.StartDownloadingOptionalItem("NoSuchItem"));

            mdt.StartDownloadingOptionalItem("Maps");
            Assert.True(ContentResolver.WaitForIdle(TimeSpan.FromSeconds(60)));
            Assert.Equal(100, mdt.GetOptionalItemDownloadStatus("Maps"));
            Assert.Equal(optional, mdt.GetAppDataItem("Maps"));

            mdt.DeleteOptionalItem("Maps");
            Assert.Null(mdt.GetAppDataItem("Maps"));
            Assert.Equal(-1, mdt.GetOptionalItemDownloadStatus("Maps"));

            mdt.StartDownloadingOptionalItem("Maps");
            // Cancelling straight after starting leaves neither a status nor any content once the
            // sync system is idle.
            mdt.CancelDownloadingOptionalItem("Maps");
            Assert.True(ContentResolver.WaitForIdle(TimeSpan.FromSeconds(60)));
            Assert.Equal(-1, mdt.GetOptionalItemDownloadStatus("Maps"));
            Assert.Null(mdt.GetAppDataItem("Maps"));

            // An item the service withdraws goes with its file; items still offered stay.
            mdt.StartDownloadingOptionalItem("Maps");
            Assert.True(ContentResolver.WaitForIdle(TimeSpan.FromSeconds(60)));
            var mapsFile = mdt.GetAppDataFilePath("Maps");
            Assert.True(File.Exists(mapsFile));
            // Only Big stays listed, so Small and Dict are dropped along with Maps.
            WriteList("Big|1|false|false|false|a big item|big file.bin|big.bin");
            Sync();
            Assert.False(File.Exists(mapsFile));
            Assert.DoesNotContain(mdt.GetOptionalAppDataList(), o => o.AppDataID == "Maps");
            Assert.Equal(new[] { "Big" }, mdt.GetAppDataIDList());
            // Big's file is untouched by the removal of the others.
            Assert.Equal(big, File.ReadAllBytes(mdt.GetAppDataFilePath("Big")));
        }

        [Fact]
        public void AWrongPasswordIsAGeneralError()
        {
            // With no token, sign-in can only go through the password, so the failure must come
            // from there.
            Init("alice", "wrong password");
            Sync();
            Assert.True(MDT.Instance.ErroredGeneral);
            Assert.Contains(MDT.Instance.GeneralErrors, e => e.Contains("login failed") && e.Contains("INCORRECT_PASSWORD"));
        }

        [Fact]
        public async Task ARejectedTokenIsReplacedByAPasswordSignIn()
        {
            // The stale token is refused and the client signs in with the password. The fresh
            // token it stores on the account then passes the auth service's own check.
            Init("alice", "Alice#123", "stale token");
            Sync();
            var token = AccountManager.FromContext(Application.Context).GetUserData(TheAccount, "token");
            Assert.NotEqual("stale token", token);
            Assert.True((await new AuthenticationClient.AuthenticationClient(services.AuthUrl).authenticateToken(token)).success);
            Assert.False(MDT.Instance.ErroredGeneral);
        }

        [Fact]
        public async Task ServiceErrorsAreKeptUntilACleanSync()
        {
            // The service answers this user with AUTH_NO_APP_ACCESS, so both the pending upload
            // and the download record errors.
            Init("bob", "Bob#1234");
            var id = await MDT.Instance.SendData(Encoding.UTF8.GetBytes("from bob"));
            Sync();
            Assert.True(MDT.Instance.ErroredUpload);
            Assert.Contains("CreateMessage error: AUTH_NO_APP_ACCESS", MDT.Instance.UploadErrors);
            Assert.True(MDT.Instance.ErroredDownload);
            Assert.Contains(MDT.Instance.DownloadErrors, e => e.Contains("AUTH_NO_APP_ACCESS"));

            // A clean sync as a permitted user clears both flags and the upload errors. The
            // message sent earlier is no longer listed as transmitting.
            Init("alice", "Alice#123");
            Sync();
            Assert.False(MDT.Instance.ErroredUpload);
            Assert.False(MDT.Instance.ErroredDownload);
            Assert.Empty(MDT.Instance.UploadErrors);
            Assert.DoesNotContain(id, MDT.Instance.GetItemsStillTransmitting());
        }
    }
}
