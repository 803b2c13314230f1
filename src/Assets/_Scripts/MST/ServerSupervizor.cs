/*
 * Launches new dedicated server processes from a control panel: Spawn builds the Linux executable
 * path, BuildArguments turns the panel inputs into command-line arguments, and the process is
 * started on a separate thread, so a failed launch is only logged. Each spawned server gets a free
 * UDP port in 8100–65355, a name or private code, privacy and persistence flags, the selected mode
 * and its own log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using Thread = System.Threading.Thread;

public class ServerSupervizor : MonoBehaviour
{
    [SerializeField]
    private AllGameModes _allModes;
    [SerializeField]
    private TMP_Dropdown _modesDropdown;
    [SerializeField]
    private TMP_InputField _namePrefixInput;
    [SerializeField]
    private TMP_InputField _ipInput;
    [SerializeField]
    private TMP_InputField _privateCodeInput;
    [SerializeField]
    private Toggle _persistentToggle;
    [SerializeField]
    private Toggle _privateToggle;

    [SerializeField]
    private string _buildFolderWin;
    [SerializeField]
    private string _buildFolderLinux;
    [SerializeField]
    private string _exeName;
    [SerializeField]
    private string _masterIp;
    [SerializeField]
    private string _masterPort;

    /// <summary>
    /// Pre-increments before returning, so the first public server is numbered 1, the next 2, and
    /// so on for the life of this component.
    /// </summary>
    private int NextServerId { get => ++_nextServerId; }
    private int _nextServerId = 0;

    private const string _logStart = "[" + nameof(ServerSupervizor) + "]";

    public void Spawn()
    {
        string exePath = string.Empty;

        // The path always points into the Linux build folder with the .x86_64 suffix appended,
        // e.g. dataPath/linux folder/exe name.x86_64.
        exePath = Path.Combine(Application.dataPath, _buildFolderLinux, _exeName);
        exePath += ".x86_64";

        Logger.Log("[ServerSupervizor] Spawning process at path: " + exePath);

        MstProperties args = BuildArguments();


        // With UseShellExecute set to true, output is not redirected and the child runs on its
        // own.
        ProcessStartInfo startProcessInfo = new ProcessStartInfo(exePath)
        {
            CreateNoWindow = false,
            UseShellExecute = true,
            Arguments = args.ToReadableString(" ", " ")
        };
        
        Logger.Log($"{_logStart} Starting process with args: {args}");


        // The outer catch covers only creating and starting the thread; launch failures inside the
        // thread are caught and logged there.
        try
        {
            // Creating a new thread
            new Thread(() =>
            {
                // Disposing the Process object after logging the pid releases only the handle; the
                // spawned server keeps running.
                try
                {
                    // Starting the process
                    using (Process exeProcess = Process.Start(startProcessInfo))
                    {
                        Logger.Log($"{_logStart} Process started. pid: {exeProcess.Id}");
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError("[ServerSupervizor] An exception was thrown while starting a process. Make sure that you have set a correct build path. We've tried to start a process at [" + exePath + "]");
                    Logger.LogError("[ServerSupervizor] " + e.Source);
                    Logger.LogError("[ServerSupervizor] " + e.Message);
                    Logger.LogError("[ServerSupervizor] " + e.StackTrace);
                }
            }).Start();
        }
        catch (Exception e)
        {
            Logger.LogError("[ServerSupervizor] " + e.Source);
            Logger.LogError("[ServerSupervizor] " + e.Message);
            Logger.LogError("[ServerSupervizor] " + e.StackTrace);
        }
    }

    private MstProperties BuildArguments()
    {
        MstProperties props = new MstProperties();

        props.Add(Mst.Args.Names.MasterIp, _masterIp);
        props.Add(Mst.Args.Names.MasterPort, _masterPort);

        props.Add(Mst.Args.Names.RoomIp, _ipInput.text);

        int roomPort = Utils.FindFreeUDPPort(8100, 65355);
        props.Add(Mst.Args.Names.RoomPort, roomPort);

        // Public names are wrapped in quotes so a name with spaces, e.g. prefix EU giving "EU
        // Server 1", reaches the child as one argument; private rooms use the private code as
        // their name instead.
        if (!_privateToggle.isOn)
            props.Add(Mst.Args.Names.RoomName, "\"" + _namePrefixInput.text + string.Format(" Server {0}", NextServerId) + "\"");
        else
            props.Add(Mst.Args.Names.RoomName, _privateCodeInput.text);

        // A persistent server gets the largest possible inactivity timeout.
        if (_persistentToggle.isOn)
            props.Add(Mst.Args.Names.RoomInactiveTimeout, int.MaxValue);

        props.Add(Mst.Args.Names.RoomIsPrivate, _privateToggle.isOn);

        // The mode is looked up by the dropdown's visible text and passed on as the mode enum's
        // name.
        _allModes.TryGetModeByName(_modesDropdown.options[_modesDropdown.value].text, out GameModeInfo modeInfo);
        props.Add(Mst.Args.Names.RoomMode, modeInfo.Mode.ToString());

        // Adding timestamps to the logging for better debugging details
        string logFile = Path.Combine(Application.dataPath, _buildFolderLinux,"Logs" ,$"\"{DateTime.UtcNow:dddd MMMM dd HH:mm:ss yyyy}\"");
        // The log file name is a quoted UTC timestamp, because the formatted date contains spaces.
        props.Add("-logFile", logFile);

        return props;
    }

    public void Quit()
    {
        Application.Quit();
    }
}
