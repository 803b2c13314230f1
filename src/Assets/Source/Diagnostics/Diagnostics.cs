/*
 * Keeps one persistent instance that writes key/value metadata into Unity crash reports: a UTC
 * launch timestamp once per process, plus one entry per client id when OnPlayerSpawned or
 * OnPlayerDespawned is called. Every write goes through Save, which logs instead of throwing when
 * SetUserMetadata raises ArgumentException.
 */
using System;
using UnityEngine;
using UnityEngine.CrashReportHandler;

public class Diagnostics : MonoBehaviour
{
    public static Diagnostics Instance { get; private set; }

    private void Awake()
    {
        // The first instance survives scene loads; any later copy destroys its own GameObject so
        // only one keeps writing metadata.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
        }
    }

    [ContextMenu("Test")]
    private void Test()
    {
        Debug.LogException(new Exception("“Testing Cloud Diagnostics reports”"));
    }

    private void Start()
    {
        // An existing Launched entry means the launch was already recorded, so the first timestamp
        // is kept; "u" gives the universal sortable format.
        if (CrashReportHandler.GetUserMetadata("Launched") != null)
        {
            return;
        }

        string dateString = DateTime.Now.ToUniversalTime().ToString("u");
        Save("Launched", dateString);
    }

    public void OnPlayerSpawned(ulong ownerClientId, bool isLocal)
    {
        string value = $"Player {ownerClientId} spawned! IsLocal: {isLocal}";
        // The key includes the client id, so a later spawn of the same id overwrites its earlier
        // value instead of adding a key.
        string key = $"{nameof(OnPlayerSpawned)} {ownerClientId}";

        Save(key, value);
    }

    public void OnPlayerDespawned(ulong ownerClientId, bool isLocal)
    {
        string value = $"Player {ownerClientId} despawned! IsLocal: {isLocal}";
        string key = $"{nameof(OnPlayerDespawned)} {ownerClientId}";

        Save(key, value);
    }

    private void Save(string key, string value)
    {
        try
        {
            CrashReportHandler.SetUserMetadata(key, value);
        }
        catch (ArgumentException)
        {
            Logger.Log("Diagnostics Went over limits!");
        }
    }
}
