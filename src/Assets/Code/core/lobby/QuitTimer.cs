/*
 * Ends the process after a delay read from the "-quitDelay" launch argument in minutes, with 30
 * passed as the fallback. When marked as master, it first stops the MasterServerBehaviour on the
 * same object and then kills the process.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using MasterServerToolkit.MasterServer;
using UnityEngine;

public class QuitTimer : MonoBehaviour
{    
    [SerializeField] private bool _master;
    private const string _logStart = "[QuitTimer]";
    private MasterServerBehaviour _masterBehaviour;

    private async void Awake()
    {
        if (_master)
        {
            _masterBehaviour = GetComponent<MasterServerBehaviour>();
        }

        float delay = Mst.Args.AsFloat("-quitDelay", 30f);
        Logger.Log($"{_logStart} Quit delay is: {delay} min.");
        // Minutes become milliseconds, so 30 gives 1,800,000, and the int cast drops any fraction.
        await Task.Delay((int)TimeSpan.FromMinutes(delay).TotalMilliseconds);
        Quit();
    }

    private void Quit()
    {
        Logger.Log($"QUITTING QUITTING QUITTING {_logStart} QUITTING QUITTING QUITTING");

        if (_masterBehaviour != null)
        {
            _masterBehaviour.StopServer();
        }
        Process.GetCurrentProcess().Kill();
    }
}
