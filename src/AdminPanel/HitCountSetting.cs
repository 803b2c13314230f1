/*
 * Integer setting bound to the server's HitCount. Synced values go to ModeInfo.HitCount, and
 * changes are requested through UpdateHitCountServerRpc.
 */
using UnityEngine;

public class HitCountSetting : AdminPanelSettingInt
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.HitCount);
    }

    protected override void OnSourceChanged(int prev, int cur)
    {
        base.OnSourceChanged(prev, cur);

        ModeInfo.HitCount = cur;

        Logger.Log($"{LogStart} {typeof(HitCountSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(int value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(HitCountSetting)} to {value}");
        // Only called when the clamped value actually differs from the current one.
        Server.UpdateHitCountServerRpc(value);
    }
}
