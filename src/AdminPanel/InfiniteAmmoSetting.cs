/*
 * Boolean setting bound to the server's InfiniteAmmo. Synced values go to ModeInfo.InfiniteAmmo,
 * and toggled values are requested through UpdateInfiniteAmmoServerRpc.
 */
using UnityEngine;

public class InfiniteAmmoSetting : AdminPanelSettingBool
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.InfiniteAmmo);
    }

    protected override void OnSourceChanged(bool prev, bool cur)
    {
        base.OnSourceChanged(prev, cur);

        // Runs on every server change while subscribed, including changes this panel did not
        // request.
        ModeInfo.InfiniteAmmo = cur;

        Logger.Log($"{LogStart} {typeof(InfiniteAmmoSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(bool value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(InfiniteAmmoSetting)} to {value}");

        Server.UpdateInfiniteAmmoServerRpc(value);
    }
}
