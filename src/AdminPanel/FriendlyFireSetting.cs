/*
 * Boolean setting bound to the server's FriendlyFire. Synced values go to ModeInfo.FriendlyFire,
 * and toggled values are requested through UpdateFriendlyFireServerRpc.
 */
using UnityEngine;

public class FriendlyFireSetting : AdminPanelSettingBool
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.FriendlyFire);
    }

    protected override void OnSourceChanged(bool prev, bool cur)
    {
        base.OnSourceChanged(prev, cur);

        // Also runs during Init, so ModeInfo is set before the first click.
        ModeInfo.FriendlyFire = cur;

        Logger.Log($"{LogStart} {typeof(FriendlyFireSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(bool value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(FriendlyFireSetting)} to {value}");
        Server.UpdateFriendlyFireServerRpc(value);
    }
}
