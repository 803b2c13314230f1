/*
 * Builds HUD components in code, wires their private fields with Set, drives a match or client
 * session, and checks the text and bar sizes those components show. BuildScoreboard and the nested
 * Hud class each assemble their objects inside EngineHost.Build and hand back live components,
 * which the tests read through Get and the Rows helper. Server state goes in through network
 * variables, match-flow steps and trigger messages. Client-side work runs inside
 * ActAsClientProcess, and EngineHost.Run advances time so periodic refreshes and countdowns take
 * effect before each assertion.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class HudTests : EngineTest
{
    /// <summary>
    /// Gives each label a child object of its own with a TextMeshPro, so every serialized text
    /// field points at a distinct component that Get can read back.
    /// </summary>
    private static TextMeshPro Text(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go.AddComponent<TextMeshPro>();
    }

    /// <summary>
    /// Builds a scoreboard with `rows` pooled score views. The board is created inside
    /// EngineHost.Build and returned after it, so the caller gets a live component.
    /// </summary>
    private static Scoreboard BuildScoreboard(int rows)
    {
        Scoreboard board = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Scoreboard");
            var views = new List<PlayerScoreView>();
            for (int i = 0; i < rows; i++)
            {
                var row = new GameObject("Row" + i);
                row.AddComponent<RectTransform>();
                // Rows start inactive. Rows() counts only active children, so a pooled view shows
                // up only once the board assigns it to a player.
                row.SetActive(false);
                views.Add(row.AddComponent<PlayerScoreView>().Set("_nickname", Text(row, "Nick")).Set("_kdo", Text(row, "KDO")).Set("_score", Text(row, "Score"))
                    .Set("_aliveIndicator", new PlayerScoreView.AliveIndicator { Image = row.AddComponent<Image>(), AliveColor = Color.green, DeadColor = Color.gray }));
            }
            // The follow target is a separate "Show" transform, distinct from "_hidePoint", so
            // showing and hiding the board move it between two different points.
            var follow = go.AddComponent<Smooth_Follow>();
            follow.to = new GameObject("Show").transform;
            // The pool list is handed over as-is. The last test reads its Count again to check
            // that a freed row went back into it.
            board = go.AddComponent<Scoreboard>().Set("_refreshDelay", 0.5f).Set("_follow", follow).Set("_availableScoreViews", views)
                .Set("_hidePoint", new GameObject("Hide").transform).Set("_visuals", new GameObject("Visuals"))
                .Set("_teamAContainer", new GameObject("TeamA").transform).Set("_teamBContainer", new GameObject("TeamB").transform)
                .Set("_teamATotal", Text(go, "TotalA")).Set("_teamBTotal", Text(go, "TotalB"));
        });
        return board;
    }

    /// <summary>
    /// Reads a team container as "nickname=score" strings in child order, skipping inactive
    /// children, so the assertions see both the displayed rows and their sorted order.
    /// </summary>
    private static string[] Rows(Transform container) => Enumerable.Range(0, container.childCount)
        .Select(i => container.GetChild(i)).Where(t => t.gameObject.activeSelf)
        .Select(t => t.GetComponent<PlayerScoreView>().Get<TMP_Text>("_nickname").text + "=" + t.GetComponent<PlayerScoreView>().Get<TMP_Text>("_score").text).ToArray();

    // A client's scoreboard gets a row for each registered player, groups rows by team, sorts them by score with
    // the team totals, refreshes K:D:O and score periodically while shown, and frees a leaving player's row.
    [Fact]
    public void ScoreboardGroupsSortsAndTotals()
    {
        // A host-side world in which four players join with fixed teams and scores. The KDO kills
        // value repeats the score, so each row's K:D:O is known before any update.
        var world = new SocialWorld(host: true);
        var net = world.Net;
        var players = new List<Player>();
        foreach (var (name, team, score) in new[] { ("Ann", TeamName.Red, 3), ("Bob", TeamName.Red, 7), ("Cid", TeamName.Blue, 5), ("Dan", TeamName.Blue, 1) })
        {
            var p = world.Join(new Xsolla.Core.XsollaAccount { Id = name, Nickname = name });
            p.Network.NetworkTeam.Value = team;
            p.Network.NetworkScore.Value = score;
            p.Network.NetworkKDO.Value = new Vector3Int(score, 1, 0);
            players.Add(p);
        }
        // One step lets the network variable writes settle before the client builds its board.
        EngineHost.Step();
        Scoreboard board = null;
        // The board is built, refreshed and shown inside the process of the client owning
        // players[0], so it is that client's view of the registered players.
        net.ActAsClientProcess(players[0].OwnerClientId, () =>
        {
            board = BuildScoreboard(5);
            // 2.5 s is well past the 0.5 s refresh delay, so the board has filled its rows before
            // Show.
            EngineHost.Run(2.5f);
            board.Show();
        });
        var teamA = board.Get<Transform>("_teamAContainer");
        var teamB = board.Get<Transform>("_teamBContainer");
        // Red goes to container A and Blue to container B, each sorted high to low: Bob 7 above
        // Ann 3, Cid 5 above Dan 1.
        Assert.Equal(new[] { "Bob=7", "Ann=3" }, Rows(teamA));
        Assert.Equal(new[] { "Cid=5", "Dan=1" }, Rows(teamB));
        // Team totals are sums of the shown scores: 7+3 = 10 and 5+1 = 6.
        Assert.Equal("10", board.Get<TMP_Text>("_teamATotal").text);
        Assert.Equal("6", board.Get<TMP_Text>("_teamBTotal").text);

        players[0].Network.NetworkScore.Value = 9;
        players[0].Network.NetworkKDO.Value = new Vector3Int(4, 2, 1);
        // 0.6 s covers one 0.5 s refresh period. Ann's score of 9 now puts her above Bob's 7, and
        // the total becomes 9+7 = 16.
        net.ActAsClientProcess(players[0].OwnerClientId, () => EngineHost.Run(0.6f));
        Assert.Equal(new[] { "Ann=9", "Bob=7" }, Rows(teamA));
        Assert.Equal("16", board.Get<TMP_Text>("_teamATotal").text);
        // K:D:O is written colon-separated from the Vector3Int (4, 2, 1).
        Assert.Equal("4:2:1", teamA.GetChild(0).GetComponent<PlayerScoreView>().Get<TMP_Text>("_kdo").text);
        PlayerViewInteractor card = null;
        EngineHost.Build(() =>
        {
            var buttons = new GameObject("RowButtons");
            // Button0 is the first child under RowButtons, and Ann holds the first row in teamA
            // after the re-sort. Interacting reports players[0], the player behind that row.
            card = new GameObject("Button0").AddComponent<PlayerViewInteractor>().Set("_viewsRoot", teamA);
            card.transform.SetParent(buttons.transform);
        });
        Player opened = null;
        card.InteractionHappened += p => opened = p;
        card.Interact();
        Assert.Same(players[0], opened);

        net.ActAsClientProcess(players[0].OwnerClientId, () =>
        {
            // Dan leaves by destroying his object on the client side. Another refresh period then
            // removes his row from team B.
            Object.Destroy(players[3].gameObject);
            EngineHost.Run(0.6f);
        });
        Assert.Equal(new[] { "Cid=5" }, Rows(teamB));
        // Five rows with four in use left one in the pool. Freeing Dan's row brings the pool back
        // to two.
        Assert.Equal(2, board.Get<List<PlayerScoreView>>("_availableScoreViews").Count);
    }

    /// <summary>
    /// Builds the local player's status bar, watch, wall timer and points board in one pass. The
    /// Init calls then run inside the local client's process, or client 0 when there is no local
    /// player (the spectator case).
    /// </summary>
    private class Hud
    {
        public StatusBar Bar;
        public Watch Watch;
        public Game_Timer Timer;
        public Tablo Tablo;
        public List<GameObject> Hits = new List<GameObject>();
        public TMP_Text Label(Component c, string field) => c.Get<TMP_Text>(field);
        public Scrollbar Progress(string field) => Bar.Get<Scrollbar>(field);

        // The local player's HUD in a match: status bar, wrist watch, wall timer and points board, initialized on the
        // client when the interactor is available.
        public Hud(Player local, bool spectator = false)
        {
            EngineHost.Build(() =>
            {
                var go = new GameObject("HUD");
                var follow = go.AddComponent<Smooth_Follow>();
                follow.to = new GameObject("Show").transform;
                var round = Text(go, "Round"); round.text = "Round_";
                var roundTime = Text(go, "RoundTime"); roundTime.text = "Time_";
                // Team A and B fields feed the Red and Blue assertions below. `_data` is null for
                // a spectator HUD.
                Bar = go.AddComponent<StatusBar>().Set("_spectatorMode", spectator).Set("_data", local?.Data).Set("_follow", follow)
                    .Set("_visuals", new GameObject("Visuals")).Set("_teamAPoints", Text(go, "A")).Set("_teamBPoints", Text(go, "B"))
                    .Set("_scoreView", Text(go, "Score")).Set("_kdo", Text(go, "KDO")).Set("_roundView", round).Set("_roundTimeView", roundTime)
                    .Set("_teamAProgress", new GameObject("PA").AddComponent<Scrollbar>()).Set("_teamBProgress", new GameObject("PB").AddComponent<Scrollbar>())
                    .Set("_hidePoint", new GameObject("Hide").transform);
                // Three hit indicators, matching the match's HitCount of 3 set by the test that
                // uses them.
                for (int i = 0; i < 3; i++) Hits.Add(new GameObject("Hit" + i));
                Watch = new GameObject("Watch").AddComponent<Watch>().Set("visuals", new GameObject("WatchVisuals")).Set("indicators", Hits)
                    .Set("timeText", Text(go, "WatchTime"));
                Timer = go.AddComponent<Game_Timer>().Set("_timerOne", Text(go, "T1")).Set("_timerTwo", Text(go, "T2"));
                Tablo = go.AddComponent<Tablo>().Set("_redScoreCount", Text(go, "Red")).Set("_blueScoreCount", Text(go, "Blue"))
                    .Set("_roundsCount", Text(go, "Rounds"));
            });
            EngineHost.Step();
            // Init runs only after one step, so every component's own start-up has run first.
            NetworkManager.Singleton.ActAsClientProcess(local?.OwnerClientId ?? 0, () =>
            {
                Bar.InitInteractor();
                Watch.Init();
                // InitPlayer binds the watch to a player, so it is skipped for the spectator HUD.
                if (local != null) Watch.InitPlayer();
                Timer.Init();
                Tablo.Init();
            });
        }
    }

    // In a match, the local HUD shows K:D:O and score, team points and progress toward the points to win (full
    // for the winner), hits left on the watch, each state's countdown on the watch and the wall timer, and the round
    // and points on the board.
    [Fact]
    public void MatchHudShowsPointsTimersAndHits()
    {
        var gs = MatchFlow.MatchServer.Elm();
        gs.Info.HitCount = 3;
        gs.Info.Set("_useDeathParticles", false);
        var p = gs.StartMatch();
        var me = p[0];
        var other = p[1];
        var hud = new Hud(me);

        // Two kills, one death and one objective give K:2 D:1 O:1, which the KDO property also
        // returns as (2, 1, 1).
        hud.Bar.RegisterKill();
        hud.Bar.RegisterKill();
        hud.Bar.RegisterDeath();
        hud.Bar.RegisterObjective();
        me.Network.NetworkScore.Value = 40;
        Assert.Equal("K:2 D:1 O:1", hud.Label(hud.Bar, "_kdo").text);
        Assert.Equal(new Vector3Int(2, 1, 1), hud.Bar.KDO);
        Assert.Equal("Score - 40", hud.Label(hud.Bar, "_scoreView").text);
        // ResetKDO zeroes all three counters, and the label is redrawn at once.
        hud.Bar.ResetKDO();
        Assert.Equal("K:0 D:0 O:0", hud.Label(hud.Bar, "_kdo").text);

        // Starts the mode on the player's network object, so the grab interactor below sees a
        // running round.
        me.Network.OnModeStarted();
        Scoreboard board = null;
        StatusBarInteractor grab = null;
        NetworkManager.Singleton.ActAsClientProcess(me.OwnerClientId, () =>
        {
            board = BuildScoreboard(2);
            EngineHost.Build(() => grab = new GameObject("BarGrab").AddComponent<StatusBarInteractor>().Set("_player", me).Set("_barHUD", hud.Bar)
                .Set("_scoreboard", board));
            EngineHost.Step();
            // While in a round, grabbing hides the bar. Once UpdateInRoundState(false) marks the
            // round over, the same grab shows both bar and scoreboard, and releasing hides both.
            grab.OnSelectEntered(null);
            Assert.True(hud.Bar.Hidden);
            grab.UpdateInRoundState(false);
            grab.OnSelectEntered(null);
            Assert.False(hud.Bar.Hidden);
            Assert.False(board.Hidden);
            grab.OnSelectExited(null);
            Assert.True(hud.Bar.Hidden);
            Assert.True(board.Hidden);
        });

        // Setting the network hit count to 1 leaves the first two of the three indicators active.
        me.Network.NetworkHitCount.Value = 1;
        Assert.Equal(new[] { true, true, false }, hud.Hits.ConvertAll(h => h.activeSelf));

        // The winner's team is captured before the kill, so the field names picked next match the
        // side that scores.
        var winner = me.TeamName;
        MatchFlow.MatchServer.Kill(other, me);
        // The kill ends the round. On failure, the message carries the current state name and any
        // logged errors.
        Assert.True(gs.RunUntilState<Preparation>(5f), gs.Mode.State.name + " | " + string.Join(" | ", gs.Errors));
        // Red maps to the A-side bar fields and the red board count; Blue maps to the B side.
        var mine = winner == TeamName.Red ? ("_teamAPoints", "_teamAProgress", "_redScoreCount") : ("_teamBPoints", "_teamBProgress", "_blueScoreCount");
        Assert.Equal("1", hud.Label(hud.Bar, mine.Item1).text);
        // One point out of the three needed to win fills a third of the progress bar.
        Assert.Equal(1f / 3f, hud.Progress(mine.Item2).size, 3);
        Assert.Equal("1", hud.Label(hud.Tablo, mine.Item3).text);
        // The preparation countdown starts at 3 s: the wall timer shows hh:mm:ss and the watch
        // shows m:ss. After 1.05 s both read 1.
        Assert.Equal("00:00:03", hud.Label(hud.Timer, "_timerOne").text);
        Assert.Equal("0:03", hud.Label(hud.Watch, "timeText").text);
        EngineHost.Run(1.05f);
        Assert.Equal("00:00:01", hud.Label(hud.Timer, "_timerOne").text);
        Assert.Equal("0:01", hud.Label(hud.Watch, "timeText").text);

        Assert.True(gs.RunUntilState<InRound>(6f), gs.Mode.State.name);
        // Either value is accepted because the step that enters InRound can already have consumed
        // part of the first second.
        Assert.Contains(hud.Label(hud.Timer, "_timerTwo").text, new[] { "00:01:00", "00:00:59" });
        Assert.Contains(hud.Label(hud.Watch, "timeText").text, new[] { "1:00", "0:59" });
        Assert.Equal(gs.Csi.Round.ToString(), hud.Label(hud.Tablo, "_roundsCount").text);

        // The opponent leaving ends the game with the winner's side at 3 points and a full
        // progress bar.
        gs.Leave(other);
        Assert.IsType<EndOfGame>(gs.Mode.State);
        Assert.Equal("3", hud.Label(hud.Bar, mine.Item1).text);
        Assert.Equal(1f, hud.Progress(mine.Item2).size);
    }

    // Kill Confirmed: the status bar shows each team's claimed tags and progress toward the tags to win.
    [Fact]
    public void KillConfirmedBarShowsTagsProgress()
    {
        var rig = PlayerTagTests.StartInRound(out _, out _, r => new GameObject("ClientMasterInteractor").AddComponent<ClientMasterInteractor>()
            .Set("_modeInfo", r.Info)
            .Set("_masterConnector", new GameObject("Connector").AddComponent<MasterServerToolkit.MasterServer.ClientToMasterConnector>().Set("connectOnStart", false)));
        // Two Red victims and one Blue claimer. The spectator HUD is built after they join.
        var victims = new[] { rig.Join(TeamName.Red, connect: false), rig.Join(TeamName.Red, connect: false) };
        var claimer = rig.Join(TeamName.Blue, connect: false);
        var hud = new Hud(null, spectator: true);
        Assert.Equal("Round 0", hud.Label(hud.Bar, "_roundView").text);

        // Killing both victims and spawning leaves exactly two tags to collect.
        foreach (var victim in victims) victim.Network.Kill(victim.Network, null);
        rig.Spawn();
        var tags = Object.FindObjectsOfType<PlayerTag>();
        Assert.Equal(2, tags.Length);
        // A hand of the claimer entering a tag's trigger claims it for Blue.
        tags[0].gameObject.SendMessage("OnTriggerEnter", ModeRig.Hand(claimer));
        Assert.Equal("1", hud.Label(hud.Bar, "_teamBPoints").text);
        // One of the two tags needed to win fills half of Blue's bar. Red, with nothing claimed,
        // stays at 0.
        Assert.Equal(0.5f, hud.Progress("_teamBProgress").size, 3);
        Assert.Equal(0f, hud.Progress("_teamAProgress").size);
        EngineHost.Run(0.9f);
        // The second claim comes 0.9 s later and brings Blue to 2 points and a full bar.
        tags[1].gameObject.SendMessage("OnTriggerEnter", ModeRig.Hand(claimer));
        Assert.Equal("2", hud.Label(hud.Bar, "_teamBPoints").text);
        Assert.Equal(1f, hud.Progress("_teamBProgress").size);
    }

    // XBall: the wall timer and the spectator's round time follow the clock the server pushes (not per state).
    [Fact]
    public void XBallTimersFollowServerClock()
    {
        var gs = new MatchFlow.MatchServer(typeof(GameModeXBall), GameMode.Modes.XBall, typeof(WaitingForPlayers), typeof(CommonRoomFull),
            typeof(ModeLevelLoaded), typeof(FirstPreparation), typeof(InRound), typeof(EndOfRound), typeof(Preparation), typeof(EndOfGame));
        // The mode template's "_timer" is shortened before boot.
        gs.Info.Template.Set("_timer", 0.1f);
        var p = gs.Boot().Join();
        var b = gs.Join();
        gs.ToModeLevel(p);
        // A spectator HUD, built after the mode level is reached and before both players report
        // loaded.
        var hud = new Hud(null, spectator: true);
        MatchFlow.MatchServer.Loaded(p);
        MatchFlow.MatchServer.Loaded(b);
        Assert.True(gs.RunUntilState<FirstPreparation>(6f));
        EngineHost.Run(2f);
        // Two seconds into FirstPreparation, both the wall timer and the spectator's round-time
        // label show six seconds left.
        Assert.Equal("00:00:06", hud.Label(hud.Timer, "_timerOne").text);
        Assert.Equal("Time 00:00:06", hud.Label(hud.Bar, "_roundTimeView").text);
        Assert.True(gs.RunUntilState<InRound>(4f));
        EngineHost.Run(3f);
        // Either value is accepted because the exact frame on which InRound began shifts the
        // countdown by up to one second.
        Assert.Contains(hud.Label(hud.Timer, "_timerTwo").text, new[] { "00:00:02", "00:00:03" });
        Assert.True(gs.RunUntilState<EndOfGame>(3.5f));
        Assert.Equal("00:00:00", hud.Label(hud.Timer, "_timerOne").text);
        Assert.Equal("Time 00:00:00", hud.Label(hud.Bar, "_roundTimeView").text);
    }
}
