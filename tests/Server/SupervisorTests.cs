/*
 * Checks that ServerSupervizor.Spawn starts a Linux server executable with the master address,
 * room settings, mode and log file as command-line arguments. It runs once for a persistent public
 * room and once for a private one. The test builds the supervisor's dropdown, inputs and toggles,
 * presses the spawn button, then polls the temporary build folder for the argument file the script
 * writes. The folder is deleted in finally.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The supervisor's spawn button starts a local server process with the room's arguments. The process here is a
// stand-in script in the build folder the settings name; it writes down the arguments it got and ends.
public class SupervisorTests : EngineTest
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SpawnButtonStartsTheServerProcessWithTheRoomArguments(bool isPrivate)
    {
        var dir = Directory.CreateTempSubdirectory("supervisor-").FullName;
        try
        {
            var exe = Path.Combine(dir, "server.x86_64");
            // The script prints each argument on its own line into args.tmp and then renames that
            // to args.txt. The polling loop therefore only ever sees a complete file.
            File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.tmp\"\nmv \"$(dirname \"$0\")/args.tmp\" \"$(dirname \"$0\")/args.txt\"\n");
            // The executable bit is needed for the process to start at all.
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // ctf comes first in _gameModes and mode (KOTH) second. The dropdown's value 1 selects
            // "King of the hill", so -mstRoomMode is expected to be KOTH.
            var mode = ScriptableObject.CreateInstance<GameModeInfo>().Set("_mode", GameMode.Modes.KOTH).Set("_name", "King of the hill");
            var ctf = ScriptableObject.CreateInstance<GameModeInfo>().Set("_mode", GameMode.Modes.CTF).Set("_name", "Capture the flag");
            Button spawn = null;
            EngineHost.Build(() =>
            {
                var canvas = new GameObject("Supervisor");
                var modes = new GameObject("Modes").AddComponent<TMP_Dropdown>()
                    .Set("_options", new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData("Capture the flag"), new TMP_Dropdown.OptionData("King of the hill") })
                    .Set("_value", 1);
                var supervizor = canvas.AddComponent<ServerSupervizor>()
                    .Set("_allModes", ScriptableObject.CreateInstance<AllGameModes>().Set("_gameModes", new List<GameModeInfo> { ctf, mode }))
                    .Set("_modesDropdown", modes)
                    .Set("_namePrefixInput", Input("Paint")).Set("_ipInput", Input("127.0.0.1")).Set("_privateCodeInput", Input("4321"))
                    .Set("_persistentToggle", Toggle(!isPrivate)).Set("_privateToggle", Toggle(isPrivate))
                    .Set("_buildFolderLinux", dir).Set("_exeName", "server").Set("_masterIp", "127.0.0.1").Set("_masterPort", "5530");
                spawn = new GameObject("Spawn").AddComponent<Button>();
                spawn.onClick.AddListener(supervizor.Spawn);
            });

            spawn.onClick.Invoke();
            var argsFile = Path.Combine(dir, "args.txt");
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms for up to 10 s. If the file never appears, ReadAllLines throws and
            // the test fails.
            while (!File.Exists(argsFile) && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(20);
            var args = File.ReadAllLines(argsFile).ToList();

            var expected = new List<string> { "-mstMasterIp", "127.0.0.1", "-mstMasterPort", "5530", "-mstRoomIp", "127.0.0.1", "-mstRoomPort", args[7],
                "-mstRoomName", isPrivate ? "4321" : "Paint Server 1" };
            // Only a public, persistent room gets an inactive timeout, and that timeout is
            // int.MaxValue.
            if (!isPrivate) expected.AddRange(new[] { "-mstRoomInactiveTimeout", int.MaxValue.ToString() });
            expected.AddRange(new[] { "-mstRoomIsPrivate", isPrivate.ToString(), "-mstRoomMode", "KOTH", "-logFile", args[^1] });
            Assert.Equal(expected, args);
            Assert.InRange(int.Parse(args[7]), 8100, 65355);
            // The log file must sit in a Logs folder inside the build folder.
            Assert.Equal(Path.Combine(dir, "Logs"), Path.GetDirectoryName(args[^1]));
            // The log file name must be two words, a two-digit number, a hh:mm:ss time and a
            // four-digit year, separated by single spaces.
            Assert.Matches(@"^\w+ \w+ \d\d \d\d:\d\d:\d\d \d{4}$", Path.GetFileName(args[^1]));
        }
        finally
        {
            // Removes the script, args.txt and Logs together, whether the test passed or failed.
            Directory.Delete(dir, true);
        }
    }

    private static TMP_InputField Input(string text)
    {
        var input = new GameObject("Input").AddComponent<TMP_InputField>();
        input.text = text;
        return input;
    }

    private static Toggle Toggle(bool on)
    {
        var toggle = new GameObject("Toggle").AddComponent<Toggle>();
        toggle.isOn = on;
        return toggle;
    }
}
