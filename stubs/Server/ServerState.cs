// Stand-in for the remote services the program calls, written from the program's calls in src/:
// the state folder shared by every service (users, issued tokens, tasks, uploaded files, CDN files, received logs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Sydenor.Server
{
    public class UserRecord
    {
        [JsonPropertyName("email")]
        public string Email { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        [JsonPropertyName("uid")]
        public string Uid { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("admin")]
        public bool Admin { get; set; }

        // BFF feature flag key -> value (bool, number, string or JSON), as the BFF answers it.
        [JsonPropertyName("featureFlags")]
        public Dictionary<string, JsonNode> FeatureFlags { get; set; } = new Dictionary<string, JsonNode>();
    }

    public class TokenStore
    {
        // refresh token -> uid
        [JsonPropertyName("refreshTokens")]
        public Dictionary<string, string> RefreshTokens { get; set; } = new Dictionary<string, string>();

        // persistence token ("remember me", BFF auth/persist) -> uid
        [JsonPropertyName("persistenceTokens")]
        public Dictionary<string, string> PersistenceTokens { get; set; } = new Dictionary<string, string>();
    }

    public sealed class ServerState
    {
        public const string AdminFlag = "sydenorUgcAdmin";

        private static readonly JsonSerializerOptions NiceJson = new JsonSerializerOptions { WriteIndented = true };
        private readonly object sync = new object();

        public ServerState(string root, int port, TimeSpan accessTokenLifetime)
        {
            Root = Path.GetFullPath(root);
            Port = port;
            AccessTokenLifetime = accessTokenLifetime;
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(TasksDir);
            Directory.CreateDirectory(InputDir);
            Directory.CreateDirectory(OutputDir);
            Directory.CreateDirectory(Path.Combine(CdnDir, "rrc"));
            Directory.CreateDirectory(ReceivedDir);
            CreateDefaults();
            AssetCatalogue.CreateDefault(this);
            Secret = Convert.FromBase64String(File.ReadAllText(SecretFile).Trim());
        }

        public string Root { get; }
        public int Port { get; }
        public TimeSpan AccessTokenLifetime { get; }
        public byte[] Secret { get; }

        public string UsersFile => Path.Combine(Root, "users.json");
        public string SecretFile => Path.Combine(Root, "jwt-secret.txt");
        public string TokensFile => Path.Combine(Root, "tokens.json");
        public string TasksDir => Path.Combine(Root, "tasks");
        public string InputDir => Path.Combine(Root, "input");
        public string OutputDir => Path.Combine(Root, "output");
        public string CdnDir => Path.Combine(Root, "cdn");
        public string ReceivedDir => Path.Combine(Root, "received");

        public object Sync => sync;

        public List<UserRecord> ReadUsers()
        {
            lock (sync)
            {
                return JsonSerializer.Deserialize<List<UserRecord>>(File.ReadAllText(UsersFile)) ?? new List<UserRecord>();
            }
        }

        public UserRecord FindByEmail(string email) =>
            ReadUsers().FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

        public UserRecord FindByUid(string uid) => ReadUsers().FirstOrDefault(u => u.Uid == uid);

        // The user's flags; "admin": true turns on sydenorUgcAdmin unless the flags set it themselves.
        public Dictionary<string, JsonNode> FlagsOf(UserRecord user)
        {
            var flags = new Dictionary<string, JsonNode>();
            if (user == null)
            {
                return flags;
            }

            foreach (var kv in user.FeatureFlags ?? new Dictionary<string, JsonNode>())
            {
                flags[kv.Key] = kv.Value;
            }

            if (user.Admin && !flags.ContainsKey(AdminFlag))
            {
                flags[AdminFlag] = JsonValue.Create(true);
            }

            return flags;
        }

        public T UpdateTokens<T>(Func<TokenStore, T> change)
        {
            lock (sync)
            {
                var store = File.Exists(TokensFile)
                    ? JsonSerializer.Deserialize<TokenStore>(File.ReadAllText(TokensFile)) ?? new TokenStore()
                    : new TokenStore();
                var result = change(store);
                File.WriteAllText(TokensFile, JsonSerializer.Serialize(store, NiceJson));
                return result;
            }
        }

        public string UserTasksDir(string uid) => Path.Combine(TasksDir, uid);

        public string TaskFile(string uid, string taskId) => Path.Combine(UserTasksDir(uid), taskId + ".json");

        public JsonObject ReadTask(string uid, string taskId)
        {
            lock (sync)
            {
                var file = TaskFile(uid, taskId);
                return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null;
            }
        }

        public void WriteTask(string uid, JsonObject task)
        {
            lock (sync)
            {
                Directory.CreateDirectory(UserTasksDir(uid));
                File.WriteAllText(TaskFile(uid, (string)task["taskId"]), task.ToJsonString(NiceJson));
            }
        }

        public List<JsonObject> ReadTasks(string uid)
        {
            var tasks = new List<JsonObject>();
            var dir = UserTasksDir(uid);
            if (!Directory.Exists(dir))
            {
                return tasks;
            }

            lock (sync)
            {
                foreach (var file in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                {
                    try
                    {
                        if (JsonNode.Parse(File.ReadAllText(file)) is JsonObject task)
                        {
                            tasks.Add(task);
                        }
                    }
                    catch (JsonException e)
                    {
                        Console.Error.WriteLine($"Skipping task file {file}: {e.Message}");
                    }
                }
            }

            return tasks;
        }

        public void Append(string fileName, IEnumerable<string> lines)
        {
            lock (sync)
            {
                File.AppendAllLines(Path.Combine(ReceivedDir, fileName), lines);
            }
        }

        public static string NewToken() =>
            Jwt.Base64Url(RandomNumberGenerator.GetBytes(32));

        public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        // A path under root made of the given relative parts, or null if it would leave root.
        public static string SafePath(string root, string relative)
        {
            var full = Path.GetFullPath(Path.Combine(root, relative ?? string.Empty));
            return full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
        }

        private void CreateDefaults()
        {
            if (!File.Exists(SecretFile))
            {
                File.WriteAllText(SecretFile, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) + "\n");
            }

            if (!File.Exists(UsersFile))
            {
                var users = new List<UserRecord>
                {
                    new UserRecord
                    {
                        Email = "user@example.com", Password = "user123", Uid = "uid-user-0001", Name = "Test User", Admin = false,
                        FeatureFlags = new Dictionary<string, JsonNode>
                        {
                            { "sydenorUgcAccess", JsonValue.Create(true) },
                            { "sydenor-app-diagnostics-level", JsonValue.Create("warn") }
                        }
                    },
                    new UserRecord
                    {
                        Email = "admin@example.com", Password = "admin123", Uid = "uid-admin-0001", Name = "Test Admin", Admin = true,
                        FeatureFlags = new Dictionary<string, JsonNode>
                        {
                            { "sydenorUgcAccess", JsonValue.Create(true) },
                            { "sydenorUgcPowerUser", JsonValue.Create(true) },
                            { "sydenor-app-diagnostics-level", JsonValue.Create("info") }
                        }
                    }
                };
                File.WriteAllText(UsersFile, JsonSerializer.Serialize(users, NiceJson));
            }

            var rrcDir = Path.Combine(CdnDir, "rrc");
            var versionsFile = Path.Combine(rrcDir, "rrc-versions.json");
            if (!File.Exists(versionsFile))
            {
                string baseUrl = $"http://127.0.0.1:{Port}/cdn/rrc/";
                var versions = new JsonObject
                {
                    ["windows"] = VersionEntry(baseUrl + "SydenorRouteCreator_Installer.exe"),
                    ["macos"] = VersionEntry(baseUrl + "SydenorRouteCreator_Installer.dmg")
                };
                File.WriteAllText(versionsFile, versions.ToJsonString(NiceJson));
            }

            foreach (var installer in new[] { "SydenorRouteCreator_Installer.exe", "SydenorRouteCreator_Installer.dmg" })
            {
                var file = Path.Combine(rrcDir, installer);
                if (!File.Exists(file))
                {
                    File.WriteAllText(file, "Sydenor Route Creator installer served by the server stand-in (" + installer + ")\n");
                }
            }
        }

        private static JsonObject VersionEntry(string installUrl) => new JsonObject
        {
            ["latest_version"] = "1.0.0",
            ["minimal_version"] = "1.0.0",
            ["install_url"] = installUrl,
            ["release_notes"] = new JsonObject { ["en"] = new JsonArray("First release.") }
        };
    }
}
