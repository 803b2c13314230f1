/*
 * Boolean setting bound to the server's RampingEnabled. Synced values go to
 * ModeInfo.RampingEnabled, and toggled values are requested through UpdateRampingEnabledServerRpc.
 */
using UnityEngine;

public class UseRampingSetting : AdminPanelSettingBool
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.RampingEnabled);
    }

    protected override void OnSourceChanged(bool prev, bool cur)
    {
        base.OnSourceChanged(prev, cur);

        ModeInfo.RampingEnabled = cur;

        Logger.Log($"{LogStart} {typeof(UseRampingSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(bool value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(UseRampingSetting)} to {value}");

        // Only a request; ModeInfo changes when the server's value syncs back through
        // OnSourceChanged.
        Server.UpdateRampingEnabledServerRpc(value);
    }
}
