/*
 * Integer setting bound to the server's PointsToWin. Synced values go to ModeInfo.PointsToWin, and
 * changes are requested through UpdatePointsToWinServerRpc.
 */
using UnityEngine;

public class PointsToWinSetting : AdminPanelSettingInt
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.PointsToWin);
    }

    protected override void OnSourceChanged(int prev, int cur)
    {
        base.OnSourceChanged(prev, cur);

        // Also runs once during Init, when InitSource pushes the current value.
        ModeInfo.PointsToWin = cur;
        Logger.Log($"{LogStart} {typeof(PointsToWinSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(int value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(PointsToWinSetting)} to {value}");
        Server.UpdatePointsToWinServerRpc(value);
    }
}
