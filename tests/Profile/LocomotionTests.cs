/*
 * Builds an offline player with a configured mover, stamina and input actions, then drives it by
 * setting action values and stepping the engine. Rig assembles everything inside EngineHost.Build
 * and lets a test add extra components through a callback before the first step. It then marks the
 * player as grounded by sending trigger messages to the clearance check. Each test changes inputs
 * or head height, runs a span of time, and reads mover flags, the rigidbody velocity or stamina
 * values. Press holds an action for exactly one frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class LocomotionTests : EngineTest
{
    // The offline lobby player (EquipmentScene's prefab) with its stamina bar, the actions the mover reads and a
    // ground under its clearance check.
    internal class Rig
    {
        /// <summary>
        /// Player is the lobby player built by EquipmentScene. Mover and Actions are taken from its
        /// data, so the values set here change the components the player uses.
        /// </summary>
        public Player Player;
        public PlayerMover Mover;
        public Stamina Stamina;
        public InputActionAsset Actions;
        public Collider Ground;
        /// <summary>
        /// Finds an action by map and name in the player's asset. The constructor adds the names
        /// the tests press that the player's asset lacks.
        /// </summary>
        public InputAction Action(string map, string name) => Actions.FindActionMap(map).FindAction(name);

        /// <summary>
        /// `extra` runs inside the same Build block after everything else, so any components it
        /// adds exist before the first engine step.
        /// </summary>
        public Rig(System.Action<Rig> extra = null)
        {
            EngineHost.Build(() =>
            {
                Player = EquipmentScene.Player(new GameObject("Player"));
                var data = Player.Data;
                Actions = data.Actions;
                // Sprint and Jump are added to both hand maps, so a jump can come from either
                // hand, as the left-hand press in the first test shows.
                foreach (var map in new[] { "XRI LeftHand", "XRI RightHand" }) { Actions.FindActionMap(map).AddAction("Sprint"); Actions.FindActionMap(map).AddAction("Jump"); }
                Actions.FindActionMap("XRI HMD").AddAction("Crouch");
                Actions.FindActionMap("XRI HMD").AddAction("Cam Look");
                // Player height, reference height and the height divisor are all 1.8, so the
                // mover's tuning values apply to this player as written.
                Player.playerHeight = 1.8f;
                Player.MinMaxPlayerHeight = new Vector2(1f, 2.5f);
                Player.MinMaxModelSize = new Vector2(1f, 2.5f);
                Player.heightCoefDenominator = 1.8f;
                Mover = data.Mover;
                // With locomotionSpeed 3, the jog multiplier of 1.5 and the sprint multiplier of 2
                // give the 4.5 and 6 m/s the first test expects.
                Mover.locomotionSpeed = 3f; Mover.referencePlayerHeight = 1.8f; Mover.locomotionLerpSpeed = 20f;
                Mover.walkDirectionLerpSpeed = 20f; Mover.brakeLerpSpeed = 20f; Mover.jumpForce = 4f; Mover.jumpCooldown = 0.3f;
                Mover.sprintMultiplier = 2f; Mover.jogMultiplier = 1.5f; Mover.slideDuration = 0.5f; Mover.slidePunchForce = 2f;
                Mover.slideHeightBase = 0.6f; Mover.crouchHeightBase = 0.5f; Mover.sprintDeltaBase = 0.2f; Mover.jumpHeightBase = 1.2f;
                Mover.vaultTime = 0.2f;
                // The head starts at 1.7 m. Tests lower this camera to trigger crouching and
                // sliding.
                data.camera.transform.localPosition = new Vector3(0, 1.7f, 0);
                // Every hand under the constraints starts at 1 m, well below the 1.7 m head, which
                // the first test counts as arms held low.
                foreach (Transform hand in data.constraints.transform) hand.localPosition = new Vector3(0, 1f, 0);
                var bar = new GameObject("StaminaBar");
                bar.transform.SetParent(Player.transform);
                // The stamina bar is a Bar3D whose follow, bone, show and hide points are
                // throwaway objects. Only its presence as the stamina view matters to the tests.
                var container = new GameObject("Container").AddComponent<StaminaBarContainer>();
                var view = bar.AddComponent<Bar3D>().Set("_bone", new GameObject("Bone").transform).Set("_follow", bar.AddComponent<Smooth_Follow>())
                    .Set("_visuals", new GameObject("Visuals")).Set("_container", container).Set("_valueLerpSpeed", 1f)
                    .Set("_showPoint", new GameObject("Show").transform).Set("_hidePoint", new GameObject("Hide").transform);
                // Max 100, jump 40, slide 20, hit 10 and a 1 s regen delay. The stamina tests
                // trace these numbers exactly.
                Stamina = Player.gameObject.AddComponent<Stamina>().Set("_player", Player.Network).Set("_useStamina", true)
                    .Set("_maxStamina", 100f).Set("_jumpCost", 40f).Set("_slideCost", 20f).Set("_hitCost", 10f).Set("_regenDelay", 1f)
                    .Set("_staminaView", view).Set("_visibilityThresholdPercent", 90f).Set("_percentWithoutConstraints", 50f)
                    .Set("_staminaIncreaseCoef", 1f).Set("_staminaDeviation", 1f);
                // The ground sits on layer 9 and the clearance check's mask covers only layer 9,
                // so this collider is the one it accepts as ground.
                data.ClearenceCheck.layerMask = 1 << 9;
                var ground = new GameObject("Ground") { layer = 9 };
                Ground = ground.AddComponent<BoxCollider>();
                extra?.Invoke(this);
            });
            // One step lets the components start before the player is marked as grounded.
            EngineHost.Step();
            // The rig starts grounded, since jumping and sliding need ground contact.
            Stand(true);
        }

        /// <summary>
        /// Fakes ground contact by sending the clearance check's trigger messages with the ground
        /// collider. OnTriggerStay marks it grounded and OnTriggerExit marks it airborne.
        /// </summary>
        public void Stand(bool grounded) => Player.Data.ClearenceCheck.gameObject.SendMessage(grounded ? "OnTriggerStay" : "OnTriggerExit", Ground);

        /// <summary>
        /// Holds the action at 1 for exactly one step, then sets it back to 0 without stepping. The
        /// next Step or Run sees it released, so each call counts as a single press.
        /// </summary>
        public void Press(InputAction action)
        {
            action.SetValue(1f);
            EngineHost.Step();
            action.SetValue(0f);
        }
    }

    // The stick moves the player along the primary hand at jog speed with the arms low, sprint speed with the sprint
    // button; a jump costs stamina; at 0 stamina jumps are blocked until the regen delay has passed; a low head crouches.
    [Fact]
    public void MoverJogsSprintsJumpsAndCrouches()
    {
        var rig = new Rig();
        var velocity = rig.Player.Data.Rb;
        // Full forward on the right stick.
        rig.Action("XRI RightHand", "Move").SetValue(new Vector2(0, 1));
        EngineHost.Run(1f);
        Assert.True(rig.Mover.Get<bool>("isMoving") && rig.Mover.Get<bool>("isJogging") && !rig.Mover.Get<bool>("isSprinting"));
        // One second lets the lerp reach the 4.5 m/s jog speed, checked to one decimal place.
        Assert.Equal(4.5f, velocity.velocity.z, 1);

        rig.Action("XRI RightHand", "Sprint").SetValue(1f);
        EngineHost.Run(1f);
        Assert.True(rig.Mover.Get<bool>("isSprinting"));
        // Sprinting reaches 3 × 2 = 6 m/s.
        Assert.Equal(6f, velocity.velocity.z, 1);
        rig.Action("XRI RightHand", "Sprint").SetValue(0f);
        // Releasing both inputs brakes the player to a stop within 0.5 s at brake lerp speed 20.
        rig.Action("XRI RightHand", "Move").SetValue(Vector2.zero);
        EngineHost.Run(0.5f);
        Assert.Equal(0f, velocity.velocity.z, 1);
        // A second of sprinting left stamina at its full 100.
        Assert.Equal(100f, rig.Stamina.Value);

        rig.Press(rig.Action("XRI RightHand", "Jump"));
        Assert.True(rig.Mover.Get<bool>("isJumping"));
        Assert.Equal(4f, velocity.velocity.y, 3);
        // One jump sets an upward velocity equal to jumpForce 4 and takes 40 stamina: 100 → 60.
        Assert.Equal(60f, rig.Stamina.Value, 3);
        EngineHost.Run(0.4f);
        // Each 0.4 s wait exceeds the 0.3 s jump cooldown. The second jump (left hand) leaves 20,
        // and the third, needing 40, leaves 0 and starts the regen delay.
        rig.Press(rig.Action("XRI LeftHand", "Jump"));
        EngineHost.Run(0.4f);
        rig.Press(rig.Action("XRI RightHand", "Jump"));
        Assert.Equal(0f, rig.Stamina.Value);
        Assert.True(rig.Stamina.RegenDelayActive);
        EngineHost.Run(0.4f);
        // Velocity is cleared so a blocked jump shows as zero vertical speed rather than leftover
        // motion.
        velocity.velocity = Vector3.zero;
        rig.Press(rig.Action("XRI RightHand", "Jump"));
        // 0.4 s into the 1 s regen delay, with stamina at 0, the jump does nothing.
        Assert.False(rig.Mover.Get<bool>("isJumping"));
        Assert.Equal(0f, velocity.velocity.y);
        // This wait passes the regen delay, so stamina refills above 0 and the next press jumps
        // again.
        EngineHost.Run(1f);
        Assert.False(rig.Stamina.RegenDelayActive);
        Assert.True(rig.Stamina.Value > 0f);
        rig.Press(rig.Action("XRI RightHand", "Jump"));
        Assert.True(rig.Mover.Get<bool>("isJumping"));

        EngineHost.Run(0.5f);
        // Dropping the head from 1.7 to 0.8 m makes the mover crouch, and a jump press while
        // crouched is ignored.
        rig.Player.Data.camera.transform.localPosition = new Vector3(0, 0.8f, 0);
        EngineHost.Step();
        Assert.True(rig.Mover.Get<bool>("isCrouching"));
        rig.Press(rig.Action("XRI RightHand", "Jump"));
        Assert.False(rig.Mover.Get<bool>("isJumping"));
    }

    // Sprinting fast then dropping the head below slide height slides (cost, locomotion off for its duration);
    // in the air there is no jog or sprint.
    [Fact]
    public void SprintThenDuckSlides()
    {
        var rig = new Rig();
        rig.Action("XRI RightHand", "Move").SetValue(new Vector2(0, 1));
        rig.Action("XRI RightHand", "Sprint").SetValue(1f);
        // 1.5 s of sprinting builds up speed before the duck.
        EngineHost.Run(1.5f);
        var before = rig.Stamina.Value;
        // The head drops from 1.7 to 1.0 m in a single step while sprinting.
        rig.Player.Data.camera.transform.localPosition = new Vector3(0, 1f, 0);
        EngineHost.Step();
        Assert.True(rig.Mover.Get<bool>("isSliding"));
        Assert.False(rig.Mover.Get<bool>("allowLocomotion"));
        // The slide takes at least the 20-point slide cost; 0.01 absorbs float error.
        Assert.True(rig.Stamina.Value <= before - 20f + 0.01f);
        // 0.6 s outlasts the 0.5 s slide duration, so the slide ends and locomotion is allowed
        // again.
        EngineHost.Run(0.6f);
        Assert.False(rig.Mover.Get<bool>("isSliding"));
        Assert.True(rig.Mover.Get<bool>("allowLocomotion"));

        // Marking the player airborne turns off both canJog and canSprint.
        rig.Stand(false);
        EngineHost.Step();
        Assert.False(rig.Mover.Get<bool>("canJog"));
        Assert.False(rig.Mover.Get<bool>("canSprint"));
    }

    // Stamina: hits cost stamina; infinite stamina (online, from the mode) keeps it full; perks change the max
    // (add, multiply, cancel), an exclusive perk cannot stack and a perk that is not active cannot be cancelled.
    [Fact]
    public void StaminaCostsInfiniteModeAndPerks()
    {
        PerkSystem perks = null;
        // The additive perk is exclusive, so it cannot be applied a second time while active. The
        // multiplier perk has no such restriction.
        var add = ScriptableObject.CreateInstance<StatChangePerk>().Set("_operation", Operation.Addition).Set("_value", 50f).Set("_exclusive", true);
        var mul = ScriptableObject.CreateInstance<StatChangePerk>().Set("_operation", Operation.Multiplication).Set("_value", 2f);
        // The additive perk starts in the active list and takes effect on the next step.
        var rig = new Rig(r => perks = r.Player.gameObject.AddComponent<PerkSystem>().Set("_target", r.Player).Set("_activePerks", new List<Perk> { add }));
        EngineHost.Step();
        // 100 + 50 = 150. The multiplier then doubles it to 300.
        Assert.Equal(150f, rig.Stamina.MaxValue);
        perks.ApplyPerk(mul);
        Assert.Equal(300f, rig.Stamina.MaxValue);
        // Applying the exclusive perk again while it is active throws.
        Assert.Throws<System.ArgumentException>(() => perks.ApplyPerk(add));
        // Cancelling both perks in reverse order brings the max back to the base 100. Cancelling a
        // perk that is no longer active throws.
        perks.CancelPerk(mul);
        perks.CancelPerk(add);
        Assert.Equal(100f, rig.Stamina.MaxValue);
        Assert.Throws<System.ArgumentException>(() => perks.CancelPerk(add));

        var before = rig.Stamina.Value;
        // One hit costs exactly the 10-point hit cost.
        rig.Stamina.HandleHit();
        Assert.Equal(before - 10f, rig.Stamina.Value);

        // Hosting puts the player online, where the mode info's InfiniteStamina applies.
        RewardsScene.Host();
        rig.Player.Network.UpdatePlayerModeInfo(new PlayerGameModeInfo { InfiniteStamina = true });
        // With infinite stamina the update sets stamina back to the full 100, even though the hit
        // had lowered it.
        rig.Stamina.ChangeValue(false, true, false, false, false);
        Assert.Equal(100f, rig.Stamina.Value);
    }

    // A detected ledge under the hand lifts the player onto it on jump; falling below the threshold brings the
    // player back to a saved safe position.
    [Fact]
    public void VaultAndFallSaver()
    {
        VaultAssist vault = null;
        FallSaver saver = null;
        var rig = new Rig(r =>
        {
            var hand = new GameObject("VaultHand");
            hand.transform.SetParent(r.Player.transform);
            // The hand is 1.2 m up and 0.5 m ahead of the player, so it points at the ledge.
            hand.transform.position = new Vector3(0, 1.2f, 0.5f);
            vault = hand.AddComponent<VaultAssist>();
            vault.mover = r.Mover; vault.detectAngle = 30; vault.detectDistance = 1f; vault.ignoreRaycast = 1 << 10; vault.offsetUp = 0.3f;
            var ledge = new GameObject("Ledge") { layer = 10 };
            // The ledge is a 1 m box centred at y 0.5, so its top face is at 1.0 m, half a metre
            // in front.
            ledge.transform.position = new Vector3(0, 0.5f, 0.5f);
            ledge.AddComponent<BoxCollider>().size = new Vector3(1, 1, 1);
            // Saves a position every 0.1 s into a three-entry list, and treats falling below y −5
            // as a fall.
            saver = r.Player.gameObject.AddComponent<FallSaver>().Set("_data", r.Player.Data).Set("_posSaveDelay", 0.1f)
                .Set("_posListCount", 3).Set("_yThreshold", -5f);
        });
        // 0.1 s is enough for the hand to detect the ledge.
        EngineHost.Run(0.1f);
        Assert.True(vault.vaultDetected);
        // The jump starts the vault, during which the rigidbody is kinematic.
        rig.Press(rig.Action("XRI RightHand", "Jump"));
        Assert.True(rig.Player.Data.Rb.isKinematic);
        // After 0.3 s, longer than the 0.2 s vault time, physics is back, the player stands at 1.5
        // m, and detection is cleared.
        EngineHost.Run(0.3f);
        Assert.False(rig.Player.Data.Rb.isKinematic);
        Assert.Equal(1.5f, rig.Player.transform.position.y, 1);
        Assert.False(vault.vaultDetected);

        // The player stays at (2, 0, 0) for 0.5 s, so saves at the 0.1 s delay record that spot.
        rig.Player.transform.position = new Vector3(2, 0, 0);
        EngineHost.Run(0.5f);
        // Dropping to y −10, below the −5 threshold, returns the player to the saved (2, 0, 0)
        // within 0.2 s.
        rig.Player.transform.position = new Vector3(2, -10f, 3);
        EngineHost.Run(0.2f);
        Assert.Equal(new Vector3(2, 0, 0), rig.Player.transform.position);
    }

    // Desktop emulation: with keyboard input on, the HMD move keys move the player, crouch lowers the head, H
    // switches it off.
    [Fact]
    public void KeyboardEmulationMovesAndCrouches()
    {
        KeyboardInput keyboard = null;
        var rig = new Rig(r =>
        {
            // Preferences with keyboard input on. Together with _activateOnStart, this switches
            // emulation on as soon as the component starts.
            var prefs = ScriptableObject.CreateInstance<Preferences>().Set("_useKeyboardInput", true);
            // The tracked pose driver on the camera is the one emulation turns off and H turns
            // back on.
            r.Player.Data.camDriver = r.Player.Data.camera.GetComponent<UnityEngine.SpatialTracking.TrackedPoseDriver>();
            keyboard = r.Player.gameObject.AddComponent<KeyboardInput>().Set("_buildPrefs", prefs).Set("_data", r.Player.Data)
                .Set("_activateOnStart", true);
        });
        // After start the pose driver is off, and the head sits at 1.71 m instead of the rig's
        // 1.7.
        EngineHost.Run(0.3f);
        Assert.False(rig.Player.Data.camDriver.enabled);
        Assert.Equal(1.71f, rig.Player.Data.camera.transform.localPosition.y, 2);

        // The HMD map's Move action, not a hand stick, drives movement under emulation.
        rig.Action("XRI HMD", "Move").SetValue(new Vector2(0, 1));
        EngineHost.Run(0.5f);
        Assert.True(rig.Mover.Get<bool>("isMoving"));
        Assert.True(rig.Player.Data.Rb.velocity.z > 1f);

        rig.Press(rig.Action("XRI HMD", "Crouch"));
        EngineHost.Run(0.3f);
        // A single Crouch press lowers the head to just under 0.9 m (0.9 × 0.99), checked to two
        // decimals.
        Assert.Equal(0.9f * 0.99f, rig.Player.Data.camera.transform.localPosition.y, 2);

        // H is pressed for one step and released for one step, which switches emulation off and
        // restores the pose driver.
        Keyboard.current.hKey.SetPressed(true);
        EngineHost.Step();
        Keyboard.current.hKey.SetPressed(false);
        EngineHost.Step();
        Assert.True(rig.Player.Data.camDriver.enabled);
    }

    // The wrist menu: the Menu button opens it (input off, mover in menu), a flick of the stick interacts with the
    // front card (its action opens a sub-menu), Return goes back, Menu again closes it and gives input back.
    [Fact]
    public void HudMenuOpensNavigatesAndCloses()
    {
        HUDMenu menu = null;
        Player_HUD hud = null;
        var cards = new List<MenuCard>();
        GameObject settingsCard = null, backCard = null;
        var rig = new Rig(r =>
        {
            // The GUI map with Menu, Return and Navigate is added in the callback, so the menu
            // finds these actions when it starts.
            var gui = r.Actions.AddActionMap("GUI");
            gui.AddAction("Menu"); gui.AddAction("Return"); gui.AddAction("Navigate");
            var go = new GameObject("HUD");
            go.transform.SetParent(r.Player.transform);
            // Builds a card target with a MenuAction whose event the test can listen to, and adds
            // it to the given menu with a texture.
            GameObject Card(string name, List<Card> into)
            {
                var target = new GameObject(name);
                target.AddComponent<MenuAction>().OnInteractionHappened = new UnityEngine.Events.UnityEvent();
                into.Add(new Card { GO = target, Texture = new Texture2D() });
                return target;
            }
            var main = new Menu { Name = "Main" };
            var settings = new Menu { Name = "Settings" };
            Card("Play", main.Cards);
            settingsCard = Card("OpenSettings", main.Cards);
            backCard = Card("Back", settings.Cards);
            Card("Video", settings.Cards);
            // Two MenuCard display slots, each with a renderer and one material. Front() reads the
            // action shown on cards[1].
            for (int i = 0; i < 2; i++)
            {
                var card = new GameObject("Card" + i);
                var smr = card.AddComponent<SkinnedMeshRenderer>();
                smr.materials = new[] { new Material(Shader.Find("Standard")) };
                cards.Add(card.AddComponent<MenuCard>().Set("_renderer", smr));
            }
            cards[1].transform.localScale = Vector3.one * 1.2f;
            hud = go.AddComponent<Player_HUD>();
            hud.data = r.Player.Data;
            var animator = new GameObject("Cards").AddComponent<CardsAnimator>();
            animator._animator = animator.gameObject.AddComponent<Animator>();
            animator._smoothing = 1f;
            var joystick = go.AddComponent<HUD_Joystick>();
            // The stick's interact dead zone is 0.5, while the flick below has length 1.
            joystick.hud = hud; joystick.stick = new GameObject("Stick"); joystick.arrow = new GameObject("Arrow"); joystick.interactDeathZone = 0.5f;
            animator._joystick = joystick;
            menu = go.AddComponent<HUDMenu>().Set("_menuWindow", new GameObject("Window").AddComponent<UIWindow>()).Set("_playerHUD", hud)
                .Set("_menus", new List<Menu> { main, settings }).Set("_menuCards", cards).Set("_cards", animator)
                .Set("_menuHand", new GameObject("MenuHand")).Set("_timer", go.AddComponent<UnityEngine.UI.Image>());
            menu.CardInteractionHappened = new UnityEngine.Events.UnityEvent();
            joystick.menu = menu;
            hud.HUDMenu = menu;
        });
        // The OpenSettings card's action opens the Settings menu. The navigation check depends on
        // this.
        settingsCard.GetComponent<MenuAction>().OnInteractionHappened.AddListener(() => menu.OpenMenu("Settings"));
        var backPressed = 0;
        backCard.GetComponent<MenuAction>().OnInteractionHappened.AddListener(() => backPressed++);
        // The action currently shown on the front card slot.
        MenuAction Front() => cards[1].Get<MenuAction>("_action");

        // Opening the menu turns player input off, puts the mover in its menu state, shows the
        // window, and puts OpenSettings on the front card.
        rig.Press(rig.Action("GUI", "Menu"));
        Assert.True(hud.MenuActive);
        Assert.False(rig.Player.InputActive);
        Assert.True(rig.Mover.InMenuState);
        Assert.True(menu.Get<UIWindow>("_menuWindow").gameObject.activeSelf);
        Assert.Same(settingsCard, Front().gameObject);

        // A forward flick followed by a release, one step each, interacts with the front card.
        // That opens Settings, whose Back card then appears on cards[0].
        var navigate = rig.Action("GUI", "Navigate");
        navigate.SetValue(new Vector2(0, 1));
        EngineHost.Step();
        navigate.SetValue(Vector2.zero);
        EngineHost.Step();
        Assert.Same(backCard, cards[0].Get<MenuAction>("_action").gameObject);

        // Return goes back to the main menu with OpenSettings in front again.
        rig.Press(rig.Action("GUI", "Return"));
        Assert.Same(settingsCard, Front().gameObject);

        // Menu closes the window and gives input back.
        rig.Press(rig.Action("GUI", "Menu"));
        Assert.False(hud.MenuActive);
        Assert.True(rig.Player.InputActive);
        Assert.False(menu.Get<UIWindow>("_menuWindow").gameObject.activeSelf);
        // Back was shown but never activated; Return is a separate action.
        Assert.Equal(0, backPressed);
    }
}
