/*
 * Integer setting bound to the server's WarmupTime. Synced values are stored in
 * ModeInfo.TimeForFirstPreparation, and changes are requested through UpdateWarmupTimeServerRpc.
 */
using UnityEngine;

public class WarmupTimeSetting : AdminPanelSettingInt
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.WarmupTime);
    }

    protected override void OnSourceChanged(int prev, int cur)
    {
        base.OnSourceChanged(prev, cur);

        // Runs on every server change and once at Init, so ModeInfo tracks the server.
        ModeInfo.TimeForFirstPreparation = cur;

        Logger.Log($"{LogStart} {typeof(WarmupTimeSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(int value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(WarmupTimeSetting)} to {value}");

        Server.UpdateWarmupTimeServerRpc(value);
    }
}
