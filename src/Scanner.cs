/*
 * Builds file measurements for a mod directory and answers byte-range challenges against it. Scan
 * walks the tree in ordinal order and keeps one gameinfo.txt, the config files under a cfg folder
 * and the material files under a custom folder. It then hashes each and attaches parsed details
 * and up to 64 KiB of text. AnswerChallenges reads requested ranges and passes them to
 * ChallengeDigest, which mixes a salt into an HMAC. Manifest records a hash for every file, and
 * WatchRuntime compares two hash snapshots taken a sleep apart. Directory arguments are normalized
 * to forward slashes before relative paths are cut from them.
 */
using System.Security.Cryptography;
using System.Text;

namespace norroVex;

public sealed class Scanner
{
    /// <summary>
    /// Used when Scan is given a maxFiles of zero or less.
    /// </summary>
    const int DefaultMaxFiles = 5000;

    public List<Measurement> Scan(string modDir, int maxFiles, string label = "hl2mp")
    {
        // Rel is a local function that captures modDir and label, so the normalization and
        // trimming on the next two lines still apply when it runs. With the default label,
        // modDir/cfg/a.cfg becomes hl2mp/cfg/a.cfg, and an empty label gives cfg/a.cfg.
        string Rel(string a) => label.Length == 0 ? RelPath(modDir, a) : label + "/" + RelPath(modDir, a);
        modDir = NormalizeDir(modDir);
        label = label.Trim('/');
        var measurements = new List<Measurement>();
        // A missing directory returns an empty list without walking anything.
        if (!Directory.Exists(modDir)) return measurements;
        if (maxFiles <= 0) maxFiles = DefaultMaxFiles;

        string? gameinfo = null;
        var cfgs = new List<string>();
        var vmts = new List<string>();

        foreach (var abs in Walk(modDir))
        {
            var rel = Rel(abs);
            // The download check matches the literal hl2mp/download/ prefix, so with the default
            // label it drops the mod directory's download folder.
            if (IsServerDownload(rel)) continue;
            long size;
            try { size = new FileInfo(abs).Length; } catch { continue; }
            // Files over 5 MiB (5,242,880 bytes) are skipped before classification, including a
            // large gameinfo.txt.
            if (size > 5 * 1024 * 1024) continue;
            var low = rel.ToLowerInvariant();
            // Only the first gameinfo.txt in walk order is kept. The walk interleaves files and
            // subdirectories by ordinal name, so one inside a folder named earlier, such as cfg,
            // is found before a root-level one.
            if (low.EndsWith("gameinfo.txt")) { gameinfo ??= abs; continue; }
            // The cfg and custom tests accept the folder at the start of the path or after any
            // slash, so nested folders qualify too.
            if (low.EndsWith(".cfg") && (low.Contains("/cfg/") || low.StartsWith("cfg/"))) cfgs.Add(abs);
            else if (low.EndsWith(".vmt") && (low.Contains("/custom/") || low.StartsWith("custom/"))) vmts.Add(abs);
        }

        var targets = new List<string>();
        if (gameinfo != null) targets.Add(gameinfo);
        targets.AddRange(cfgs);
        targets.AddRange(vmts);
        // Truncation keeps the order gameinfo, configs, materials, so materials are dropped first.
        // With maxFiles 3, a gameinfo and four configs yield the gameinfo plus the first two
        // configs.
        if (targets.Count > maxFiles) targets = targets.GetRange(0, maxFiles);

        foreach (var abs in targets)
        {
            var rel = Rel(abs);
            var low = rel.ToLowerInvariant();
            // A file the game holds open for writing cannot be read and is skipped.
            byte[] data;
            try { data = File.ReadAllBytes(abs); } catch { continue; }
            var hash = Sha256Hex(data);
            // The write time is formatted in UTC to the second, with no zone suffix.
            var mtime = File.GetLastWriteTimeUtc(abs).ToString("yyyy-MM-dd HH:mm:ss");
            var m = new Measurement
            {
                Kind = "file", Path = rel, Sha256 = hash, Size = data.Length, Mtime = mtime
            };
            // The gameinfo file gets its type and search paths. A material file gets its $
            // parameters only when at least one is found, and Extra stays unset otherwise.
            if (low.EndsWith("gameinfo.txt"))
                m.Extra = ParseGameInfo(Encoding.UTF8.GetString(data), modDir);
            else if (low.EndsWith(".vmt"))
            {
                var p = ParseVmtParams(Encoding.UTF8.GetString(data));
                if (p.Count > 0) m.Extra = new Dictionary<string, object?> { ["vmt_params"] = p };
            }
            // Every target matches CapturesContent, so each measurement carries text. A file over
            // 65,536 bytes has only its first 65,536 bytes decoded and is flagged truncated.
            if (CapturesContent(low))
            {
                m.Content = data.Length <= 64 * 1024
                    ? Encoding.UTF8.GetString(data)
                    : Encoding.UTF8.GetString(data, 0, 64 * 1024);
                m.ContentTruncated = data.Length > 64 * 1024;
            }
            measurements.Add(m);
        }
        return measurements;
    }

    /// <summary>
    /// Returns one response per challenge, in input order, including unusable ones. A label prefix
    /// on the challenge path, matched case-insensitively, is removed before joining to modDir. The
    /// digest still uses the path exactly as received.
    /// </summary>
    public List<ChallengeResponseItem> AnswerChallenges(string modDir, string salt, IEnumerable<Challenge> challenges, string label = "hl2mp")
    {
        modDir = NormalizeDir(modDir);
        label = label.Trim('/');
        var res = new List<ChallengeResponseItem>();
        foreach (var c in challenges)
        {
            var rel = c.Path;
            if (label.Length > 0 && rel.StartsWith(label + "/", StringComparison.OrdinalIgnoreCase))
                rel = rel.Substring(label.Length + 1);
            var filePath = modDir + "/" + rel;
            var bytes = Array.Empty<byte>();
            // A negative offset or length, a path that resolves outside modDir, or a missing or
            // unreadable file all hash as empty data rather than throwing.
            if (c.Offset >= 0 && c.Length >= 0 && IsWithinDir(modDir, filePath) && File.Exists(filePath))
            {
                try
                {
                    using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                    // The read is clamped to what the file holds past the offset. For a 100-byte
                    // file, offset 90 with length 20 reads 10 bytes, and offset 150 reads none.
                    long avail = Math.Max(0L, fs.Length - c.Offset);
                    int want = (int)Math.Min(c.Length, avail);
                    fs.Seek(c.Offset, SeekOrigin.Begin);
                    bytes = new byte[want];
                    int n = fs.Read(bytes, 0, want);
                    // A short read trims the buffer to the bytes actually returned.
                    if (n != want) Array.Resize(ref bytes, n);
                }
                catch { bytes = Array.Empty<byte>(); }
            }
            // Offset and Length echo the request rather than the bytes read, and the digest binds
            // those requested values as well.
            res.Add(new ChallengeResponseItem
            {
                Path = c.Path,
                Offset = c.Offset,
                Length = c.Length,
                Digest = ChallengeDigest(salt, c.Path, c.Offset, c.Length, bytes),
            });
        }
        return res;
    }

    /// <summary>
    /// Computes HMAC-SHA256, keyed by the UTF-8 salt, over the text path|offset|length| followed by
    /// the raw bytes, and returns lowercase hex. For cfg/a.cfg at offset 0 and length 4 the prefix
    /// is cfg/a.cfg|0|4|. Changing the path, range or salt changes the digest even when the bytes
    /// are empty.
    /// </summary>
    public static string ChallengeDigest(string salt, string path, long offset, int length, byte[] bytes)
    {
        var meta = Encoding.UTF8.GetBytes($"{path}|{offset}|{length}|");
        var buf = new byte[meta.Length + bytes.Length];
        Buffer.BlockCopy(meta, 0, buf, 0, meta.Length);
        Buffer.BlockCopy(bytes, 0, buf, meta.Length, bytes.Length);
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(salt));
        return Convert.ToHexString(hmac.ComputeHash(buf)).ToLowerInvariant();
    }

    /// <summary>
    /// This blocks the calling thread for at least one second. Only files present in both snapshots
    /// with differing hashes are reported; added or deleted files produce no event. A file that
    /// cannot be read, such as one the game holds open for writing, is left out of a snapshot.
    /// </summary>
    public List<RuntimeEvent> WatchRuntime(string gameDir, int seconds)
    {
        gameDir = NormalizeDir(gameDir);
        var before = HashAll(gameDir);
        // A seconds value of zero or less still waits one second.
        Thread.Sleep(Math.Max(1, seconds) * 1000);
        var after = HashAll(gameDir);
        var events = new List<RuntimeEvent>();
        // Each event takes its own UtcNow stamp after the second snapshot, so it marks when the
        // change was noticed rather than when the file was written.
        foreach (var (rel, newHash) in after)
        {
            if (before.TryGetValue(rel, out var oldHash) && oldHash != newHash)
                events.Add(new RuntimeEvent
                {
                    RelPath = rel, EventType = "changed", OldHash = oldHash, NewHash = newHash,
                    OccurredAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                });
        }
        return events;
    }

    /// <summary>
    /// Covers every file under gameDir, or only under scopeSub when one is given. Relative paths
    /// are always cut from gameDir, so scoped entries keep their full path from it. A missing scope
    /// yields an empty manifest.
    /// </summary>
    public BaselineManifest Manifest(string gameDir, string scopeSub = "")
    {
        gameDir = NormalizeDir(gameDir);
        var scope = scopeSub == "" ? gameDir : gameDir + "/" + scopeSub.Trim('/');
        var m = new BaselineManifest();
        if (!Directory.Exists(scope)) return m;
        foreach (var abs in Walk(scope))
        {
            var rel = RelPath(gameDir, abs);
            if (IsServerDownload(rel)) continue;
            // A file the game holds open for writing cannot be read and is skipped.
            byte[] data;
            try { data = File.ReadAllBytes(abs); } catch { continue; }
            var sha = Sha256Hex(data);
            var size = data.Length;
            // A .vpk file goes to Vpks with EntryCount left at 0. Any other file goes to Files,
            // and a challengeable one of at most 65,536 bytes also has its full content stored as
            // Base64.
            if (rel.ToLowerInvariant().EndsWith(".vpk"))
                m.Vpks.Add(new ManifestVpk { RelPath = rel, Sha256 = sha, Size = size, EntryCount = 0 });
            else
            {
                m.Files.Add(new ManifestFile { RelPath = rel, FileType = Classify(rel), Sha256 = sha, Size = size });
                if (size <= 65536 && IsChallengeable(rel))
                    m.ChallengeBlobs.Add(new ManifestBlob { RelPath = rel, ContentB64 = Convert.ToBase64String(data), Size = size });
            }
        }
        return m;
    }

    static bool IsChallengeable(string rel)
    {
        var low = rel.ToLowerInvariant();
        // gameinfo.txt is matched by suffix and the folders by substring. /scripts/ needs a slash
        // before it, so a top-level scripts/ path does not match, while models/player/ matches
        // anywhere.
        return low.EndsWith("gameinfo.txt") || low.Contains("/scripts/")
            || low.Contains("models/player/") || low.Contains("materials/models/");
    }

    static bool CapturesContent(string low) =>
        low.EndsWith("gameinfo.txt") || low.EndsWith(".vmt")
        || (low.EndsWith(".cfg") && (low.Contains("/cfg/") || low.StartsWith("cfg/")));

    /// <summary>
    /// Extension tests run before the scripts test, so a/scripts/b.vmt is classified vmt while
    /// a/scripts/b.txt is script.
    /// </summary>
    static string Classify(string rel)
    {
        var low = rel.ToLowerInvariant();
        if (low.EndsWith("gameinfo.txt")) return "gameinfo";
        if (low.EndsWith(".vmt")) return "vmt";
        if (low.EndsWith(".vtf")) return "vtf";
        if (low.EndsWith(".mdl")) return "mdl";
        if (low.Contains("/scripts/")) return "script";
        return "other";
    }

    /// <summary>
    /// Turns backslashes into forward slashes and drops trailing slashes, so C:\game\ becomes
    /// C:/game. RelPath depends on there being no trailing slash when it skips exactly one
    /// separator.
    /// </summary>
    static string NormalizeDir(string dir)
    {
        return dir.Replace('\\', '/').TrimEnd('/');
    }

    static bool IsWithinDir(string baseDir, string path)
    {
        try
        {
            // The trailing separator on the root keeps a sibling such as modDir2 from passing as
            // inside modDir. GetFullPath resolves .. segments first, so cfg/../../x is judged by
            // where it lands. Any path error counts as outside.
            var root = Path.GetFullPath(baseDir + "/");
            var full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    static string RelPath(string baseDir, string abs)
    {
        // Expects abs to begin with baseDir followed by one separator, as Walk produces. With base
        // C:/g, the entry C:/g\cfg\a.cfg becomes cfg/a.cfg.
        return abs.Replace('\\', '/').Substring(baseDir.Length + 1);
    }

    static bool IsServerDownload(string rel) =>
        rel.Replace('\\', '/').ToLowerInvariant().StartsWith("hl2mp/download/");

    static IEnumerable<string> Walk(string dir)
    {
        // Sorting entries ordinally makes the walk order repeatable, and Scan's gameinfo choice
        // and truncation depend on that order. Subdirectories are expanded in place, depth first.
        foreach (var p in Directory.EnumerateFileSystemEntries(dir)
                     .OrderBy(x => x, StringComparer.Ordinal))
        {
            if (Directory.Exists(p))
                foreach (var f in Walk(p)) yield return f;
            else
                yield return p;
        }
    }

    static Dictionary<string, string> HashAll(string gameDir)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var abs in Walk(gameDir))
        {
            var rel = RelPath(gameDir, abs);
            if (IsServerDownload(rel)) continue;
            try { dict[rel] = Sha256Hex(File.ReadAllBytes(abs)); }
            catch { /* unreadable now, so left out of this snapshot */ }
        }
        return dict;
    }

    static string Sha256Hex(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Each brace becomes its own token. A quoted string yields its inner text with no escape
    /// handling, and a bare word runs until whitespace, a brace or a quote. A // comment runs to
    /// the end of the line, and an unclosed quote takes the rest of the text.
    /// </summary>
    static List<string> KvTokenize(string s)
    {
        var toks = new List<string>();
        int n = s.Length, i = 0;
        while (i < n)
        {
            var ch = s[i];
            if (char.IsWhiteSpace(ch)) { i++; continue; }
            if (ch == '/' && i + 1 < n && s[i + 1] == '/')
            {
                while (i < n && s[i] != '\n') i++;
                continue;
            }
            if (ch == '{' || ch == '}') { toks.Add(ch.ToString()); i++; continue; }
            if (ch == '"')
            {
                i++;
                int start = i;
                while (i < n && s[i] != '"') i++;
                toks.Add(s.Substring(start, i - start));
                i = i + 1; // closing quote
                continue;
            }
            int st = i;
            while (i < n && !char.IsWhiteSpace(s[i]) && s[i] != '{' && s[i] != '}' && s[i] != '"') i++;
            toks.Add(s.Substring(st, i - st));
        }
        return toks;
    }

    /// <summary>
    /// Keywords match case-insensitively and the type value is lowercased, while search paths keep
    /// their case. A later type token replaces an earlier one.
    /// </summary>
    Dictionary<string, object?> ParseGameInfo(string data, string gameDir)
    {
        var toks = KvTokenize(data);
        string? gameType = null;
        var paths = new List<string>();
        for (int i = 0; i < toks.Count; i++)
        {
            var t = toks[i].ToLowerInvariant();
            if (t == "type" && i + 1 < toks.Count) gameType = toks[i + 1].ToLowerInvariant();
            if (t == "searchpaths" && i + 1 < toks.Count && toks[i + 1] == "{")
            {
                int j = i + 2;
                bool want = false;
                while (j < toks.Count && toks[j] != "}")
                {
                    if (want) paths.Add(toks[j]);
                    want = !want;
                    j++;
                }
            }
        }
        var reparse = new List<string>();
        foreach (var p in paths)
        {
            var full = gameDir + "/" + p.TrimStart('/');
            try
            {
                // A search path is recorded when it names an existing directory whose LinkTarget
                // is set. Wildcard paths and missing directories are left out.
                if (Directory.Exists(full) && new DirectoryInfo(full).LinkTarget != null)
                    reparse.Add(p);
            }
            catch { /* ignore */ }
        }
        return new Dictionary<string, object?>
        {
            ["type"] = gameType,
            ["searchpaths"] = paths,
            ["reparse_points"] = reparse,
        };
    }

    /// <summary>
    /// Lists distinct $ parameter names, lowercased, after removing text from // to each line end.
    /// $BaseTexture and $basetexture therefore give a single entry.
    /// </summary>
    static List<string> ParseVmtParams(string data)
    {
        // strip //-comments
        data = System.Text.RegularExpressions.Regex.Replace(data, @"//.*$", "",
            System.Text.RegularExpressions.RegexOptions.Multiline);
        return System.Text.RegularExpressions.Regex.Matches(data, @"\$[a-z0-9_]+",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .Select(m => m.Value.ToLowerInvariant()).Distinct().ToList();
    }

    /// <summary>
    /// Removes the first custom/&lt;name&gt; or download folder from a path and reports which one
    /// it was. a/custom/pack/materials/x.vmt gives a/materials/x.vmt and custom/pack, and
    /// a/download/maps/m.bsp gives a/maps/m.bsp and download. A path that begins with custom/ or
    /// download/ has no prefix before the folder and returns null.
    /// </summary>
    static (string relPath, string winningDir)? ShadowOverride(string rel)
    {
        var cm = System.Text.RegularExpressions.Regex.Match(rel, @"^(.*?/)custom/([^/]+)/(.+)$");
        if (cm.Success) return (cm.Groups[1].Value + cm.Groups[3].Value, "custom/" + cm.Groups[2].Value);
        var dm = System.Text.RegularExpressions.Regex.Match(rel, @"^(.*?/)download/(.+)$");
        if (dm.Success) return (dm.Groups[1].Value + dm.Groups[2].Value, "download");
        return null;
    }
}
