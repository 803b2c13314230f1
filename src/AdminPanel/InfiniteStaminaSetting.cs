/*
 * Boolean setting bound to the server's InfiniteStamina. Synced values go to
 * ModeInfo.InfiniteStamina, and toggled values are requested through
 * UpdateInfiniteStaminaServerRpc.
 */
using UnityEngine;

public class InfiniteStaminaSetting : AdminPanelSettingBool
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.InfiniteStamina);
    }

    protected override void OnSourceChanged(bool prev, bool cur)
    {
        base.OnSourceChanged(prev, cur);

        // Also fires once from InitSource, so ModeInfo matches the server right after Init.
        ModeInfo.InfiniteStamina = cur;

        Logger.Log($"{LogStart} {typeof(InfiniteStaminaSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(bool value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(InfiniteStaminaSetting)} to {value}");

        Server.UpdateInfiniteStaminaServerRpc(value);
    }
}
