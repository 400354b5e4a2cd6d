/*
 * Tests ScreenCapture against a real process named hl2mp and against a session with no game
 * window.
 */
using System.Diagnostics;

namespace norroVex.Tests;

public sealed class ScreenCaptureTests
{
    [Fact]
    public void IsGameRunningWhileAGameProcessLives()
    {
        // The game's stand-in: a copy of the system's sleep program named hl2mp.
        var exe = Path.Combine(Directory.CreateTempSubdirectory("norroVex").FullName, "hl2mp");
        File.Copy("/usr/bin/sleep", exe);
        using var game = Process.Start(exe, "30");
        // Polls for up to five seconds, since the new process may not be seen at once.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!ScreenCapture.IsGameRunning() && DateTime.UtcNow < deadline) Thread.Sleep(50);
        Assert.True(ScreenCapture.IsGameRunning());

        game.Kill();
        // Waiting for exit makes sure the process is gone before checking again.
        game.WaitForExit();
        Assert.False(ScreenCapture.IsGameRunning());
    }

    [Fact]
    public void TryCaptureGameRegionFailsWithoutAGameWindow()
    {
        Assert.False(ScreenCapture.TryCaptureGameRegion(out var jpeg));
        Assert.Empty(jpeg);
    }
}
