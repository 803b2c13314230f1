/*
 * Runs GDriveTest's TestBuild and TestVersion through SendMessage against a temporary folder named
 * in GDRIVE_LOCAL_FOLDER. Every Unity log message is collected as "type: text" for the assertions.
 * Each test instance gets fresh drive and save folders, and Dispose restores the previous variable
 * value and deletes both folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

// L6 (dev tool): GDriveTest's context-menu items read the online version file and download a build from the drive,
// here the drive stand-in serving a local folder (GDRIVE_LOCAL_FOLDER).
public class GDriveTests : EngineTest, IDisposable
{
    private readonly string _drive = Directory.CreateTempSubdirectory("drive-").FullName;
    private readonly string _saveTo = Directory.CreateTempSubdirectory("builds-").FullName;
    private readonly List<string> _log = new List<string>();
    /// <summary>
    /// Read during field initialisation, before the constructor overwrites the variable, so Dispose
    /// can put back the earlier value or null.
    /// </summary>
    private readonly string _previous = Environment.GetEnvironmentVariable("GDRIVE_LOCAL_FOLDER");

    public GDriveTests()
    {
        Environment.SetEnvironmentVariable("GDRIVE_LOCAL_FOLDER", _drive);
        // Messages are stored with their log type first, which gives the "Log: " and "Error: "
        // prefixes the assertions match.
        Application.logMessageReceived += (text, _, type) => _log.Add($"{type}: {text}");
    }

    void IDisposable.Dispose()
    {
        Environment.SetEnvironmentVariable("GDRIVE_LOCAL_FOLDER", _previous);
        Directory.Delete(_drive, true);
        Directory.Delete(_saveTo, true);
        Dispose();
    }

    private GameObject Tool(string buildId)
    {
        var go = new GameObject("GDriveTest");
        go.AddComponent<GDriveTest>().Set("_versionFileId", "version.txt").Set("_buildFileId", buildId)
            .Set("_apiKey", "key").Set("_savePath", _saveTo).Set("_currentVersion", 7);
        return go;
    }

    [Fact]
    public void TheBuildIsDownloadedIntoTheSaveFolderAndTheVersionRead()
    {
        // 100,000 bytes from a Random seeded with 1 give the same content on every run, so the
        // download can be compared byte for byte.
        var build = new byte[100_000];
        new System.Random(1).NextBytes(build);
        File.WriteAllBytes(Path.Combine(_drive, "Paintball-1.2.apk"), build);
        File.WriteAllText(Path.Combine(_drive, "version.txt"), "12");
        var tool = Tool("Paintball-1.2.apk");

        tool.SendMessage("TestBuild"); // the editor's context menu item
        string saved = Path.Combine(_saveTo, "Paintball-1.2.apk");
        byte[] written = null;
        // Waits up to 5 s until the file can be read and has reached full length. A partly written
        // file fails the length check and is read again.
        Assert.True(SpinWaitFor(() => TryRead(saved, out written) && written.Length == build.Length)); // written asynchronously
        Assert.Equal(build, written);
        Assert.Contains("Log: [GDriveTest] Download completed!", _log);

        tool.SendMessage("TestVersion");
        Assert.Contains("Log: [GDriveTest] Cur version: 7; Online version: 12", _log);
    }

    [Fact]
    public void AMissingFileIsLoggedAndNothingSaved()
    {
        Tool("Paintball-9.9.apk").SendMessage("TestBuild");

        // Matches only the start of the message, so whatever follows the file name does not
        // matter.
        Assert.Contains(_log, l => l.StartsWith("Error: [GDriveTest] Msg: File not found: Paintball-9.9.apk"));
        Assert.Empty(Directory.GetFiles(_saveTo));
    }

    private static bool TryRead(string path, out byte[] bytes)
    {
        bytes = null;
        // An IOException, for example while the file is still missing or being written, leaves
        // bytes null and reports false.
        try { bytes = File.ReadAllBytes(path); }
        catch (IOException) { }
        return bytes != null;
    }

    private static bool SpinWaitFor(Func<bool> done) => System.Threading.SpinWait.SpinUntil(done, TimeSpan.FromSeconds(5));
}
