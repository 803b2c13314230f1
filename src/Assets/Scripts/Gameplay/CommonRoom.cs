/*
 * Keeps the common room's light probes and level change in step. On clients it re-tetrahedralizes
 * light probes whenever Unity reports they need it, while the server instance only logs that it
 * loaded. Once InitServerInteractor supplies an interactor, each CommonRoomIsFull event loads the
 * map at that index additively. OnDisable removes both subscriptions.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class CommonRoom : MonoBehaviour
{
    private const string _logStart = "[CommonRoom]";
    private ClientServerInteractor _serverInteractor;

    private void Start()
    {
        if (Utils.IsServer) 
        {
            Logger.Log($"{_logStart} Loaded!");
            return;
        }

        LightProbes.needsRetetrahedralization += OnNeedRetetrahedralization;
    }
    private void OnNeedRetetrahedralization()
    {
        Logger.Log($"{_logStart} Calling LightProbes.Tetrahedralize");
        LightProbes.Tetrahedralize();
    }
    public void InitServerInteractor(ClientServerInteractor interactor)
    {
        Logger.Log($"{_logStart} server interactor initialiazed");
        _serverInteractor = interactor;
        _serverInteractor.CommonRoomIsFull += OnCommonRoomFull;
    }
    private void OnDisable()
    {
        // Unity's bool test is false both when no interactor was set and when it has been
        // destroyed.
        if (_serverInteractor)
        {
            _serverInteractor.CommonRoomIsFull -= OnCommonRoomFull;
        }
        LightProbes.needsRetetrahedralization -= OnNeedRetetrahedralization;
    }
    private void OnCommonRoomFull(byte levelId)
    {
        // levelId indexes AllMaps directly, so it must lie within that list's range.
        NetworkSceneLoader.Instance.LoadLevel(GameScenes.Instance.AllMaps[levelId].SceneName, LoadSceneMode.Additive, true, false);
    }
}
