/*
 * Tests that the settings menu, the player, audio toggles and height calibration write their
 * values to PlayerPrefs and read them back. Each test builds its objects in EngineHost.Build,
 * wiring private fields through Set. It then advances time with EngineHost.Run or Step and checks
 * the saved keys, the engine state or the widgets of a second build. The reload tests destroy the
 * first objects and build new ones, so the second build sees only what was saved. The audio reload
 * test also reuses one AudioMixer across both builds.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;
using Xunit;

public class SettingsTests : EngineTest
{
    /// <summary>
    /// The start state is set with SetIsOnWithoutNotify, so it raises no onValueChanged.
    /// </summary>
    private static Toggle NewToggle(GameObject parent, string name, bool on = false)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        var toggle = go.AddComponent<Toggle>();
        toggle.SetIsOnWithoutNotify(on);
        return toggle;
    }

    /// <summary>
    /// Holds one built menu's widgets and components so a test can drive them and compare a second
    /// build with the first.
    /// </summary>
    private class Menu
    {
        public PlayerOptions Options;
        public InteractionSettings Interaction;
        public VideoSettings Video;
        public Toggle L, R, B, Sprint, Head, Sticky;
        public Button Minus, Plus;
        public List<Toggle> Fidelity = new List<Toggle>(), Fps = new List<Toggle>();
    }

    // The settings menu: locomotion toggles, grab toggle and angle buttons, video toggles.
    private static Menu BuildMenu()
    {
        var m = new Menu();
        EngineHost.Build(() =>
        {
            var go = new GameObject("Settings");
            // Only Right starts on. The first test still expects Both on after building, so that
            // state is not set here.
            m.L = NewToggle(go, "Left"); m.R = NewToggle(go, "Right", true); m.B = NewToggle(go, "Both");
            m.Sprint = NewToggle(go, "AutoSprint"); m.Head = NewToggle(go, "Head");
            m.Options = go.AddComponent<PlayerOptions>().Set("_l", m.L).Set("_r", m.R).Set("_b", m.B)
                .Set("_autoSprint", m.Sprint).Set("_headDirection", m.Head);
            m.Sticky = NewToggle(go, "Sticky");
            m.Minus = new GameObject("Minus").AddComponent<Button>();
            m.Plus = new GameObject("Plus").AddComponent<Button>();
            // The grip angle moves in steps of 5 within -10..10, and its current value is written
            // to the TextMeshPro view.
            m.Interaction = go.AddComponent<InteractionSettings>().Set("_sticky", m.Sticky).Set("_gripAngleMinus", m.Minus)
                .Set("_gripAnglePlus", m.Plus).Set("_gripAngleView", go.AddComponent<TextMeshPro>()).Set("_gripAngleStep", 5)
                .Set("_gripMinMax", new Vector2Int(-10, 10));
            // The limiter targets 72, which the first test reads from Application.targetFrameRate
            // before anything changes.
            go.AddComponent<FPSLimiter>().Set("_targetFrameRate", 72);
            m.Video = go.AddComponent<VideoSettings>();
            // Quality levels 1 and 3 and frame rates 72 and 90 each get one toggle. In both lists
            // the second toggle is the one a reload should turn on.
            foreach (var level in new[] { 1, 3 }) { var t = NewToggle(go, "Q" + level); m.Fidelity.Add(t); m.Video.FidelityToggles.Add(new VideoSettings.SettingToggle { Toggle = t, Value = level }); }
            foreach (var fps in new[] { 72, 90 }) { var t = NewToggle(go, "F" + fps); m.Fps.Add(t); m.Video.FPSToggles.Add(new VideoSettings.SettingToggle { Toggle = t, Value = fps }); }
        });
        // Runs 0.1 s so the components' start-up code has run before the menu is returned.
        EngineHost.Run(0.1f);
        return m;
    }

    // Options changed in the menu are saved by key and shown again by a fresh menu: hand, auto sprint, head
    // direction, sticky grab, grip angle (within its range), quality and FPS.
    [Fact]
    public void MenuSavesAndReloadsOptions()
    {
        var m = BuildMenu();
        Assert.Equal(72, Application.targetFrameRate);
        Assert.True(m.B.isOn);
        // Turning Both off and Left on selects the left hand alone; the saved keys become
        // LeftHandDominant 1 and UseAmbiInput 0.
        m.B.isOn = false;
        m.L.isOn = true;
        m.Sprint.isOn = true;
        m.Head.isOn = true;
        m.Sticky.isOn = true;
        // Four Plus clicks of 5 reach the upper bound 10 from any start within -10..10. The single
        // Minus therefore always lands on 5, the AttachAngle asserted below.
        for (int i = 0; i < 4; i++) m.Plus.onClick.Invoke();
        m.Minus.onClick.Invoke();
        // Called directly rather than through the toggles. They set the quality level and frame
        // rate checked next.
        m.Video.ChangeFidelity(3);
        m.Video.ChangeFPS(90);
        Assert.Equal(3, QualitySettings.GetQualityLevel());
        Assert.Equal(90, Application.targetFrameRate);
        Assert.Equal(1, PlayerPrefs.GetInt("LeftHandDominant"));
        Assert.Equal(0, PlayerPrefs.GetInt("UseAmbiInput"));
        Assert.Equal(5, PlayerPrefs.GetInt("AttachAngle"));
        // Destroying the menu and stepping one frame removes it before the second menu is built.
        Object.Destroy(m.Options.gameObject);
        EngineHost.Step();

        var again = BuildMenu();
        Assert.True(again.L.isOn);
        Assert.False(again.R.isOn);
        Assert.False(again.B.isOn);
        Assert.True(again.Sprint.isOn);
        Assert.True(again.Head.isOn);
        Assert.True(again.Sticky.isOn);
        // The grip view of the new menu shows the saved angle as plain text.
        Assert.Equal("5", again.Interaction.Get<TMP_Text>("_gripAngleView").text);
        // Saved quality 3 and 90 fps are the second toggle of each pair, so only those come back
        // on.
        Assert.Equal(new[] { false, true }, again.Fidelity.ConvertAll(t => t.isOn));
        Assert.Equal(new[] { false, true }, again.Fps.ConvertAll(t => t.isOn));
    }

    // The local player loads the saved locomotion hand, head direction, height and its hands' grip angle and grab mode.
    [Fact]
    public void PlayerLoadsSavedSettings()
    {
        // All values are saved under their GeneralSettings keys before the player exists, so
        // LoadSettings reads them.
        DataSerializer.Save(GeneralSettings.LeftHandDominant, 1);
        DataSerializer.Save(GeneralSettings.UseAmbiInput, 0);
        DataSerializer.Save(GeneralSettings.UseHeadDirection, 1);
        DataSerializer.Save(GeneralSettings.PlayerHeight, 1.9f);
        DataSerializer.Save(GeneralSettings.AttachAngle, 25);
        DataSerializer.Save(GeneralSettings.GrabMode, true);
        // Starts the host, then builds player 0 with a callback that adds a left HandController,
        // its attach transform and an XRDirectInteractor to assert on.
        RewardsScene.Host();
        HandController hand = null;
        var player = RewardsScene.Player(0, "x", d =>
        {
            d.ColorsSub = ScriptableObject.CreateInstance<Subscription>();
            hand = d.leftHandController.AddComponent<HandController>().Set("_attach", new GameObject("Attach").transform);
            hand._interactor = d.leftHandController.AddComponent<XRDirectInteractor>();
        });

        // LoadSettings is called explicitly. GrabMode true should make the interactor's select
        // trigger Sticky, and AttachAngle 25 should land in the hand's _attachAngle.
        player.LoadSettings();
        Assert.True(player.leftHandDominant);
        Assert.False(player.useAmbiInput);
        Assert.True(player.useHeadDirection);
        Assert.Equal(1.9f, player.playerHeight);
        Assert.Equal(25, hand.Get<int>("_attachAngle"));
        Assert.Equal(XRBaseControllerInteractor.InputTriggerType.Sticky, hand._interactor.selectActionTrigger);
    }

    // An audio toggle sets its mixer level and saves it; after a restart the saved level is set again (after 1+1 s).
    [Fact]
    public void AudioTogglesSetMixerAndReload()
    {
        // One mixer is shared by both builds.
        var mixer = new AudioMixer();
        // Builds master, music and SFX settings on one object and hands back only the music Off
        // toggle.
        AudioPrefs Build(out Toggle musicOff)
        {
            AudioPrefs prefs = null;
            Toggle off = null;
            EngineHost.Build(() =>
            {
                var go = new GameObject("Audio");
                // Each channel gets an On toggle, started on with level 0, and an Off toggle with
                // level -80.
                AudioPrefs.Settings Settings(GeneralSettings type, out Toggle mute)
                {
                    var s = new AudioPrefs.Settings { SettingsType = type };
                    s.Toggles.Add(new AudioPrefs.SettingToggle { Toggle = NewToggle(go, type + "On", true), Value = 0 });
                    s.Toggles.Add(new AudioPrefs.SettingToggle { Toggle = mute = NewToggle(go, type + "Off"), Value = -80 });
                    return s;
                }
                prefs = go.AddComponent<AudioPrefs>().Set("_mixer", mixer).Set("_masterSettings", Settings(GeneralSettings.MasterLvl, out _))
                    .Set("_musicSettings", Settings(GeneralSettings.MusicLvl, out off)).Set("_sfxSettings", Settings(GeneralSettings.SFXLvl, out _));
            });
            musicOff = off;
            return prefs;
        }
        var audio = Build(out var mute);
        // Runs 2.1 s so the start-up delay has passed before the toggle changes.
        EngineHost.Run(2.1f);
        // Turning music Off sets MusicVolume to -80 and saves MusicLvl. Master was never changed,
        // so MasterLvl stays unsaved.
        mute.isOn = true;
        Assert.True(mixer.GetFloat("MusicVolume", out var music) && music == -80f);
        Assert.Equal(-80, PlayerPrefs.GetInt("MusicLvl"));
        Assert.False(PlayerPrefs.HasKey("MasterLvl"));

        Object.Destroy(audio.gameObject);
        // The mixer is set back to 0, so only reloading from PlayerPrefs can bring it to -80
        // again.
        mixer.SetFloat("MusicVolume", 0f);
        Build(out mute);
        // At 1.5 s the saved level has not been applied yet, so Off is still off. After one more
        // second it is on and the mixer reads -80.
        EngineHost.Run(1.5f);
        Assert.False(mute.isOn);
        EngineHost.Run(1f);
        Assert.True(mute.isOn);
        Assert.True(mixer.GetFloat("MusicVolume", out music) && music == -80f);
    }

    // Height calibration: manual changes are clamped; looking at the target for the duration saves the height
    // and leaves the boot scene for the start scene.
    [Fact]
    public void HeightCalibrationSavesAndLeavesBoot()
    {
        var started = false;
        // Loading Lobby only sets started, which shows when Boot leaves.
        EngineHost.RegisterScene("Lobby", () => started = true);
        HeightCalculator calc = null;
        Toggle manual = null;
        GameObject target = null;
        EngineHost.Build(() =>
        {
            var cam = new GameObject("Camera") { tag = "MainCamera" };
            // The camera and the target both sit at height 1.7, with the target 3 m ahead along z,
            // so the camera's forward ray reaches it once it is active.
            cam.transform.position = new Vector3(0, 1.7f, 0);
            cam.AddComponent<Camera>();
            // Layer 5 is the one bit in the calculator's _layerMask, 1 << 5.
            target = new GameObject("Target") { layer = 5 };
            target.transform.position = new Vector3(0, 1.7f, 3f);
            target.AddComponent<BoxCollider>().size = Vector3.one;
            // Inactive at first, so the opening 1.5 s run cannot save a height by looking at it.
            target.SetActive(false);
            var go = new GameObject("Boot");
            var blink = go.AddComponent<Blink>().Set("_topPlane", go.AddComponent<RawImage>()).Set("_bottomPlane", new GameObject("B").AddComponent<RawImage>())
                .Set("_iconImage", new GameObject("I").AddComponent<RawImage>()).Set("_masterSound", new AudioMixer());
            // Boot waits 0.5 s before loading Lobby.
            var boot = go.AddComponent<Boot>().Set("_startScene", "Lobby").Set("_waitingTime", 0.5f).Set("_blink", blink);
            manual = NewToggle(go, "Manual");
            // Heights are kept within 1.2..2.2 m, and a look at the target must last 1 s to count.
            calc = go.AddComponent<HeightCalculator>().Set("_boot", boot).Set("_progress", go.AddComponent<Image>()).Set("_duration", 1f)
                .Set("_view", go.AddComponent<TextMeshPro>()).Set("_layerMask", (LayerMask)(1 << 5)).Set("_heightFaultMeters", 0.1f)
                .Set("_manualToggle", manual).Set("_manualRoot", new GameObject("ManualRoot"))
                .Set("_minMaxPlayerHeight", new Vector2(1.2f, 2.2f));
        });
        EngineHost.Run(1.5f);
        Assert.False(PlayerPrefs.HasKey("PlayerHeight"));

        manual.isOn = true;
        // Adding 5 m clamps at the 2.2 m maximum, shown as 220 cm. The -0.4 step then gives the
        // 1.8 m saved below.
        calc.ChangeHeight(5f);
        Assert.Equal("7' 3\" (220 cm)", calc.Get<TMP_Text>("_view").text);
        calc.ChangeHeight(-0.4f);
        target.SetActive(true);
        // 1.2 s covers the 1 s look, so the height is saved. Boot still has its 0.5 s wait, so
        // Lobby loads only during the next 0.6 s.
        EngineHost.Run(1.2f);
        Assert.Equal(1.8f, PlayerPrefs.GetFloat("PlayerHeight"), 3);
        Assert.False(started);
        EngineHost.Run(0.6f);
        Assert.True(started);
    }
}
