/*
 * Covers what happens when ModeFinisher.Finish ends a match. The first test checks that a reload
 * keeps the room open, recreates the mode in WaitingForPlayers and kicks the player that does not
 * report the reload. The second test checks that Finish makes the room quit unless it is
 * persistent or has players, an up-to-date version and reloads left. The tests count quits,
 * restarts, reloads and kicks through events.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using UnityEngine;
using Xunit;

namespace MatchFlow
{
    // The match finishes: the mode reloads in the same room, or the room quits.
    public class ModeFinisherTests : EngineTest
    {
        [Fact]
        public void FinishReloadsTheModeInTheSameRoomAndKicksPlayersThatDoNotReportTheReload()
        {
            var gs = MatchServer.Elm();
            var p = gs.StartMatch();
            var old = gs.Mode;
            var kicked = new List<NetworkPlayer>();
            gs.Csi.PlayerKicked += kicked.Add;
            int restarts = 0, finished = 0;
            gs.RestartEvent.EventHappened += _ => restarts++;
            gs.Finisher.ReloadFinished += () => finished++;

            // Finish sets inTransition. After the 1 second reload delay a restart event is
            // expected, and only p[0] then reports its restart level loaded.
            gs.Finisher.Finish();
            Assert.True(gs.Options.CustomOptions.AsBool("inTransition"));
            EngineHost.Run(1.2f);
            Assert.True(restarts > 0);
            MatchServer.AsClient(p[0], () => p[0].Network.UpdateRestartLevelLoaded(true));
            EngineHost.Run(2.5f);
            // 2.5 seconds after p[0]'s report, nobody has been kicked yet and the old mode still
            // exists.
            Assert.Empty(kicked);
            Assert.True(old != null);

            Assert.True(EngineHost.RunUntil(() => old == null, 1f));
            // Within the next second the old mode is destroyed and only p[1], which never
            // reported, has been kicked.
            Assert.Equal(new[] { p[1].Network }, kicked);
            Assert.True(EngineHost.RunUntil(() => finished == 1, 8f));
            Assert.IsType<WaitingForPlayers>(gs.Game.GameMode.State);
            Assert.False(gs.Server.RoomClosed);
            Assert.False(gs.Options.CustomOptions.AsBool("inTransition"));
        }

        [Fact]
        public void TheRoomQuitsUnlessItIsPersistentOrHasPlayersAnUpToDateVersionAndReloadsLeft()
        {
            var gs = MatchServer.Elm();
            var p = gs.StartMatch();
            int quits = 0, reloads = 0;
            gs.QuitEvent.EventHappened += _ => quits++;
            gs.Finisher.ReloadStarted += () => reloads++;
            var version = gs.ServerGo.GetComponent<GameVersionValidator>();

            // An out-of-date version makes Finish quit at once, without a reload.
            version.UpToDate = false;
            gs.Finisher.Finish();
            EngineHost.Run(0.1f);
            Assert.Equal((1, 0), (quits, reloads));

            version.UpToDate = true;
            // Even with the version up to date, a reloads limit of 0 still makes the room quit.
            Mst.Args.Set(Mst.Args.Names.RoomReloadsLimit, 0);
            gs.Finisher.Finish();
            EngineHost.Run(0.1f);
            Assert.Equal((2, 0), (quits, reloads));

            // A limit of -1 clears the reloads limit, but with p[1] gone the room still quits
            // after the delay.
            Mst.Args.Set(Mst.Args.Names.RoomReloadsLimit, -1);
            gs.Leave(p[1]);
            gs.Finisher.Finish();
            EngineHost.Run(1.1f);
            Assert.Equal((3, 0), (quits, reloads));

            // A persistent room reloads instead of quitting, even with a single player.
            Mst.Args.Set(Mst.Args.Names.RoomPersistent, true);
            gs.Finisher.Finish();
            EngineHost.Run(1.1f);
            Assert.Equal((3, 1), (quits, reloads));
        }
    }
}
