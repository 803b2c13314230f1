/*
 * Boolean setting bound to the server's InfiniteHealth. Synced values go to
 * ModeInfo.InfiniteHealth, and clicks request changes.
 */
using UnityEngine;

public class InfiniteHealthSetting : AdminPanelSettingBool
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.InfiniteHealth);
    }

    protected override void OnSourceChanged(bool prev, bool cur)
    {
        base.OnSourceChanged(prev, cur);

        ModeInfo.InfiniteHealth = cur;

        Logger.Log($"{LogStart} {typeof(InfiniteHealthSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(bool value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(InfiniteHealthSetting)} to {value}");

        // Sends only a request; the toggle keeps the clicked value until the server's value syncs
        // back.
        Server.UpdateInfiniteHealthServerRpc(value);
    }
}
