/*
 * Answers the master server's version query and records the answer it gets back. On opcode 105 it
 * replies with "version;type", where the type is "Spawner" if the root object has a
 * SpawnerBehaviour and "Server" otherwise. On opcode 106 it stores the result in UpToDate.
 * UpToDate raises UpToDateChanged and, when the result is false, destroys the
 * ClientToMasterConnector. Handlers are registered in Start and removed in OnDestroy.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using UnityEngine.Events;

public class GameVersionValidator : MonoBehaviour
{
    [SerializeField] private PopupBuildInfo _buildInfo;
    private const string _logStart = "[GameVersionValidator]";
    /// <summary>
    /// These opcodes must match the ones the master-side validator sends.
    /// </summary>
    private const ushort _validateGameVersionOpCode = 105;
    private const ushort _validateGameVersionResultOpCode = 106;
    private bool _spawner;
    private IPacketHandler _versionCheckHandler;
    private IPacketHandler _versionCheckResultHandler;
    /// <summary>
    /// Starts as true, so nothing appears outdated until the master's result arrives.
    /// </summary>
    private bool _upToDate = true;
    public bool UpToDate
    {
        get { return _upToDate; }
        set 
        { 
            _upToDate = value;
            // Fires on every assignment, even when the value didn't change.
            UpToDateChanged?.Invoke(_upToDate);
            if (!_upToDate) 
                Destroy(FindAnyObjectByType<ClientToMasterConnector>()); 
        }
    }
    
    #region UNITY_FUNCS
    private void Awake()
    {
        _spawner = transform.root.GetComponent<SpawnerBehaviour>() != null;
    }
    private void Start()
    {
        _versionCheckHandler = 
            Mst.Connection.RegisterMessageHandler
            (_validateGameVersionOpCode, HandleValidateGameVersionMessage);
        _versionCheckResultHandler = 
            Mst.Connection.RegisterMessageHandler
            (_validateGameVersionResultOpCode, HandleVersionValidationResultMessage);
    }
    private void OnDestroy()
    {
        if (_versionCheckHandler != null)
        {
            Mst.Connection.RemoveMessageHandler(_versionCheckHandler);
        }
        if (_versionCheckResultHandler != null)
        {
            Mst.Connection.RemoveMessageHandler(_versionCheckResultHandler);
        }
    }
    #endregion

    public event UnityAction<bool> UpToDateChanged;

    #region MY
    private void HandleValidateGameVersionMessage(IIncomingMessage message)
    {
        var type = _buildInfo.DevelopmentBuild ? "Development" : "Release";
        // Throws FormatException if the trimmed version text isn't an integer.
        var version = int.Parse(_buildInfo.Version.Trim());
        type = "Server";
        if (_spawner)
            type = "Spawner";

        // Any override of 0 or more replaces the build version; -1 means no override.
        if (Mst.Args.VersionOverride > -1)
            version = Mst.Args.VersionOverride;

        Logger.Log($"{_logStart} Game version check started! Version: {version}; Build type: {type}");
        // For example version 12 on a spawner gives "12;Spawner".
        var str = $"{version};{type}";
        // The reply reuses opcode 105 and goes back as the response to the master's request.
        var response = MessageHelper.Create(_validateGameVersionOpCode, str);
        message.Respond(response, ResponseStatus.Success);
    }
    private void HandleVersionValidationResultMessage(IIncomingMessage message)
    {
        // The master sends a bool's ToString, so only "True" counts as up to date.
        UpToDate = message.AsString() == true.ToString();
        Logger.Log($"{_logStart} Game version check finished! UpToDate: {_upToDate}");
    }
    #endregion
}
