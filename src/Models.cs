/*
 * Plain data objects that carry scan results, challenge requests and answers, file change events
 * and the baseline manifest out to JSON.
 */
namespace norroVex;

public sealed class Measurement
{
    public string Kind { get; set; } = "";
    public string Path { get; set; } = "";
    /// <summary>
    /// Lowercase hex SHA-256 of the file's bytes, as the scanner tests check.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Mtime { get; set; } = "";
    public Dictionary<string, object?>? Extra { get; set; }
    /// <summary>
    /// Text content, capped at 65536 characters with ContentTruncated set when cut, per the scanner
    /// tests.
    /// </summary>
    public string? Content { get; set; }
    public bool ContentTruncated { get; set; }
}

public sealed class Challenge
{
    public string Path { get; set; } = "";
    public long Offset { get; set; }
    public int Length { get; set; }
}

public sealed class ChallengeResponseItem
{
    public string Path { get; set; } = "";
    public long Offset { get; set; }
    public int Length { get; set; }
    /// <summary>
    /// Lowercase hex HMAC-SHA256 keyed by the salt over "path|offset|length|" followed by the bytes
    /// read; ranges that cannot be read are hashed as if no bytes were read.
    /// </summary>
    public string Digest { get; set; } = "";
}

public sealed class RuntimeEvent
{
    public string RelPath { get; set; } = "";
    public string EventType { get; set; } = "";
    public string OldHash { get; set; } = "";
    public string NewHash { get; set; } = "";
    public string OccurredAt { get; set; } = "";
}

public sealed class BaselineManifest
{
    public List<ManifestFile> Files { get; set; } = new();
    public List<ManifestVpk> Vpks { get; set; } = new();
    public List<ManifestBlob> ChallengeBlobs { get; set; } = new();
}

public sealed class ManifestFile
{
    public string RelPath { get; set; } = "";
    public string FileType { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class ManifestVpk
{
    public string RelPath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// Zero for a file with no readable entries, as with the one-byte VPK in the scanner tests.
    /// </summary>
    public int EntryCount { get; set; }
}

public sealed class ManifestBlob
{
    public string RelPath { get; set; } = "";
    public string ContentB64 { get; set; } = "";
    public long Size { get; set; }
}
