/*
 * Boolean setting bound to the server's EndlessRounds. Synced values are stored in
 * ModeInfo.EndlessRounds, and toggled values are requested through UpdateEndlessRoundsServerRpc.
 */
using UnityEngine;

public class EndlessRoundsSetting : AdminPanelSettingBool
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.EndlessRounds);
    }

    protected override void OnSourceChanged(bool prev, bool cur)
    {
        base.OnSourceChanged(prev, cur);

        ModeInfo.EndlessRounds = cur;

        Logger.Log($"{LogStart} {typeof(EndlessRoundsSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(bool value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(EndlessRoundsSetting)} to {value}");
        // The panel's own Value is already updated here; ModeInfo waits for the server's synced
        // value.
        Server.UpdateEndlessRoundsServerRpc(value);
    }
}
