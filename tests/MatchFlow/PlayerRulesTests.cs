/*
 * Tests that a game mode's player rules reach each player's PlayerModeInfo, and that KOTH and Kill
 * Confirmed bring a killed player back after the mode's revive delay. Settings are written to
 * gs.Info before Boot, or to the mode template through Set. A full match is then started with
 * StartMatch and frames are run, partly as the killed player's client through
 * MatchServer.AsClient.
 */
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace MatchFlow
{
    // Per-mode player rules pushed to the players; KOTH / Kill Confirmed revive after a delay.
    public class PlayerRulesTests : EngineTest
    {
        [Fact]
        public void ModeRulesArePushedOnTeamJoinAndOnLevelLoad()
        {
            var gs = MatchServer.Elm();
            // Set before Boot, so these values are in place from the first push.
            gs.Info.RampingEnabled = false;
            gs.Info.FireRate = 8f;
            gs.Info.InfiniteAmmo = true;
            gs.Boot();
            var a = gs.Join();
            var b = gs.Join();

            // Joining a team pushes the rules to that player only. b, still without a team, stays
            // uninitialised.
            MatchServer.Enter(gs.RedChanger, a);
            Assert.True(a.Network.PlayerModeInfo.Initialized);
            Assert.False(a.Network.PlayerModeInfo.RampingEnabled);
            Assert.Equal(8f, a.Network.PlayerModeInfo.FireRate);
            Assert.True(a.Network.PlayerModeInfo.InfiniteAmmo);
            Assert.False(a.Network.PlayerModeInfo.InfiniteStamina);
            Assert.False(b.Network.PlayerModeInfo.Initialized);

            // Changed after the team join. It shows that entering the mode level pushes the rules
            // again, to both players, with the current values.
            gs.Info.InfiniteStamina = true;
            gs.ToModeLevel(a);
            Assert.True(a.Network.PlayerModeInfo.InfiniteStamina);
            Assert.True(b.Network.PlayerModeInfo.InfiniteStamina);
            // In this ELM setup the revive delay is 0.
            Assert.Equal(0f, b.Network.PlayerModeInfo.ReviveDelay);
        }

        [Fact]
        public void KingOfTheHillRevivesAKilledPlayerAtItsStartAfterTheDelayBrieflyImmortal()
        {
            // Builds a KOTH match with its own round-end and game-end states, listed in the order
            // the match runs through them.
            var gs = new MatchServer(typeof(GameModeKOTH), GameMode.Modes.KOTH, typeof(WaitingForPlayers), typeof(CommonRoomFull),
                typeof(ModeLevelLoaded), typeof(FirstPreparation), typeof(InRound), typeof(EndOfRoundKOTH), typeof(Preparation), typeof(EndOfGameKOTH));
            gs.Info.Template.Set("_capturePointInfo", ScriptableObject.CreateInstance<CapturePointInfo>()).Set("_reviveDelay", 3f);
            var p = gs.StartMatch();
            var b = p[1];
            Assert.Equal(3f, b.Network.PlayerModeInfo.ReviveDelay);
            // Moved away from its start point, so the revive can be seen to teleport it back.
            b.transform.position = new Vector3(7, 0, 7);

            MatchServer.Kill(b, p[0]);
            // 2.5 s into the 3 s delay b is still dead. One more second passes the delay.
            MatchServer.AsClient(b, () => EngineHost.Run(2.5f));
            Assert.False(b.Network.Alive);
            MatchServer.AsClient(b, () => EngineHost.Run(1f));

            Assert.True(b.Network.Alive);
            Assert.True(b.Network.Immortal);
            Assert.True(Vector3.Distance(gs.TeamB.StartArea.StartPoints[0].transform.position, b.transform.position) < 0.01f);
            Assert.IsType<InRound>(gs.Mode.State);
            // Within 20 s the immortality has ended, while the round is still running.
            EngineHost.Run(20f);
            Assert.False(b.Network.Immortal);
        }

        [Fact]
        public void KillConfirmedRevivesAKilledPlayerWithItsMarkerPlugOff()
        {
            var gs = new MatchServer(typeof(GameModeKillConfirmed), GameMode.Modes.KillConfirmed, typeof(WaitingForPlayers), typeof(CommonRoomFull),
                typeof(ModeLevelLoaded), typeof(FirstPreparation), typeof(InRound), typeof(EndOfRoundKillConfirmed), typeof(Preparation), typeof(EndOfGame));
            gs.Info.Template.Set("_reviveDelay", 1f);
            // The tag a death drops, and the marker prefab's barrel, which the plug blocks.
            var csi = gs.Info.Template.Get<ClientServerInteractor>("_clientServerInteractorTemplate");
            var tag = EngineHost.CreatePrefab("PlayerTag");
            tag.AddComponent<NetworkObject>();
            tag.AddComponent<SphereCollider>().isTrigger = true;
            // The tag prefab gets a network object and a trigger collider, and becomes the
            // template the tag spawner uses.
            csi.Get<TagSpawner>("_tokenSpawner").Set("_tagsTemplate", tag.AddComponent<PlayerTag>().Set("_renderer", tag.AddComponent<MeshRenderer>()).Set("_lifetime", 10f));
            var marker = csi.Get<GameObject>("_playerTemplate").GetComponent<PlayerData>().markerTemplate;
            new GameObject("Barrel").AddComponent<Paintball_Barrel>().transform.SetParent(marker.transform);
            var p = gs.StartMatch();
            var b = p[1];
            var barrel = b.Marker.GetComponentInChildren<Paintball_Barrel>();
            // The plug is put on from b's client, and the barrel then reports that it cannot
            // shoot.
            MatchServer.AsClient(b, () => b.Marker.ChangePlugState(true));
            Assert.False(barrel.CanShoot);

            MatchServer.Kill(b, p[0]);
            // 1.1 s is just past the 1 s revive delay. The barrel can shoot again afterwards, so
            // the revive has taken the plug off.
            MatchServer.AsClient(b, () => EngineHost.Run(1.1f));

            Assert.True(b.Network.Alive);
            Assert.True(b.Network.Immortal);
            Assert.True(barrel.CanShoot);
        }
    }
}
