/*
 * Tests the desktop spectator, the player's spectator mode and camera tools, and the return to the
 * start scene after a disconnect. Each test builds its objects in EngineHost.Build, wiring private
 * fields through Set. Input comes from pressing keys on Keyboard.current, the mouse button, or
 * input action values set in code, followed by stepping frames. Obj places plain objects, and
 * Target builds players whose GoPro and GoProIndicator children sit at fixed local offsets that
 * the follow and snap assertions rely on.
 */
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

public class SpectatorTests : EngineTest
{
    private static GameObject Obj(string name, Vector3 position = default)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        return go;
    }

    /// <summary>
    /// Holds the key down for one frame and releases it the next, so an update sees both the press
    /// and the release.
    /// </summary>
    private static void Release(Key key)
    {
        Keyboard.current[key].SetPressed(true);
        EngineHost.Step();
        Keyboard.current[key].SetPressed(false);
        EngineHost.Step();
    }

    /// <summary>
    /// Builds a player with a GoPro child 1.8 m up and 1 m behind and a GoProIndicator 2 m up. A
    /// player at (3, 0, 0) therefore has its GoPro at (3, 1.8, -1).
    /// </summary>
    private static Player Target(Vector3 position)
    {
        var player = EquipmentScene.Player(Obj("Player", position));
        player.Data.GoPro = Obj("GoPro");
        player.Data.GoPro.transform.SetParent(player.transform, false);
        player.Data.GoPro.transform.localPosition = new Vector3(0, 1.8f, -1f);
        player.Data.GoProIndicator = Obj("GoProIndicator");
        player.Data.GoProIndicator.transform.SetParent(player.transform, false);
        player.Data.GoProIndicator.transform.localPosition = new Vector3(0, 2f, 0);
        return player;
    }

    // The desktop spectator: the nearest player within the snap radius is marked and followed (fish-eye FOV),
    // the right mouse button zooms, the position keys jump to the red/blue starts and the centre once the mode
    // started, the HUD key shows and hides the scoreboard and status bar; free-fly moves with the HMD move input.
    [Fact]
    public void SpectatorFollowsJumpsZoomsAndFlies()
    {
        SpectatorPlayer spectator = null;
        Camera cam = null;
        GameObject indicator = null;
        Player near = null;
        StartArea red = null;
        Scoreboard board = null;
        StatusBar bar = null;
        // An input asset built in code with the XRI HMD map. The test drives its Move action
        // directly.
        var actions = ScriptableObject.CreateInstance<InputActionAsset>();
        var hmd = actions.AddActionMap("XRI HMD");
        foreach (var a in new[] { "Move", "Elevate", "Cam Look", "Sprint" }) hmd.AddAction(a);
        EngineHost.Build(() =>
        {
            // near is 3 m from the spectator at the origin, inside the 5 m snap radius; the second
            // player at (0, 0, 8) is outside it.
            near = Target(new Vector3(3, 0, 0));
            Target(new Vector3(0, 0, 8));
            red = Obj("RedStart", new Vector3(-20, 0, 5)).AddComponent<StartArea>();
            red.Team = TeamName.Red;
            // The red start is turned 90° about y, and the spectator later faces along its right
            // vector after jumping there.
            red.transform.rotation = Quaternion.Euler(0, 90, 0);
            var blue = Obj("BlueStart", new Vector3(20, 0, 5)).AddComponent<StartArea>();
            blue.Team = TeamName.Blue;

            var go = Obj("Spectator");
            var container = Obj("CameraContainer");
            container.transform.SetParent(go.transform);
            cam = container.AddComponent<Camera>();
            var controller = go.AddComponent<SpectatorController>().Set("_actions", actions).Set("_camera", cam).Set("_speed", 5f)
                .Set("_sprintSpeed", 10f).Set("_camLookRotSpeed", 10f);
            var cameraSpectator = go.AddComponent<CameraSpectator>().Set("_cameraContainer", container.transform).Set("_controller", controller);
            var blink = go.AddComponent<Blink>().Set("_topPlane", Obj("Top").AddComponent<RawImage>()).Set("_bottomPlane", Obj("Bottom").AddComponent<RawImage>())
                .Set("_iconImage", Obj("Icon").AddComponent<RawImage>()).Set("_masterSound", new UnityEngine.Audio.AudioMixer());
            // The status bar and scoreboard share one follow object and each has its own hide
            // point.
            var follow = Obj("HudFollow").AddComponent<Smooth_Follow>();
            follow.to = Obj("HudShow").transform;
            var round = Obj("Round").AddComponent<TextMeshPro>();
            round.text = "Round_";
            bar = Obj("StatusBar").AddComponent<StatusBar>().Set("_spectatorMode", true).Set("_follow", follow).Set("_visuals", Obj("BarVisuals"))
                .Set("_roundView", round).Set("_roundTimeView", Obj("RoundTime").AddComponent<TextMeshPro>()).Set("_hidePoint", Obj("BarHide").transform);
            board = Obj("Scoreboard").AddComponent<Scoreboard>().Set("_follow", follow).Set("_hidePoint", Obj("BoardHide").transform)
                .Set("_visuals", Obj("BoardVisuals")).Set("_teamAContainer", Obj("A").transform).Set("_teamBContainer", Obj("B").transform)
                .Set("_teamATotal", Obj("TA").AddComponent<TextMeshPro>()).Set("_teamBTotal", Obj("TB").AddComponent<TextMeshPro>()).Set("_refreshDelay", 1f);
            indicator = Obj("SnapIndicator");
            // Keys: H for the HUD, F to follow, 1 to 3 for positions. The FOV is 30 when zoomed
            // and 120 while following, and the snap indicator sits 0.5 m above a player's
            // GoProIndicator.
            spectator = go.AddComponent<SpectatorPlayer>().Set("_no", go.AddComponent<NetworkObject>()).Set("_spectator", cameraSpectator)
                .Set("_camera", cam).Set("_startScene", "Start").Set("_blink", blink).Set("_statusBar", bar).Set("_scoreboard", board)
                .Set("_hudKey", Key.H).Set("_followKey", Key.F).Set("_pos1Key", Key.Digit1).Set("_pos2Key", Key.Digit2).Set("_pos3Key", Key.Digit3)
                .Set("_zoomDuration", 0.2f).Set("_zoomFOV", 30f).Set("_fishEyeFOV", 120f).Set("_snapRadius", 5f).Set("_snapIndicator", indicator)
                .Set("_snapIndicatorHeightModifier", 0.5f);
        });
        EngineHost.Run(0.1f);
        // After start the camera has no parent. The indicator marks near at height 2.5, its
        // GoProIndicator's 2 m plus the 0.5 modifier.
        Assert.Null(cam.transform.parent);
        Assert.True(indicator.activeSelf);
        Assert.Equal(new Vector3(3, 2.5f, 0), indicator.transform.position);

        // Move (0, 1) for 0.2 s gives the free-flying body a forward z velocity above 0.5.
        hmd.FindAction("Move").SetValue(new Vector2(0, 1));
        EngineHost.Run(0.2f);
        Assert.True(spectator.GetComponent<Rigidbody>().velocity.z > 0.5f);
        hmd.FindAction("Move").SetValue(Vector2.zero);

        // Following uses the 120 FOV, puts the spectator at the GoPro, (3, 1.8, -1), and removes
        // its Rigidbody. When the player moves 1 m, the spectator follows on the next step.
        Release(Key.F);
        EngineHost.Run(0.3f);
        Assert.Equal(120f, cam.fieldOfView);
        Assert.Equal(new Vector3(3, 1.8f, -1f), spectator.transform.position);
        Assert.True(spectator.GetComponent<Rigidbody>() == null);
        near.transform.position = new Vector3(4, 0, 0);
        EngineHost.Step();
        Assert.Equal(new Vector3(4, 1.8f, -1f), spectator.transform.position);

        // F again stops following and the FOV returns to 60. A right-click then zooms to 30 within
        // 0.3 s, longer than the 0.2 s zoom.
        Release(Key.F);
        EngineHost.Run(0.3f);
        Assert.Equal(60f, cam.fieldOfView);
        Mouse.current.rightButton.SetPressed(true);
        EngineHost.Step();
        Mouse.current.rightButton.SetPressed(false);
        EngineHost.Run(0.3f);
        Assert.Equal(30f, cam.fieldOfView);

        // Before OnFirstPreparation the position keys do nothing. After it, 1 and 2 jump 3 m above
        // the red and blue starts, and 3 jumps 3 m above the origin.
        Release(Key.Digit1);
        Assert.Equal(new Vector3(4, 1.8f, -1f), spectator.transform.position);
        spectator.OnFirstPreparation();
        Release(Key.Digit1);
        Assert.Equal(new Vector3(-20, 3, 5), spectator.transform.position);
        Assert.True(Vector3.Distance(red.transform.right, spectator.transform.forward) < 1e-3f);
        Release(Key.Digit2);
        Assert.Equal(new Vector3(20, 3, 5), spectator.transform.position);
        Release(Key.Digit3);
        Assert.Equal(new Vector3(0, 3, 0), spectator.transform.position);

        // The scoreboard starts hidden. H shows both board and bar, and H again hides the board.
        Assert.True(board.Hidden);
        Release(Key.H);
        Assert.False(board.Hidden);
        Assert.False(bar.Hidden);
        Release(Key.H);
        Assert.True(board.Hidden);
    }

    // Spectator mode on the player detaches the camera, zeroes IK and the root constraint, makes the body
    // kinematic and turns input off (and back); the options menu spawns in front of the player and is destroyed beyond
    // 2 m; the GoPro camera spawns in front of the head with the player's culling mask and is brought back when asked
    // again; the debug view toggles.
    [Fact]
    public void SpectatorModeOptionsMenuAndCameraTools()
    {
        Player player = null;
        CameraSpectator mode = null;
        Options_UI options = null;
        GameObject debug = null;
        // Templates for the options menu and the GoPro. The GoPro has a grab interactable and an
        // LckVisibility whose list holds one child camera.
        var menu = EngineHost.CreatePrefab("OptionsMenu");
        var gopro = EngineHost.CreatePrefab("GoPro");
        gopro.AddComponent<UnityEngine.XR.Interaction.Toolkit.XRGrabInteractable>();
        var lckCam = new GameObject("LckCam");
        lckCam.transform.SetParent(gopro.transform);
        gopro.AddComponent<LckVisibility>().Set("_cams", new List<Camera> { lckCam.AddComponent<Camera>() });
        EngineHost.Build(() =>
        {
            new GameObject("InteractionManager").AddComponent<UnityEngine.XR.Interaction.Toolkit.XRInteractionManager>();
            player = EquipmentScene.Player(Obj("Player"));
            // The root collider gets a ParentConstraint so its weight can be checked after
            // entering spectator mode.
            player.Data.rootCollider.Set("_constraint", player.Data.rootCollider.gameObject.AddComponent<UnityEngine.Animations.ParentConstraint>());
            // Puts the head camera 1.7 m up, the height the GoPro spawn position below depends on.
            player.Data.camera.transform.localPosition = new Vector3(0, 1.7f, 0);
            var container = Obj("CameraContainer");
            container.transform.SetParent(player.transform);
            mode = player.gameObject.AddComponent<CameraSpectator>().Set("_data", player.Data).Set("_cameraContainer", container.transform);
            debug = Obj("DebugView");
            options = Obj("OptionsSpot", new Vector3(0, 1.5f, 0.5f)).AddComponent<Options_UI>().Set("_data", player.Data).Set("_optionsTemplate", menu)
                .Set("_goProTemplate", gopro).Set("_debugView", debug).Set("_lckServiceHelperTemplate", EngineHost.CreatePrefab("LckService"));
        });
        EngineHost.Step();

        // True detaches the camera container, zeroes IK position and constraint weights, makes the
        // camera collider a trigger and the body kinematic, and turns input off. False restores IK
        // weight, physics and input.
        mode.UpdateState(true);
        Assert.Null(mode.Get<Transform>("_cameraContainer").parent);
        Assert.Equal(0f, player.Data.VRIK.solver.GetIKPositionWeight());
        Assert.Equal(0f, player.Data.rootCollider.Constraint.weight);
        Assert.True(player.Data.cameraCollider.isTrigger);
        Assert.True(player.Data.Rb.isKinematic);
        Assert.False(player.InputActive);
        mode.UpdateState(false);
        Assert.Equal(1f, player.Data.VRIK.solver.GetIKPositionWeight());
        Assert.False(player.Data.Rb.isKinematic);
        Assert.True(player.InputActive);

        // The menu opens at the options spot. It is found among all transforms by its name prefix,
        // since the call returns nothing.
        options.CreateOptionsMenu();
        var spawned = Object.FindObjectsOfType<Transform>();
        var opened = System.Array.Find(spawned, t => t.name.StartsWith("OptionsMenu")).gameObject;
        Assert.Equal(new Vector3(0, 1.5f, 0.5f), opened.transform.position);
        // Moving only the spot leaves the open menu where it was, so it survives a step.
        options.transform.position = new Vector3(0, 1.5f, 3f);
        EngineHost.Step();
        Assert.True(opened != null);
        // Asking again moves the existing menu to the spot 3 m out, beyond 2 m, and the next step
        // destroys it.
        options.CreateOptionsMenu();
        Assert.Equal(new Vector3(0, 1.5f, 3f), opened.transform.position);
        EngineHost.Step();
        Assert.True(opened == null);

        // The mask set on the player camera is expected on the spawned GoPro camera.
        player.Data.camera.cullingMask = 0b1011;
        options.CreateGoPro();
        EngineHost.Run(0.1f);
        var cam = System.Array.Find(Object.FindObjectsOfType<LckVisibility>(), l => l.gameObject.name.StartsWith("GoPro"));
        // Spawns 0.3 m below the 1.7 m head and 0.5 m ahead, at (0, 1.4, 0.5).
        Assert.True(Vector3.Distance(new Vector3(0, 1.4f, 0.5f), cam.transform.position) < 1e-4f);
        Assert.Equal(0b1011, cam.GetComponentInChildren<Camera>().cullingMask);
        cam.transform.position = new Vector3(9, 9, 9);
        // Asking again brings the same GoPro back to that spot instead of spawning a second one.
        options.CreateGoPro();
        Assert.True(Vector3.Distance(new Vector3(0, 1.4f, 0.5f), cam.transform.position) < 1e-4f);
        Assert.Single(Object.FindObjectsOfType<LckVisibility>());

        // DebugView starts active, so one toggle hides it.
        options.ToggleDebugView();
        Assert.False(debug.activeSelf);
    }

    // The spectator's client dropped by the server (Netcode raises the disconnect callback) goes back to the start scene.
    [Fact]
    public void DisconnectSendsTheSpectatorToTheStartScene()
    {
        // Registers Start with nothing extra to run when it loads.
        EngineHost.RegisterScene("Start", () => { });
        NetworkManager net = null;
        EngineHost.Build(() =>
        {
            var server = Obj("Network");
            net = server.AddComponent<NetworkManager>();
            server.AddComponent<Unity.Netcode.Transports.UTP.UnityTransport>();
            // ModeExit is built with the Start scene name and a new quit event.
            Obj("ModeExit").AddComponent<ModeExit>().Set("_quitEvent", ScriptableObject.CreateInstance<GameEvent>()).Set("_startScene", "Start");
        });
        // Server only. The spectator is spawned as a remote client's player object inside that
        // client's process.
        net.StartServer();
        var transport = net.GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>();
        var id = transport.ConnectRemoteClient();
        // Builds the spectator and spawns it as the player object of client id, then steps one
        // frame so it starts.
        net.ActAsClientProcess(id, () =>
        {
            EngineHost.Build(() =>
            {
                var go = Obj("Spectator");
                var no = go.AddComponent<NetworkObject>();
                var container = Obj("CameraContainer");
                container.transform.SetParent(go.transform);
                var blink = go.AddComponent<Blink>().Set("_topPlane", Obj("Top").AddComponent<RawImage>()).Set("_bottomPlane", Obj("Bottom").AddComponent<RawImage>())
                    .Set("_iconImage", Obj("Icon").AddComponent<RawImage>()).Set("_masterSound", new UnityEngine.Audio.AudioMixer());
                go.AddComponent<SpectatorPlayer>().Set("_no", no).Set("_spectator", go.AddComponent<CameraSpectator>().Set("_cameraContainer", container.transform))
                    .Set("_camera", container.AddComponent<Camera>()).Set("_startScene", "Start").Set("_blink", blink).Set("_snapIndicator", Obj("SnapIndicator"));
            });
            Object.FindObjectOfType<SpectatorPlayer>().GetComponent<NetworkObject>().SpawnAsPlayerObject(id);
            EngineHost.Step();
        });
        Assert.NotEqual("Start", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

        // Disconnecting the client from the transport side raises Netcode's disconnect callback.
        // Within 0.1 s the active scene becomes Start.
        transport.DisconnectRemoteClient(id);
        EngineHost.Run(0.1f);

        Assert.Equal("Start", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }
}
