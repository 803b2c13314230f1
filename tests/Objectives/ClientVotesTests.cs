/*
 * Tests that run the client-side vote UI inside a player's own client process through
 * rig.Net.ActAsClientProcess, then check the effect on the server. Holding a concede button ends
 * the round in the other team's favour. Ticking maps in the voting panel moves the player's single
 * vote. The UI objects are built with EngineHost.Build from within that client process.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// D13/D14 from the client's side: the concede buttons and the map voting panel, each in the voting player's own process
// (where nothing is the server), reach the server's ConcedeVoting / MapVotingServer.
public class ClientVotesTests : EngineTest
{
    private EndOfRound _end;
    private InRound _inRound;

    /// <summary>
    /// Starts a MIVOBEX rig with parked, in-round and end-of-round states, and switches on the
    /// given concede option in the mode info.
    /// </summary>
    private ModeRig Round(string concedeField)
    {
        _end = ModeRig.NewState<EndOfRound>(ModeRig.NewState<ModeRig.Parked>());
        _inRound = ModeRig.NewState<InRound>(_end);
        var rig = ModeRig.Start<GameModeMIVOBEX>(GameMode.Modes.MIVOBEX, new List<State> { ModeRig.NewState<ModeRig.Parked>(), _inRound, _end });
        rig.Info.Set(concedeField, true);
        return rig;
    }

    // The button within the player's reach: a hand held in it for the hold time votes for the player's team.
    private void HoldConcede<TButton>(ModeRig rig, Player player) where TButton : MonoBehaviour
    {
        CollisionDetector detector = null;
        TButton button = null;
        player.Data.BuildInfo = ScriptableObject.CreateInstance<PopupBuildInfo>(); // the player prefab's
        // The button is given a game mode list holding only this mode's info.
        var modes = ScriptableObject.CreateInstance<AllGameModes>().Set("_gameModes", new List<GameModeInfo> { rig.Info });
        rig.Net.ActAsClientProcess(player.OwnerClientId, () =>
        {
            EngineHost.Build(() =>
            {
                var go = new GameObject(typeof(TButton).Name);
                detector = ModeRig.Child(go, "Activation").AddComponent<CollisionDetector>();
                button = go.AddComponent<TButton>().Set("_handsMask", (LayerMask)LayerMask.GetMask("Hands")).Set("_timeToHold", 0.5f)
                    .Set("_animator", go.AddComponent<Animator>()).Set("_activationSlider", ModeRig.Child(go, "Slider").AddComponent<Image>())
                    .Set("_activationCollider", detector).Set("_allModes", modes);
            });
            EngineHost.Step();
            button.SendMessage("InitInteractor"); // raised by the scene when the interactor is initialised
            var hand = ModeRig.Hand(player);
            detector.gameObject.SendMessage("OnTriggerEnter", hand);
            // Forty steps with the hand staying in the activation collider, to cover the 0.5 s
            // hold time.
            for (int i = 0; i < 40; i++)
            {
                EngineHost.Step();
                detector.gameObject.SendMessage("OnTriggerStay", hand);
            }
        });
    }

    [Fact]
    public void HoldingTheConcedeButtonConcedesForTheTeam()
    {
        var rig = Round("_concedeLocal");
        var red = rig.Join(TeamName.Red);
        rig.Join(TeamName.Blue);
        rig.Enter(_inRound);

        // Red holds the button and the round goes to blue: one point for team B, and the round is
        // over.
        HoldConcede<ConcedeButton>(rig, red);

        Assert.Equal((0, 1), (rig.Mode.TeamA.WinningPoints, rig.Mode.TeamB.WinningPoints));
        Assert.Same(_end, rig.Mode.State);
    }

    [Fact]
    public void HoldingTheTeamConcedeButtonConcedesForTheTeam()
    {
        var rig = Round("_concedeTeam");
        rig.Join(TeamName.Red);
        var blue = rig.Join(TeamName.Blue);
        rig.Enter(_inRound);

        // With the team concede option, blue holding its button gives team A the point.
        HoldConcede<TeamConcedeButton>(rig, blue);

        Assert.Equal((1, 0), (rig.Mode.TeamA.WinningPoints, rig.Mode.TeamB.WinningPoints));
        Assert.Same(_end, rig.Mode.State);
    }

    // The voting panel shows the offered maps; ticking one votes for it, ticking another moves the vote.
    [Fact]
    public void TickingAMapInThePanelVotesForItOnTheServer()
    {
        // Eight maps are available, and the panel is expected to offer three of them.
        var rig = ModeRig.Start<GameModeMIVOBEX>(GameMode.Modes.MIVOBEX, new List<State> { ModeRig.NewState<ModeRig.Parked>() }, maps: 8);
        var id = rig.Spawn();
        // A second player is present but does not vote.
        rig.Spawn();
        Transform container = null;
        rig.Net.ActAsClientProcess(id, () =>
        {
            EngineHost.Build(() =>
            {
                var template = EngineHost.CreatePrefab("MapView");
                template.AddComponent<MapView>().Set("_name", ModeRig.Child(template, "Name").AddComponent<TextMeshProUGUI>())
                    .Set("_view", ModeRig.Child(template, "Image").AddComponent<RawImage>()).Set("_toggle", ModeRig.Child(template, "Toggle").AddComponent<Toggle>())
                    .Set("_votesView", ModeRig.Child(template, "Votes").AddComponent<TextMeshProUGUI>());
                var go = new GameObject("MapVoting");
                container = ModeRig.Child(go, "Views").transform;
                go.AddComponent<MapVoting>().Set("_mapViewTemplate", template.GetComponent<MapView>()).Set("_viewsContainer", container)
                    .Set("_shuffleToggle", ModeRig.Child(go, "Shuffle").AddComponent<Toggle>())
                    .Set("_shufflePercent", ModeRig.Child(go, "ShufflePercent").AddComponent<TextMeshProUGUI>());
            });
            Object.FindObjectOfType<MapVoting>().Init(); // raised by the scene when the interactor is initialised
        });
        var views = container.GetComponentsInChildren<MapView>().ToList();
        Assert.Equal(3, views.Select(v => v.Map).Distinct().Count());

        // Reads each view's vote count text, in panel order.
        string[] Votes() => views.Select(v => v.Get<TMP_Text>("_votesView").text).ToArray();

        rig.Net.ActAsClientProcess(id, () => views[0].Toggle.isOn = true);
        Assert.Equal(new[] { "1", "0", "0" }, Votes());
        // Ticking a second map moves the vote: the first view is unticked and its count drops to
        // 0.
        rig.Net.ActAsClientProcess(id, () => views[2].Toggle.isOn = true);

        Assert.False(views[0].Toggle.isOn);
        Assert.Equal(new[] { "0", "0", "1" }, Votes());
        // With the only vote on views[2], that map is the server's pick.
        Assert.Same(views[2].Map, rig.Csi.MapVotingServer.PickedMap);
    }
}
