/*
 * Keeps the server address, game directory and consent version in a JSON file, and the login token
 * in a separate encrypted file, both in one per-user application-data folder. Every property read
 * reloads the JSON file, and every write reloads it, changes one field and rewrites it, so nothing
 * is cached between calls.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace norroVex;

// Credentials and homedir persist across runs. The bearer token is DPAPI-encrypted
// (CurrentUser) at %APPDATA%\eFPS\token.bin — logout deletes the file, not just clears
// the in-memory copy.
public static class Settings
{
    static string Dir
    {
        get
        {
            // Each access creates the folder if needed, so later reads and writes never meet a
            // missing directory.
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ralleNo");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    static string SettingsPath => Path.Combine(Dir, "settings.json");
    static string TokenPath => Path.Combine(Dir, "token.bin");

    sealed class Data
    {
        public string ServerUrl { get; set; } = "https://anticheat-server.example";
        public string GameDir { get; set; } = "";
        public string ConsentVersion { get; set; } = "";
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or one holding JSON null, gives the defaults.
    /// </summary>
    static Data Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return System.Text.Json.JsonSerializer.Deserialize<Data>(File.ReadAllText(SettingsPath)) ?? new Data();
        }
        catch { /* ignore */ }
        return new Data();
    }

    static void Save(Data d) =>
        File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(d));

    /// <summary>
    /// Setting one property keeps the others because the whole file is loaded before the change is
    /// saved.
    /// </summary>
    public static string ServerUrl { get => Load().ServerUrl; set { var d = Load(); d.ServerUrl = value; Save(d); } }
    public static string GameDir { get => Load().GameDir; set { var d = Load(); d.GameDir = value; Save(d); } }
    public static string ConsentVersion { get => Load().ConsentVersion; set { var d = Load(); d.ConsentVersion = value; Save(d); } }

    public static void SaveToken(string token)
    {
        var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(TokenPath, enc);
    }

    public static string? LoadToken()
    {
        try
        {
            if (!File.Exists(TokenPath)) return null;
            // Unprotect with CurrentUser scope succeeds only for the Windows user who saved the
            // token. Any failure returns null, the same as being logged out.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    /// <summary>Deletes the on-disk token — a real logout, not just an in-memory clear.</summary>
    public static void ClearToken()
    {
        try { File.Delete(TokenPath); } catch { /* ignore */ }
    }
}
