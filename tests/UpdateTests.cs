using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class UpdateTests
{
    const string Releases = "https://github.com/PritaRex/SkillDrasil/releases/latest";

    [Fact]
    public void ANewerReleaseShowsAButtonOnTheMainMenu()
    {
        Assert.Contains($"[Warning: SkillDrasil] SkillDrasil v9.9.9 is available (installed 0.3.2): {Releases}", Started.StartLog);
        Assert.Contains("/repos/PritaRex/SkillDrasil/releases/latest", ReleaseServer.Requests);
        Host.Menu();
        Assert.Equal("[SkillDrasil v9.9.9 available - click to open]\n", Host.Screen());
        Assert.Contains("OpenURL " + Releases, Started.Run("click SkillDrasil v9.9.9"));
        Assert.Equal("", Host.Screen());

        Host.Menu();
        Started.Play();
        Assert.Equal("", Host.Screen());
    }

    // A start of its own, in a new folder with these settings: what `screen` and `quit` print.
    static string StartAlone(string settings, string webBase)
    {
        var folder = Directory.CreateTempSubdirectory("skilldrasil").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx/config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx/config/pritarex.skilldrasil.cfg"), settings);
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["STUB_WEB_BASE"] = webBase;
        using var host = Process.Start(start);
        host.StandardInput.Write("screen\nquit\n");
        host.StandardInput.Close();
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    [Fact]
    public void NoButtonForATagNotNewerNoTagAFailedRequestOrTheCheckTurnedOff()
    {
        try
        {
            ReleaseServer.Body = "{\"tag_name\": \"v0.3.2\"}";
            Assert.Equal("", StartAlone("", Started.WebBase));
            ReleaseServer.Body = "{\"name\": \"v9.9.9\"}";
            Assert.Equal("", StartAlone("", Started.WebBase));
            var asked = ReleaseServer.Requests.Count;
            Assert.Equal("", StartAlone("[Client]\nCheckForUpdates = false\n", Started.WebBase));
            Assert.Equal(asked, ReleaseServer.Requests.Count);
        }
        finally { ReleaseServer.Body = "{\"tag_name\": \"v9.9.9\"}"; }

        var failed = StartAlone("", "http://127.0.0.1:" + ReleaseServer.FreePort());
        Assert.StartsWith("[Debug: SkillDrasil] Update check failed: ", failed);
        Assert.Single(failed.Trim().Split('\n'));
    }
}
