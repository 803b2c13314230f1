/*
 * Tests matchmaking from the lobby: quick play that spawns a room the client owns and joins, the
 * preconditions for Find, the filter properties MatchmakingFilters builds, and search driven by
 * the mode toggles. Each test builds the client before the master, enters the lobby, then drives
 * FindGameButton or ToggleModeSearch and pumps the engine until the interactor reports GameFound.
 * Button creates a FindGameButton with a fresh FindStarted event, so invoking the button has an
 * event to raise.
 */
using System.Collections.Generic;
using System.Linq;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using UnityEngine.UI;
using Xsolla.Core;
using Xsolla.Demo;
using Xunit;

// Find or quick-play a game from the lobby.
public class MatchmakingTests : EngineTest
{
    public MatchmakingTests() => XsollaBackend.Reset();

    private static FindGameButton Button()
    {
        var button = new GameObject("FindGame").AddComponent<FindGameButton>();
        button.FindStarted = new UnityEngine.Events.UnityEvent();
        return button;
    }

    [Fact]
    public void QuickPlayWithNoGameSpawnsARoomWhichTheClientOwnsAndJoins()
    {
        // The mode requires 8 players, and that number comes back in the spawn options as
        // mst.roomMaxPlayers.
        var modes = MasterWorld.AllModes(MasterWorld.Mode(GameMode.Modes.CTF, quick: true, players: 8));
        var client = new LobbyClient(modes);
        MstProperties spawnArgs = null;
        new MasterWorld(modes: modes).AddSpawner(args => spawnArgs = args);
        client.EnterLobby();

        // With no room registered yet, quick play makes the master ask the spawner to start a
        // process, and the test waits for the spawner callback's arguments.
        Button().Quick();
        EngineHost.RunUntil(() => spawnArgs != null, 3);

        // The started process registers with its spawn task and reads the options the client asked for.
        IClientSocket socket = new ClientSocket();
        socket.Connect("127.0.0.1", MasterWorld.Port);
        EngineHost.Step();
        MstProperties options = null;
        // Registration goes through As with the new socket, so RegisterSpawnedProcess sends on the
        // spawned process's own connection, using the task id and unique code from the spawn
        // arguments.
        MasterWorld.As(() => { Mst.Server.Spawners.RegisterSpawnedProcess(int.Parse(spawnArgs.AsString(Mst.Args.Names.SpawnTaskId)),
            spawnArgs.AsString(Mst.Args.Names.SpawnTaskUniqueCode), (task, error) => options = task.Options); return 0; }, socket);
        EngineHost.RunUntil(() => options != null, 1);
        // No Matches attribute is set in this test, so the newbie filter is expected in the spawn
        // options.
        Assert.Equal(("CTF", 8, true, true), (options.AsString("roomMode"), options.AsInt("mst.roomMaxPlayers"), options.AsBool("mst.roomIsPublic"), options.Has("newbie")));
        // mst.userId carries the requesting client's peer id, which marks the owner of the spawned
        // room.
        Assert.Equal(Mst.Connection.Peer.Id, options.AsInt("mst.userId"));

        // Its room registers: the owner is told, finds it and joins.
        var roomOptions = MasterWorld.Room("Server x", GameMode.Modes.CTF, port: 8123);
        // The room carries the task's options plus a spawnedProcess flag, so the master can link
        // it to the spawn request.
        roomOptions.CustomOptions.Append(options);
        roomOptions.CustomOptions.Set("spawnedProcess", "");
        var room = new RoomProcess(roomOptions);
        EngineHost.RunUntil(() => client.Interactor.GameFound, 3);

        // Exactly one join request arrives, made of the client's peer id, its Xsolla user id, -1
        // and 1, separated by ';'.
        Assert.Equal($"{Mst.Connection.Peer.Id};{client.Auth.UserInfo.id};-1;1", Assert.Single(room.JoinRequests));
        Assert.Equal(("127.0.0.1", (ushort)8123, true), (client.Interactor.Address, client.Interactor.Port, client.Interactor.ConnectedToOwnedRoom));
    }

    // Preconditions: an up-to-date version and a login; otherwise the search never starts.
    [Theory]
    [InlineData(false, true, null)]
    [InlineData(true, false, "Matchmaking wasn't started. You're not logged in")]
    public void FindGameNeedsAnUpToDateSignedInClient(bool upToDate, bool signedIn, string notice)
    {
        // The first case is outdated but signed in and gets no notice; the second is up to date
        // but not signed in and gets the login notice.
        var modes = MasterWorld.AllModes(MasterWorld.Mode(GameMode.Modes.CTF));
        var client = new LobbyClient(modes, signIn: signedIn);
        new MasterWorld(modes: modes);
        client.EnterLobby();
        var started = 0;
        client.SearchStarted.EventHappened += _ => started++;
        // The validator is marked outdated after the client has already connected, so only Find's
        // own check refuses the search.
        if (!upToDate) client.Validator.Set("_upToDate", false);

        Button().Find(modes.First());
        EngineHost.Run(1);

        Assert.Equal((0, false), (started, client.Interactor.SearchInProgress));
        // The notices are read from PlayerNotifier's private queue of incoming messages.
        var notices = PlayerNotifier.Instance.Get<Queue<IIncomingMessage>>("_notifications").Select(m => m.AsString());
        Assert.Equal(notice == null ? new string[0] : new[] { notice }, notices);
    }

    // The filters: modes, public or private by name, ranked with the rank group, quick, newbie under the threshold, excluded games.
    [Fact]
    public void FiltersFollowTheRequestedRoom()
    {
        var ctf = MasterWorld.Mode(GameMode.Modes.CTF, ranked: true);
        var koth = MasterWorld.Mode(GameMode.Modes.KOTH);
        var client = new LobbyClient(MasterWorld.AllModes(ctf, koth));
        // Two excluded games with a TTL of 60 are put straight into the list, and they come out
        // joined by ';' under "gamesToExclude".
        client.Exclude.Set("_games", new List<GamesToExclude.Game> { new GamesToExclude.Game { Address = "1.2.3.4:8100", TTL = 60 },
            new GamesToExclude.Game { Address = "1.2.3.4:8101", TTL = 60 } });
        // CreateFor takes the room, the exclusion list and the onlyJoin flag.
        MstProperties For(RoomInfo room, bool onlyJoin = false) => client.Filters.CreateFor(room, client.Exclude, onlyJoin);

        var two = For(new RoomInfo("r", new List<GameModeInfo> { ctf, koth }));
        // Two modes are joined as "CTF;KOTH"; because only CTF is ranked, ranked reads "ANY".
        // Newbie is present here since Matches has not been set yet.
        Assert.Equal(("CTF;KOTH", true, "ANY", "Bronze", true, false), (two.AsString("roomMode"), two.AsBool("mst.roomIsPublic"),
            two.AsString("ranked"), two.AsString("rankGroup"), two.Has("newbie"), two.Has("quick")));
        Assert.Equal("1.2.3.4:8100;1.2.3.4:8101", two.AsString("gamesToExclude"));

        // Matches of 10 reaches the threshold of 10, so the requests below carry no newbie filter.
        UserAttributes.Instance.AddNewAttribute("Matches", "10", out _, false);
        var ranked = For(new RoomInfo("r", ctf));
        // A single ranked mode sets the ranked key with an empty value.
        Assert.Equal((true, "", false), (ranked.Has("ranked"), ranked.AsString("ranked"), ranked.Has("newbie")));

        // A private room found by its code: with onlyJoin the code goes into mst.roomName,
        // publicity is false, and the unranked KOTH adds no ranked key.
        var code = For(new RoomInfo("4321", koth, false), true);
        Assert.Equal(("4321", false, false), (code.AsString("mst.roomName"), code.AsBool("mst.roomIsPublic", true), code.Has("ranked")));

        var quick = For(new RoomInfo("q", null, true, true));
        // Quick play with no mode leaves roomMode out and adds the quick key.
        Assert.Equal((false, true), (quick.Has("roomMode"), quick.Has("quick")));
    }

    // The lobby's mode toggles: a picked mode searches that mode; the custom toggle joins only rooms made public by their admin.
    [Theory]
    [InlineData(false, "Plain")]
    [InlineData(true, "Custom")]
    public void ToggleSearchJoinsAGameOfThePickedModeOrACustomRoom(bool custom, string joined)
    {
        var ctf = MasterWorld.Mode(GameMode.Modes.CTF);
        var client = LobbyClient.InLobby(out _, ctf, MasterWorld.Mode(GameMode.Modes.KOTH));
        // Matches of 20 is over the newbie threshold of 10, so the client is not treated as a
        // newbie.
        UserAttributes.Instance.AddNewAttribute("Matches", "20", out _, false);
        var wasPrivate = MasterWorld.Room("Custom", GameMode.Modes.KOTH, port: 8601);
        // Only the Custom room is flagged mst.roomWasPrivate; both rooms register with 2 players.
        wasPrivate.CustomOptions.Set("mst.roomWasPrivate", "");
        new RoomProcess(MasterWorld.Room("Plain", GameMode.Modes.CTF, port: 8600), 2);
        new RoomProcess(wasPrivate, 2);
        ToggleModeSearch search = null;
        EngineHost.Build(() =>
        {
            var ctfToggle = new GameObject("CTF").AddComponent<Toggle>();
            ctfToggle.isOn = true;
            var customToggle = new GameObject("Custom").AddComponent<Toggle>();
            customToggle.isOn = custom;
            search = new GameObject("ModeSearch").AddComponent<ToggleModeSearch>().Set("_public", true).Set("_customToggle", customToggle)
                .Set("_modeToggles", new List<ToggleModeSearch.ModeInfoViewPair> { new ToggleModeSearch.ModeInfoViewPair { ModeInfo = ctf, Toggle = ctfToggle } });
        });

        search.Search();
        EngineHost.RunUntil(() => client.Interactor.GameFound, 3);

        // With only the CTF toggle on, the plain search joins the CTF room "Plain"; with the
        // custom toggle on, it joins the flagged KOTH room "Custom", and the interactor reports it
        // as private or custom.
        Assert.Equal((joined, custom), (client.Interactor.GameInfo?.Name, client.Interactor.ConnectedToPrivateOrCustom));
    }
}
