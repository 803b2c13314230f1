/*
 * Integer setting for the server's MaxPlayers, copied to ModeInfo.RequiredPlayers, whose lower
 * bound tracks connected players through ConnectedPlayersChanged.
 */
using UnityEngine;

public class MaxPlayersSetting : AdminPanelSettingInt
{
    protected override void InitInteractor(ClientServerInteractor interactor)
    {
        base.InitInteractor(interactor);

        interactor.ConnectedPlayersChanged += OnConnectedPlayersChanged;
    }

    public override void Dispose()
    {
        base.Dispose();

        // Null on the first Init, which calls Dispose before any interactor is set.
        if(Interactor != null)
        {
            Interactor.ConnectedPlayersChanged -= OnConnectedPlayersChanged;
        }
    }

    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.MaxPlayers);
    }

    protected override void OnSourceChanged(int prev, int cur)
    {
        base.OnSourceChanged(prev, cur);

        ModeInfo.RequiredPlayers = cur;

        Logger.Log($"{LogStart} {typeof(MaxPlayersSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(int value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(MaxPlayersSetting)} to {value}");
        Server.UpdateMaxPlayersServerRpc(value);
    }

    private void OnConnectedPlayersChanged(int players)
    {
        // Odd counts round up to even, and the minimum never drops below StartMin. With StartMin
        // 2, five players give a minimum of 6. The current value is not re-clamped until the next
        // button press.
        if(players % 2 != 0)
        {
            players++;
        }

        Vector2Int value = MinMax;
        value.x = Mathf.Max(StartMin, players);

        MinMax = value;
    }
}
