/*
 * Float setting bound to the server's FireRate. Synced values are written to ModeInfo.FireRate,
 * and each clamped local change is sent through UpdateFireRateServerRpc.
 */
using UnityEngine;

public class FireRateSetting : AdminPanelSettingFloat
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.FireRate);
    }

    protected override void OnSourceChanged(float prev, float cur)
    {
        base.OnSourceChanged(prev, cur);

        // Copies the raw server value, not clamped to MinMax.
        ModeInfo.FireRate = cur;

        Logger.Log($"{LogStart} {typeof(FireRateSetting)} is synced! Cur: {cur}");
    }

    protected override void OnValueChanged(float value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(FireRateSetting)} to {value}");
        Server.UpdateFireRateServerRpc(value);
    }
}
