/*
 * Integer setting bound to the server's RoundTime. Synced values are stored in
 * ModeInfo.TimeForRound, and changes are requested through UpdateRoundTimeServerRpc.
 */
using UnityEngine;

public class RoundTimeSetting : AdminPanelSettingInt
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.RoundTime);
    }

    protected override void OnSourceChanged(int prev, int cur)
    {
        base.OnSourceChanged(prev, cur);

        // Runs on each server change and once at Init, keeping ModeInfo in step.
        ModeInfo.TimeForRound = cur;

        Logger.Log($"{LogStart} {typeof(RoundTimeSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(int value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(RoundTimeSetting)} to {value}");

        Server.UpdateRoundTimeServerRpc(value);
    }
}
