/*
 * Tests for Scanner that build a small game tree in a fresh temporary folder, run one scanner
 * method and check order, filtering and hashes. Held keeps a file open with no sharing, so any
 * read by the scanner fails; this checks that unreadable files are dropped from results or hashed
 * as empty.
 */
using System.Security.Cryptography;
using System.Text;

namespace norroVex.Tests;

public sealed class ScannerTests
{
    readonly string root = Directory.CreateTempSubdirectory("norroVex").FullName;
    readonly Scanner scanner = new();

    string Write(string rel, string text)
    {
        var path = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A file the running game holds open for writing, which no one else may read.</summary>
    FileStream Held(string rel) => new(Write(rel, "held"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);

    static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    [Fact]
    public void ScanOrdersParsesCapturesAndCaps()
    {
        var mod = Path.Combine(root, "hl2mp");
        Write("hl2mp/gameinfo.txt", "\"GameInfo\" { type multiplayer_only FileSystem { SearchPaths { game+mod hl2mp/custom/* game linked } } }");
        Directory.CreateDirectory(Path.Combine(root, "target"));
        Directory.CreateSymbolicLink(Path.Combine(mod, "linked"), Path.Combine(root, "target"));
        Write("hl2mp/cfg/autoexec.cfg", "bind x y");
        Write("hl2mp/cfg/big.cfg", new string('a', 70000));
        Write("hl2mp/custom/pack/a.vmt", "\"Generic\" { $basetexture \"x\" // $ignored\n $Alpha 1 $alpha 0 }");
        Write("hl2mp/download/cfg/pushed.cfg", "x");
        Write("hl2mp/readme.txt", "x");
        using var held = Held("hl2mp/cfg/config.cfg");

        // A cap of 0 returns every matching file. Download content, readme.txt and the held
        // config.cfg are absent, and gameinfo.txt comes before the cfg and custom files.
        var all = scanner.Scan(mod, 0);
        Assert.Equal(new[] { "hl2mp/gameinfo.txt", "hl2mp/cfg/autoexec.cfg", "hl2mp/cfg/big.cfg", "hl2mp/custom/pack/a.vmt" },
            all.Select(m => m.Path));
        var info = all[0].Extra!;
        Assert.Equal("multiplayer_only", info["type"]);
        // Both search paths are kept in order, and "linked", a symbolic link, is also listed as a
        // reparse point.
        Assert.Equal(new[] { "hl2mp/custom/*", "linked" }, (List<string>)info["searchpaths"]!);
        Assert.Equal(new[] { "linked" }, (List<string>)info["reparse_points"]!);
        Assert.Equal(("bind x y", false), (all[1].Content, all[1].ContentTruncated));
        Assert.Equal((65536, true), (all[2].Content!.Length, all[2].ContentTruncated));
        // Parameters are lowercased and deduplicated, so $Alpha and $alpha give one entry, and
        // text after // is skipped.
        Assert.Equal(new[] { "$basetexture", "$alpha" }, (List<string>)all[3].Extra!["vmt_params"]!);
        Assert.Equal(Sha256Hex("bind x y"), all[1].Sha256);

        Assert.Equal(new[] { "hl2mp/gameinfo.txt", "hl2mp/cfg/autoexec.cfg", "hl2mp/cfg/big.cfg" },
            scanner.Scan(mod, 3).Select(m => m.Path));
    }

    /// <summary>
    /// Recomputes the digest apart from the scanner: HMAC-SHA256 keyed by the UTF-8 salt over
    /// "path|offset|length|" and then the bytes. Any change to that layout breaks this test.
    /// </summary>
    static string Expected(string salt, string path, long offset, int length, byte[] bytes) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(salt),
            Encoding.UTF8.GetBytes($"{path}|{offset}|{length}|").Concat(bytes).ToArray())).ToLowerInvariant();

    [Fact]
    public void AnswerChallengesDigestsByteRangesAndHashesUnreadableAsEmpty()
    {
        var mod = Path.Combine(root, "mod");
        Write("mod/cfg/a.cfg", "0123456789");
        Write("outside.txt", "secret");
        using var held = Held("mod/cfg/held.cfg");
        // Covers an upper-case top folder, a range past the end, a negative offset, a missing
        // file, a path leaving the mod folder and a locked file.
        var challenges = new[]
        {
            new Challenge { Path = "HL2MP/cfg/a.cfg", Offset = 2, Length = 5 },
            new Challenge { Path = "hl2mp/cfg/a.cfg", Offset = 7, Length = 50 },
            new Challenge { Path = "hl2mp/cfg/a.cfg", Offset = -1, Length = 5 },
            new Challenge { Path = "hl2mp/cfg/missing.cfg", Offset = 0, Length = 5 },
            new Challenge { Path = "hl2mp/../outside.txt", Offset = 0, Length = 6 },
            new Challenge { Path = "hl2mp/cfg/held.cfg", Offset = 0, Length = 4 },
        };

        var res = scanner.AnswerChallenges(mod, "salt", challenges);

        Assert.Equal(challenges.Select(c => c.Path), res.Select(r => r.Path));
        Assert.Equal(Expected("salt", "HL2MP/cfg/a.cfg", 2, 5, "23456"u8.ToArray()), res[0].Digest);
        // Offset 7 with length 50 on the ten-byte file reads only "789", yet the digest still uses
        // the requested length 50.
        Assert.Equal(Expected("salt", "hl2mp/cfg/a.cfg", 7, 50, "789"u8.ToArray()), res[1].Digest);
        foreach (var (c, r) in challenges.Zip(res).Skip(2))
            Assert.Equal(Expected("salt", c.Path, c.Offset, c.Length, []), r.Digest);
    }

    [Fact]
    public async Task WatchRuntimeReportsChangedFilesOnly()
    {
        var changed = Write("f.txt", "before");
        Write("same.txt", "same");
        using var held = Held("console.log");
        var watch = Task.Run(() => scanner.WatchRuntime(root, 1));
        // Gives WatchRuntime time to record its starting hashes before f.txt is rewritten within
        // the one-second watch.
        await Task.Delay(400);
        File.WriteAllText(changed, "after");
        Write("added.txt", "new");

        // Only the rewrite of an existing file is reported. The newly added file, the unchanged
        // one and the held console.log produce no event.
        var ev = Assert.Single(await watch);
        Assert.Equal(("f.txt", "changed", Sha256Hex("before"), Sha256Hex("after")), (ev.RelPath, ev.EventType, ev.OldHash, ev.NewHash));
    }

    [Fact]
    public void ManifestClassifiesAndEmbedsSmallChallengeableFiles()
    {
        Write("hl2mp/gameinfo.txt", "g");
        Write("hl2mp/scripts/weapon.txt", "w");
        Write("hl2mp/scripts/huge.txt", new string('h', 65537));
        Write("hl2mp/materials/a.vmt", "v");
        Write("hl2mp/models/a.mdl", "m");
        Write("hl2mp/pak01_dir.vpk", "p");
        Write("hl2mp/download/scripts/pushed.txt", "d");
        Write("other/x.txt", "x");
        using var held = Held("hl2mp/console.log");

        // Scoped to hl2mp/, so other/x.txt is left out, along with download content and the held
        // log.
        var m = scanner.Manifest(root, "hl2mp/");

        // Files come sorted by path, with huge.txt before weapon.txt, and the VPK is listed on its
        // own rather than among the files.
        Assert.Equal(new[] { ("hl2mp/gameinfo.txt", "gameinfo"), ("hl2mp/materials/a.vmt", "vmt"), ("hl2mp/models/a.mdl", "mdl"),
            ("hl2mp/scripts/huge.txt", "script"), ("hl2mp/scripts/weapon.txt", "script") }, m.Files.Select(f => (f.RelPath, f.FileType)));
        var vpk = Assert.Single(m.Vpks);
        Assert.Equal(("hl2mp/pak01_dir.vpk", 0), (vpk.RelPath, vpk.EntryCount));
        // Only gameinfo and script files are embedded, and huge.txt at 65537 bytes is over the
        // size limit.
        Assert.Equal(new[] { "hl2mp/gameinfo.txt", "hl2mp/scripts/weapon.txt" }, m.ChallengeBlobs.Select(b => b.RelPath));
        Assert.Equal("w", Encoding.UTF8.GetString(Convert.FromBase64String(m.ChallengeBlobs[1].ContentB64)));
    }
}
