/*
 * Integer setting bound to the server's WaitingTime. Synced values are stored in
 * ModeInfo.InRoomWaitingTime, and changes are requested through UpdateWaitingTimeServerRpc.
 */
using UnityEngine;

public class WaitingTimeSetting : AdminPanelSettingInt
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.WaitingTime);
    }

    protected override void OnSourceChanged(int prev, int cur)
    {
        base.OnSourceChanged(prev, cur);

        // Also runs once during Init, so ModeInfo starts from the server value.
        ModeInfo.InRoomWaitingTime = cur;

        Logger.Log($"{LogStart} {typeof(WaitingTimeSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(int value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(WaitingTimeSetting)} to {value}");

        Server.UpdateWaitingTimeServerRpc(value);
    }
}
