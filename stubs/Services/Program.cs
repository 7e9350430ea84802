// Stand-in for the services the app talks to, on 127.0.0.1: the authentication service
// (/AuthenticationService/service/), the mobile data transfer service (/MobileDataTransferV2/)
// and the organisations' own receiver (/receiver/{org}). Users, policy and app data come from
// the data folder; what is received is written to the received folder.
// Usage: Services PORT [DATA_DIR] [RECEIVED_DIR]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Services
{
    public class User
    {
        public string Name, Password, FirstName, LastName, Email;
        public bool Disabled;
        public string[] Groups, Contracts;
        public Dictionary<string, string> Applications;
    }

    class Message
    {
        public string AppId, UploadKey, Hash;
        public int Length, ChunkSize;
        public bool Completed;
        public ConcurrentDictionary<int, byte[]> Chunks = new ConcurrentDictionary<int, byte[]>();
        public int ChunkCount => (Length + ChunkSize - 1) / ChunkSize;
    }

    public class ServicesHost
    {
        static readonly JsonSerializerOptions json = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        readonly string dataDir, receivedDir;
        readonly Dictionary<string, User> users;
        readonly Dictionary<string, int> policy;
        readonly ConcurrentDictionary<string, (string user, DateTime expiry)> tokens = new ConcurrentDictionary<string, (string, DateTime)>();
        readonly ConcurrentDictionary<Guid, Message> messages = new ConcurrentDictionary<Guid, Message>();

        public WebApplication App { get; private set; }

        /// <summary>What the services did, a line each, as they print it.</summary>
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();

        void Print(string line)
        {
            Log.Enqueue(line);
            Console.WriteLine(line);
        }

        public ServicesHost(string dataDir, string receivedDir)
        {
            this.dataDir = dataDir;
            this.receivedDir = receivedDir;
            users = Lines("users.txt").Select(f => new User
            {
                Name = f[0], Password = f[1], Disabled = bool.Parse(f[2]),
                Groups = List(f[3]), Contracts = List(f[4]),
                Applications = List(f[5]).Select(a => a.Split('=')).ToDictionary(a => a[0], a => a[1]),
                FirstName = f[6], LastName = f[7], Email = f[8],
            }).ToDictionary(u => u.Name.ToLowerInvariant());
            policy = Lines("policy.txt").ToDictionary(f => f[0], f => int.Parse(f[1]));
        }

        public static void Main(string[] args)
        {
            var host = new ServicesHost(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data"),
                args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "observations-received"));
            host.Start(int.Parse(args[0]));
            host.App.WaitForShutdown();
        }

        static string[] List(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries);

        /// <summary>Non-blank, non-comment lines of a data file, split on '|'.</summary>
        IEnumerable<string[]> Lines(string file) => File.ReadAllLines(Path.Combine(dataDir, file))
            .Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Select(l => l.Split('|').Select(f => f.Trim()).ToArray());

        public void Start(int port)
        {
            Directory.CreateDirectory(receivedDir);
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            App = builder.Build();
            var auth = App.MapGroup("/AuthenticationService/service");
            // Passwords come in a form body, never in the URL.
            auth.MapPost("/authenticate", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                return Json(Authenticate(form["username"], form["password"]));
            });
            auth.MapGet("/authenticateToken", (string token) =>
                TokenUser(token) is string u ? Json(new { Success = true, UserName = users[u].Name, ExpiryTime = tokens[token].expiry })
                                             : Json(new { Success = false, ErrorCode = "INVALID_INPUT" }));
            auth.MapGet("/getPasswordPolicy", () => Json(new
            {
                MinPasswordLength = policy["MinPasswordLength"], MinPasswordLengthNoSymbols = policy["MinPasswordLengthNoSymbols"],
                MinPasswordLengthNoNumbers = policy["MinPasswordLengthNoNumbers"], MinPasswordLengthUnrestricted = policy["MinPasswordLengthUnrestricted"],
            }));
            auth.MapPost("/changePassword", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                return ChangePassword(form["userName"], form["currentPassword"], form["newPassword"]) is string e ? Json(new { Success = false, ErrorCode = e }) : Json(new { Success = true });
            });
            auth.MapGet("/isUserInGroup", (string userName, string groupName) =>
                users.TryGetValue(userName.ToLowerInvariant(), out var u) ? Json(new { Value = u.Groups.Contains(groupName, StringComparer.OrdinalIgnoreCase) })
                                                                         : Json(new { Value = false, ErrorCode = "INVALID_USERNAME" }));
            auth.MapGet("/canUseApplication", (string token, string applicationIdentifier) =>
                TokenUser(token) is string u ? Json(new { Value = users[u].Applications.ContainsKey(applicationIdentifier) })
                                             : Json(new { Value = false, ErrorCode = "INVALID_INPUT" }));
            auth.MapGet("/getUserMembership", (string token) =>
                TokenUser(token) is string u ? Json(new
                {
                    Groups = users[u].Groups, Contracts = users[u].Contracts,
                    Applications = users[u].Applications.Select(a => new { Name = a.Value, Identifier = a.Key }),
                }) : Json(new { ErrorCode = "INVALID_INPUT" }));
            auth.MapGet("/getUserDetails", (string token) =>
                TokenUser(token) is string u ? Json(new { UserName = users[u].Name, users[u].FirstName, users[u].LastName, users[u].Email })
                                             : Json(new { ErrorCode = "INVALID_INPUT" }));

            var upload = App.MapGroup("/MobileDataTransferV2/upload");
            upload.MapGet("/createMessage", (Guid messageID, int dataLength, string dataHash, int chunkSize, string applicationIdentifier, string userSecurityToken) =>
            {
                var error = CheckAccess(applicationIdentifier, userSecurityToken, out _);
                if (error == null && (dataLength < 0 || chunkSize <= 0)) error = "BAD_RANGE";
                if (error == null && messages.TryGetValue(messageID, out var old) && old.Completed) error = "MESSAGE_ALREADY_COMPLETE";
                if (error != null) return Json(new { ErrorCode = error });
                var m = messages.AddOrUpdate(messageID, _ => new Message(), (_, o) => o);
                lock (m)
                {
                    if (m.Length != dataLength || m.ChunkSize != chunkSize || m.Hash != dataHash) m.Chunks.Clear();
                    (m.AppId, m.Length, m.ChunkSize, m.Hash, m.UploadKey) = (applicationIdentifier, dataLength, chunkSize, dataHash, NewKey());
                }
                return Json(new { m.UploadKey });
            });
            upload.MapGet("/getMessageStatus", (Guid messageID, string uploadKey) =>
            {
                var error = CheckMessage(messageID, uploadKey, out var m);
                return error != null ? Json(new { Completed = false, ErrorCode = error })
                                     : Json(new { m.Completed, CompletedChunks = m.Chunks.Keys.OrderBy(k => k) });
            });
            upload.MapPost("/uploadChunk", async (HttpRequest request, Guid messageID, string uploadKey, int chunkNumber, string hash) =>
            {
                var body = new MemoryStream();
                await request.Body.CopyToAsync(body);
                var data = body.ToArray();
                var error = CheckMessage(messageID, uploadKey, out var m);
                if (error == null && m.Completed) error = "MESSAGE_ALREADY_COMPLETE";
                if (error == null && (chunkNumber < 0 || chunkNumber >= m.ChunkCount
                    || data.Length != Math.Min(m.ChunkSize, m.Length - chunkNumber * m.ChunkSize))) error = "BAD_RANGE";
                if (error == null && Hash(data) != hash) error = "CHUNK_HASH_MISMATCH";
                if (error != null) return Json(new { ErrorCode = error });
                m.Chunks[chunkNumber] = data;
                Print($"chunk {chunkNumber} of message {messageID}");
                lock (m)
                {
                    if (!m.Completed && m.Chunks.Count == m.ChunkCount)
                    {
                        var whole = Enumerable.Range(0, m.ChunkCount).SelectMany(i => m.Chunks[i]).ToArray();
                        m.Chunks.Clear();
                        if (Hash(whole) != m.Hash) return Json(new { ErrorCode = "MESSAGE_HASH_MISMATCH" });
                        m.Completed = true;
                        Received(m.AppId, messageID + ".bin", whole);
                    }
                }
                return Json(new { MessageComplyed = m.Completed });
            });

            var download = App.MapGroup("/MobileDataTransferV2/download");
            download.MapGet("/getApplicationDataList", (string applicationIdentifier, string userSecurityToken, bool includeOptional) =>
            {
                var error = CheckAccess(applicationIdentifier, userSecurityToken, out var user);
                if (error != null) return Json(new { ErrorCode = error });
                return Json(new
                {
                    AppDataList = AppData(applicationIdentifier, user).Where(i => includeOptional || !i.optional).Select(i => new
                    {
                        Identifier = i.id, Version = i.version, DataHash = Hash(i.data), DataLength = i.data.Length,
                        IsUserSpecific = i.userSpecific, IsOptional = i.optional, Description = i.description, FileName = i.fileName,
                    }),
                });
            });
            download.MapGet("/getApplicationDataChunk", (HttpResponse response, string applicationIdentifier, string dataIdentifier, int chunkStart, int chunkLength, string userSecurityToken) =>
            {
                var error = CheckAccess(applicationIdentifier, userSecurityToken, out var user);
                var item = AppData(applicationIdentifier, user).FirstOrDefault(i => error == null && string.Equals(i.id, dataIdentifier, StringComparison.OrdinalIgnoreCase));
                if (error == null && item.id == null) error = "BAD_DATA_ID";
                if (error == null && (chunkStart < 0 || chunkLength < 0 || chunkStart + chunkLength > item.data.Length)) error = "BAD_RANGE";
                if (error != null) return Results.BadRequest(error);
                var chunk = item.data.AsSpan(chunkStart, chunkLength).ToArray();
                response.Headers["VELTATORDataHash"] = Hash(chunk);
                response.Headers["VELTATORDataVersion"] = item.version.ToString();
                return Results.Bytes(chunk, "application/octet-stream");
            });

            App.MapPost("/receiver/{org}", async (HttpRequest request, string org) =>
            {
                // A receiver is down while data/receivers/ORG.down exists.
                if (File.Exists(Path.Combine(dataDir, "receivers", org + ".down")))
                {
                    Print($"receiver {org} is down");
                    return Results.StatusCode(503);
                }
                var body = new MemoryStream();
                await request.Body.CopyToAsync(body);
                Received("receiver-" + org, Guid.NewGuid() + ".bin", body.ToArray());
                return Results.Text("received");
            });
            App.Start();
            Console.WriteLine("services listening on http://127.0.0.1:" + port + ", writing what they receive to " + receivedDir);
        }

        static IResult Json(object value) => Results.Json(value, json);

        static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

        public static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

        AuthenticationResult Authenticate(string userName, string password)
        {
            if (!users.TryGetValue(userName.ToLowerInvariant(), out var u)) return new AuthenticationResult { ErrorCode = "INVALID_USERNAME" };
            if (u.Disabled) return new AuthenticationResult { ErrorCode = "ACCOUNT_DISABLED" };
            if (u.Password != password) return new AuthenticationResult { ErrorCode = "INCORRECT_PASSWORD" };
            var token = NewKey();
            tokens[token] = (userName.ToLowerInvariant(), DateTime.UtcNow.AddHours(8));
            return new AuthenticationResult { Success = true, Token = token, ExpiryTime = tokens[token].expiry, IsADAccount = false };
        }

        class AuthenticationResult
        {
            public bool Success { get; set; }
            public string ErrorCode { get; set; }
            public string Token { get; set; }
            public DateTime? ExpiryTime { get; set; }
            public bool? IsADAccount { get; set; }
        }

        /// <summary>The error code of a password change, or null once it is made.</summary>
        string ChangePassword(string userName, string current, string newPassword)
        {
            if (!users.TryGetValue(userName.ToLowerInvariant(), out var u)) return "INVALID_USERNAME";
            if (u.Password != current) return "INCORRECT_PASSWORD";
            if (current == newPassword) return "PASSWORD_NOT_DIFFERENT";
            if (Insufficient(newPassword) is string e) return e;
            u.Password = newPassword;
            return null;
        }

        string Insufficient(string password)
        {
            int needed = policy["MinPasswordLength"];
            if (password.All(char.IsLetterOrDigit)) needed = Math.Max(needed, policy["MinPasswordLengthNoSymbols"]);
            if (!password.Any(char.IsDigit)) needed = Math.Max(needed, policy["MinPasswordLengthNoNumbers"]);
            if (!(password.Any(char.IsUpper) && password.Any(char.IsLower))) needed = Math.Max(needed, policy["MinPasswordLengthUnrestricted"]);
            return password.Length < needed ? "PASSWORD_INSUFFICIENT" : null;
        }

        string TokenUser(string token) =>
            token != null && tokens.TryGetValue(token, out var t) && t.expiry > DateTime.UtcNow && users.ContainsKey(t.user) ? t.user : null;

        string CheckAccess(string appId, string token, out User user)
        {
            var name = TokenUser(token);
            user = name == null ? null : users[name];
            if (user == null || user.Disabled) return "AUTH_FAILED";
            if (!Directory.Exists(Path.Combine(dataDir, "apps", appId))) return "BAD_APP_ID";
            return user.Applications.ContainsKey(appId) ? null : "AUTH_NO_APP_ACCESS";
        }

        string CheckMessage(Guid id, string uploadKey, out Message m)
        {
            if (!messages.TryGetValue(id, out m)) return "BAD_MESSAGE_ID";
            return m.UploadKey == uploadKey ? null : "BAD_UPLOAD_KEY";
        }

        /// <summary>
        /// The app's data items, from apps/APP/list.txt: identifier|version|optional|user-specific|
        /// compressed|description|file name|file. A file name with {user} is read per user.
        /// </summary>
        IEnumerable<(string id, int version, bool optional, bool userSpecific, string description, string fileName, byte[] data)> AppData(string appId, User user)
        {
            foreach (var f in Lines(Path.Combine("apps", appId, "list.txt")))
            {
                var data = File.ReadAllBytes(Path.Combine(dataDir, "apps", appId, f[7].Replace("{user}", user.Name)));
                if (bool.Parse(f[4])) data = Gzip(data);
                yield return (f[0], int.Parse(f[1]), bool.Parse(f[2]), bool.Parse(f[3]), f[5], f[6].Length == 0 ? null : f[6], data);
            }
        }

        static byte[] Gzip(byte[] data)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true)) gz.Write(data);
            return ms.ToArray();
        }

        void Received(string folder, string name, byte[] data)
        {
            var path = Path.Combine(receivedDir, folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            Print($"received {data.Length} bytes: {path}");
        }
    }
}
