/*
 * Tests Settings against files kept in a temporary home: plain values in settings.json and the
 * encrypted token in token.bin.
 */
namespace norroVex.Tests;

/// <summary>Each test gets its own home and config folder, so nothing touches the user's own.</summary>
public sealed class SettingsTests
{
    readonly string home = Directory.CreateTempSubdirectory("norroVex").FullName;

    /// <summary>
    /// HOME and XDG_CONFIG_HOME are process-wide, so they are set here before any Settings call in
    /// the test.
    /// </summary>
    public SettingsTests()
    {
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
    }

    /// <summary>
    /// Finds the one file of that name anywhere under home, so the test does not depend on the
    /// exact subfolder.
    /// </summary>
    string Stored(string name) => Directory.GetFiles(home, name, SearchOption.AllDirectories).Single();

    [Fact]
    public void SettingsAreKeptInTheSettingsFile()
    {
        Settings.ServerUrl = "https://server.test";
        Settings.GameDir = "/games/hl2";
        Settings.ConsentVersion = "3";
        Assert.Equal(("https://server.test", "/games/hl2", "3"), (Settings.ServerUrl, Settings.GameDir, Settings.ConsentVersion));
        Assert.Contains("/games/hl2", File.ReadAllText(Stored("settings.json")));
    }

    [Fact]
    public void CorruptSettingsFallBackToDefaultsAndAreOverwritten()
    {
        Settings.GameDir = "/games/hl2";
        File.WriteAllText(Stored("settings.json"), "{ not json");
        // Unreadable JSON yields the default server URL and an empty GameDir instead of an error.
        Assert.Equal(("https://anticheat-server.example", ""), (Settings.ServerUrl, Settings.GameDir));

        Settings.ConsentVersion = "4";
        // The next write starts from the defaults, so the GameDir saved earlier is lost.
        Assert.Equal(("4", ""), (Settings.ConsentVersion, Settings.GameDir));
    }

    [Fact]
    public void TokenIsEncryptedAndLogoutDeletesIt()
    {
        Settings.ClearToken();
        Assert.Null(Settings.LoadToken());

        Settings.SaveToken("bearer-123");
        Assert.Equal("bearer-123", Settings.LoadToken());
        var file = Stored("token.bin");
        Assert.DoesNotContain("bearer-123", File.ReadAllText(file));

        var bytes = File.ReadAllBytes(file);
        // Flipping one stored byte makes decryption fail, and LoadToken returns null rather than
        // throwing.
        bytes[^1] ^= 1;
        File.WriteAllBytes(file, bytes);
        Assert.Null(Settings.LoadToken());

        Settings.SaveToken("bearer-123");
        Settings.ClearToken();
        Assert.False(File.Exists(file));
        Assert.Null(Settings.LoadToken());
    }
}
