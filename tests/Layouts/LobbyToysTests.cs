/*
 * Tests of the lobby toys. Each test builds its component inside EngineHost.Build, sets private
 * fields with Set, calls the component's physics callbacks through SendMessage with colliders on
 * named layers, then advances time with Step or Run before it asserts. On, Mask and Hit supply a
 * fresh collider on a layer, a mask for one layer and a Collision carrying a collider and a
 * velocity. The coin bag test also uses ModeRig to start a game mode, so that it can get a joined
 * player's hand.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Layouts
{
    // The lobby toys, each driven by the physics callback the engine raises on it.
    public class LobbyToysTests : EngineTest
    {
        /// <summary>
        /// Each call makes a new GameObject on the given layer. Its name defaults to the layer
        /// name.
        /// </summary>
        private static Collider On(string layer, string name = null) =>
            new GameObject(name ?? layer) { layer = LayerMask.NameToLayer(layer) }.AddComponent<SphereCollider>();

        /// <summary>
        /// GetMask sets only the bit of the named layer, so every other layer is outside the mask.
        /// </summary>
        private static LayerMask Mask(string layer) => new LayerMask { value = LayerMask.GetMask(layer) };

        /// <summary>
        /// The velocity defaults to zero when none is given.
        /// </summary>
        private static Collision Hit(Collider by, Vector3 velocity = default) => new Collision(by, velocity);

        [Fact]
        public void TargetPracticeCountsPaintballsOnTheBoardAndFlipsAndMovesTargets()
        {
            TMP_Text score = null;
            GameObject board = null, flipper = null, mover = null;
            EngineHost.Build(() =>
            {
                board = new GameObject("Board");
                score = board.AddComponent<TextMeshProUGUI>();
                board.AddComponent<PPCollector>().Set("_text", score);
                flipper = new GameObject("Flipper");
                flipper.AddComponent<TargetFlipper>();
                mover = new GameObject("Mover");
                mover.AddComponent<MovingTarget>().Set("_active", true).Set("_axis", Axis.X).Set("_speed", 2f).Set("_amplitude", 3f)
                    .Set("_speedMultiplier", new Vector2(1, 1));
            });
            // One frame runs before the first check, and the board is expected to read "0" before
            // any hit.
            EngineHost.Step();
            Assert.Equal("0", score.text);
            var ball = On("PaintBall");
            board.SendMessage("OnCollisionEnter", Hit(ball));
            board.SendMessage("OnCollisionEnter", Hit(ball));
            // Both paintball hits count, even though the same ball made them, while the Hands hit
            // does not count, so the score reads 2.
            board.SendMessage("OnCollisionEnter", Hit(On("Hands")));
            Assert.Equal("2", score.text);

            flipper.SendMessage("OnCollisionEnter", Hit(ball));
            // A single paintball hit turns the flipper to a yaw of 180 degrees, checked to two
            // decimals.
            Assert.Equal(180f, flipper.transform.eulerAngles.y, 2);

            EngineHost.Run(1f);
            // With _speed 2 and _amplitude 3 on the X axis, the expected local x is sin(time × 2)
            // × 3; at a time of 1 s that would be sin(2) × 3 ≈ 2.73. The NotEqual check rules out
            // a target that never moved, which would match at time 0.
            Assert.Equal(Mathf.Sin(Time.time * 2f) * 3f, mover.transform.localPosition.x, 2);
            Assert.NotEqual(0f, mover.transform.localPosition.x);
        }

        [Fact]
        public void CoinsPopWithRisingPitchAndARowOverABunkerIsRemoved()
        {
            PPCoinRow row = null;
            var coins = new List<PPCoin>();
            EngineHost.Build(() =>
            {
                var go = new GameObject("CoinRow");
                for (int i = 0; i < 3; i++)
                {
                    var coin = ModeRig.Child(go, "Coin" + i);
                    coin.transform.position = new Vector3(i, 1, 0);
                    coins.Add(coin.AddComponent<PPCoin>());
                }
                row = go.AddComponent<PPCoinRow>();
                row.Coins = new List<PPCoin>(coins);
                row.AudioSource = go.AddComponent<AudioSource>();
                row.AudioSource.clip = AudioClip.Create("Pop", 44100, 1, 44100, false);
                row.Boom = ModeRig.Child(go, "Boom").AddComponent<ParticleSystem>();
            });
            var player = On("Player");
            // A paintball does not pop a coin, so the row still holds all 3 coins.
            coins[1].gameObject.SendMessage("OnCollisionEnter", Hit(On("PaintBall")));
            Assert.Equal(3, row.Coins.Count);

            coins[1].gameObject.SendMessage("OnCollisionEnter", Hit(player));
            coins[2].gameObject.SendMessage("OnCollisionEnter", Hit(player));
            // Collisions from the Player layer pop coins 1 and 2. After one frame both are
            // destroyed and removed from Coins, leaving only coins[0]. Unity's overloaded == makes
            // a destroyed component compare equal to null.
            EngineHost.Step();
            Assert.Equal(new[] { coins[0] }, row.Coins);
            Assert.True(coins[1] == null && coins[2] == null);
            // After two pops the pitch is expected to be 1.2, checked to three decimals, and both
            // the sound and the Boom particles are playing.
            Assert.Equal(1.2f, row.AudioSource.pitch, 3);
            Assert.True(row.AudioSource.isPlaying && row.Boom.isPlaying);
            // The Boom effect sits at the last coin popped, coin 2 at (2, 1, 0).
            Assert.Equal(new Vector3(2, 1, 0), row.Boom.transform.position);

            // A collider on the Default layer staying in the trigger leaves the row in place,
            // while one on the Bunker layer destroys it after a frame.
            row.OnTriggerStay(On("Default"));
            EngineHost.Step();
            Assert.False(row == null);
            row.gameObject.SendMessage("OnTriggerStay", On("Bunker"));
            EngineHost.Step();
            Assert.True(row == null);
        }

        [Fact]
        public void ACoinBagIsPickedUpOnlyByAPlayerAndThenRemoved()
        {
            CoinBag bag = null;
            Collider bagCollider = null;
            EngineHost.Build(() =>
            {
                var go = new GameObject("CoinBag");
                bagCollider = go.AddComponent<BoxCollider>();
                bag = go.AddComponent<CoinBag>().Set("_layerMask", Mask("Hands")).Set("_feedbackDuration", 2f);
                bag.OnPickUp = new UnityEvent();
            });
            var picked = 0;
            bag.OnPickUp.AddListener(() => picked++);
            var strayHand = On("Hands");
            // Neither a Hands collider that is not a joined player's hand nor a Default collider
            // raises OnPickUp, even though the mask includes Hands.
            bag.gameObject.SendMessage("OnTriggerEnter", strayHand);
            bag.gameObject.SendMessage("OnTriggerEnter", On("Default"));
            Assert.Equal(0, picked);

            // ModeRig starts a MIVOBEX mode in a Parked state and joins a Red player. That
            // player's hand is the collider that picks the bag up.
            var player = ModeRig.Start<GameModeMIVOBEX>(GameMode.Modes.MIVOBEX, new List<State> { ModeRig.NewState<ModeRig.Parked>() }).Join(TeamName.Red);
            bag.gameObject.SendMessage("OnTriggerEnter", ModeRig.Hand(player));
            Assert.Equal(1, picked);
            // On pickup the bag's collider is disabled at once. The object lasts for
            // _feedbackDuration (2 s): it still exists at 1.9 s and is gone by 2.1 s.
            Assert.False(bagCollider.enabled);
            EngineHost.Run(1.9f);
            Assert.False(bag == null);
            EngineHost.Run(0.2f);
            Assert.True(bag == null);
        }

        [Fact]
        public void PlayerResourcesAddSpendAndRefuseWhatCannotBeSpent()
        {
            PlayerResources resources = null;
            EngineHost.Build(() => resources = new GameObject("Resources").AddComponent<PlayerResources>()
                .Set("_currencyInfo", ScriptableObject.CreateInstance<ResourceInfo>()));
            var changes = new List<(int, int)>();
            resources.CurrencyChanged += (a, b) => changes.Add((a, b));
            // Building the component is enough to make it PlayerResources.Instance.
            Assert.Same(resources, PlayerResources.Instance);

            resources.Add(ResourceType.Currency, 50);
            Assert.True(resources.CanSpend(ResourceType.Currency, 50));
            Assert.False(resources.CanSpend(ResourceType.Currency, 51));
            resources.Spend(ResourceType.Currency, 30);
            // Each change is reported as (old, new). Adding 50 to 0 gives (0, 50), and spending 30
            // gives (50, 20). The CanSpend checks report nothing, and 51 is refused because only
            // 50 is held.
            Assert.Equal(new[] { (0, 50), (50, 20) }, changes);
        }

        [Fact]
        public void TheSoccerBallIsKickedByFastHandsAndResetsOutsideItsArea()
        {
            SoccerBall ball = null;
            GameObject boundary = null;
            EngineHost.Build(() =>
            {
                var go = new GameObject("Ball");
                go.transform.position = new Vector3(0, 1, 0);
                go.AddComponent<Rigidbody>().useGravity = false;
                go.AddComponent<SphereCollider>();
                ball = go.AddComponent<SoccerBall>();
                ball._respawnRadius = 20;
                ball.layerMask = LayerMask.GetMask("Hands");
                boundary = new GameObject("Pitch");
                boundary.AddComponent<BoxCollider>().isTrigger = true;
                boundary.AddComponent<SoccerBoundary>();
            });
            EngineHost.Step();
            var hand = On("Hands");
            var handBody = hand.gameObject.AddComponent<Rigidbody>();
            handBody.velocity = Vector3.forward * 2f;
            ball.SendMessage("OnCollisionEnter", Hit(hand));
            // A hand moving at 2 leaves the still ball at rest, while one moving at 5 kicks it
            // upward, so the kick needs a hand speed somewhere between the two.
            Assert.Equal(Vector3.zero, ball.rb.velocity);
            handBody.velocity = Vector3.forward * 5f;
            ball.SendMessage("OnCollisionEnter", Hit(hand));
            Assert.True(ball.rb.velocity.y > 0);

            // At z 25 the ball is past the 20 _respawnRadius from its start. After one step it is
            // back at (0, 1, 0) with zero velocity.
            ball.transform.position = new Vector3(0, 1, 25);
            EngineHost.Step();
            Assert.Equal(new Vector3(0, 1, 0), ball.transform.position);
            Assert.Equal(Vector3.zero, ball.rb.velocity);

            ball.rb.velocity = Vector3.right;
            ball.rb.isKinematic = true;
            ball.transform.position = new Vector3(10, 1, 0);
            // At x 10 the ball is still inside the 20 radius, so only the boundary exit can cause
            // this reset. Being kinematic, the ball is not moved by its velocity, which keeps the
            // position checks exact. The reset lands between 0.9 s and 1.1 s after the exit.
            boundary.SendMessage("OnTriggerExit", ball.GetComponent<Collider>());
            EngineHost.Run(0.9f);
            Assert.Equal(new Vector3(10, 1, 0), ball.transform.position);
            EngineHost.Run(0.2f);
            Assert.Equal(new Vector3(0, 1, 0), ball.transform.position);
            Assert.Equal(Vector3.zero, ball.rb.velocity);
        }

        [Fact]
        public void TheShrinkZoneTogglesThePlayersScale()
        {
            GameObject zone = null;
            EngineHost.Build(() => zone = new GameObject("ShrinkZone"));
            // Only the zone is made inside Build. The BecomeSmall component and the player
            // hierarchy are added afterwards, and the scale checks are made on the parent of the
            // collider that carries RootCollider.
            zone.AddComponent<BecomeSmall>().targetScale = 0.25f;
            var player = new GameObject("Player");
            var root = ModeRig.Child(player, "Root");
            var rootCollider = root.AddComponent<SphereCollider>();
            root.AddComponent<RootCollider>();

            // A Hands collider has no RootCollider, so the player's scale does not change.
            zone.SendMessage("OnTriggerEnter", On("Hands"));
            Assert.Equal(Vector3.one, player.transform.localScale);
            zone.SendMessage("OnTriggerEnter", rootCollider);
            Assert.Equal(Vector3.one * 0.25f, player.transform.localScale);
            // A second entry by the same root collider toggles the player back to full scale
            // instead of shrinking it again.
            zone.SendMessage("OnTriggerEnter", rootCollider);
            Assert.Equal(Vector3.one, player.transform.localScale);
        }

        [Fact]
        public void AButtonPressesAfterItsAnimationAndIgnoresPressesUntilItsDelayPassed()
        {
            Button3D button = null;
            EngineHost.Build(() =>
            {
                var go = new GameObject("Button3D");
                go.AddComponent<BoxCollider>().isTrigger = true;
                var animation = go.AddComponent<Animation>();
                animation.clip = new AnimationClip { length = 0.5f };
                button = go.AddComponent<Button3D>().Set("_animation", animation).Set("_mask", Mask("Hands")).Set("_activationDelay", 1f);
                button.OnButtonPressed = new UnityEvent();
            });
            var pressed = 0;
            button.OnButtonPressed.AddListener(() => pressed++);
            var hand = On("Hands");

            button.SendMessage("OnTriggerEnter", On("Default"));
            // The Default collider is outside the mask. The hand press at 0 s raises the event at
            // 0.5 s, the clip length, so the second entry at 0.3 s neither counts nor restarts the
            // wait.
            button.SendMessage("OnTriggerEnter", hand);
            EngineHost.Run(0.3f);
            button.SendMessage("OnTriggerEnter", hand);
            Assert.Equal(0, pressed);
            EngineHost.Run(0.2f);
            Assert.Equal(1, pressed);

            // A press at 0.5 s falls within the 1 s _activationDelay and is ignored. A press at
            // 1.7 s is accepted, and its event follows 0.5 s later, bringing the count to 2.
            button.SendMessage("OnTriggerEnter", hand);
            EngineHost.Run(0.6f);
            Assert.Equal(1, pressed);
            EngineHost.Run(0.6f);
            button.SendMessage("OnTriggerEnter", hand);
            EngineHost.Run(0.5f);
            Assert.Equal(2, pressed);
        }

        [Fact]
        public void StayingInATriggerLongEnoughRaisesItsEventAndLayerTriggersFilter()
        {
            PointTrigger point = null;
            OnTriggerEvent layerTrigger = null;
            EngineHost.Build(() =>
            {
                point = new GameObject("Point").AddComponent<PointTrigger>();
                point.mask = LayerMask.GetMask("Player");
                point.waitSeconds = 2;
                point.enter = new UnityEvent();
                layerTrigger = new GameObject("Door").AddComponent<OnTriggerEvent>();
                layerTrigger.Mask = LayerMask.GetMask("Player");
                layerTrigger._onTriggerEnter = new UnityEvent();
            });
            int stayed = 0, entered = 0;
            point.enter.AddListener(() => stayed++);
            layerTrigger._onTriggerEnter.AddListener(() => entered++);
            var player = new GameObject("Player") { layer = LayerMask.NameToLayer("Player") };
            var body = ModeRig.Child(player, "Body").AddComponent<CapsuleCollider>();

            // The layer is set on the player object, while the collider sits on its child Body.
            // Leaving after 1.5 s of the 2 s waitSeconds raises nothing. Staying 2.1 s raises the
            // event once, and staying 3 s longer does not raise it again.
            point.SendMessage("OnTriggerEnter", body);
            EngineHost.Run(1.5f);
            point.SendMessage("OnTriggerExit", body);
            EngineHost.Run(1f);
            Assert.Equal(0, stayed);
            point.SendMessage("OnTriggerEnter", body);
            EngineHost.Run(2.1f);
            Assert.Equal(1, stayed);
            EngineHost.Run(3f);
            Assert.Equal(1, stayed);

            // The Hands collider is outside the Player mask, so only the Player entry counts.
            layerTrigger.SendMessage("OnTriggerEnter", On("Hands"));
            layerTrigger.SendMessage("OnTriggerEnter", On("Player"));
            Assert.Equal(1, entered);
        }

        [Fact]
        public void TheMovingPlatformGoesBetweenItsEndsAndWaitsAtEach()
        {
            Transform platform = null;
            EngineHost.Build(() =>
            {
                var a = new GameObject("A").transform;
                var b = new GameObject("B").transform;
                b.position = new Vector3(10, 0, 0);
                var go = new GameObject("Platform");
                go.AddComponent<MovingPlatform>().Set("_a", a).Set("_b", b).Set("_duration", 2f).Set("_waitDuration", 1f)
                    .Set("_curve", AnimationCurve.Linear(0, 0, 1, 1));
                platform = go.transform;
            });
            // With a linear curve, a 2 s move from A (x 0) to B (x 10) and 1 s waits, the platform
            // is at x ≈ 5 at 1.01 s; precision 0 compares whole units. It waits at 10 at 2.51 s,
            // is partway back at 4.11 s (about 4.45, inside 3 to 8) and is waiting at 0 at 5.61 s.
            EngineHost.Run(1.01f);
            Assert.Equal(5f, platform.position.x, 0);
            EngineHost.Run(1.5f);
            Assert.Equal(10f, platform.position.x, 3);
            EngineHost.Run(1.6f);
            Assert.InRange(platform.position.x, 3f, 8f);
            EngineHost.Run(1.5f);
            Assert.Equal(0f, platform.position.x, 3);
        }
    }
}
