/*
 * Tests of the obstacle course and the plate shooter. Build wires start and finish CourseTrigger
 * gates, three CourseHitTarget children that raise a TargetHit GameEvent, and an EventsReceiver
 * that forwards TargetHit and MarkerShot to the course's OnTargetHit and OnMarkerShot. Tests move
 * the player through the gates with OnTriggerExit, raise MarkerShot for each shot and send
 * paintball collisions to targets. They then read the time, missed and accuracy views along with
 * the finished and reward counts.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Layouts
{
    // The obstacle course in the lobby and the clay-plate shooter.
    public class TrainingTests : EngineTest
    {
        private ObstacleCourse _course;
        private CourseTrigger _start, _finish;
        private GameEvent _targetHit, _shot;
        private TMP_Text _time, _missed, _accuracy;
        private readonly List<CourseHitTarget> _targets = new();
        private Collider _player, _ball;
        /// <summary>
        /// Count the raises of CourseFinished and RewardAchieved.
        /// </summary>
        private int _finished, _rewards;

        /// <summary>
        /// A view starts with its own name as its text, so a view the course never updated still
        /// reads that name.
        /// </summary>
        private static TMP_Text Text(string text)
        {
            var view = new GameObject(text).AddComponent<TextMeshProUGUI>();
            view.text = text;
            return view;
        }

        /// <summary>
        /// For the start at z 0 with forward, EnterPoint is at z 1 and ExitPoint at z -1. For the
        /// finish at z 50 with back, EnterPoint is at z 49 and ExitPoint at z 51.
        /// </summary>
        private static CourseTrigger Trigger(string name, bool isExit, Vector3 at, Vector3 towardsEnter)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            var enter = new GameObject("EnterPoint").transform;
            enter.position = at + towardsEnter;
            var exit = new GameObject("ExitPoint").transform;
            exit.position = at - towardsEnter;
            go.AddComponent<BoxCollider>().isTrigger = true;
            return go.AddComponent<CourseTrigger>().Set("_isExit", isExit).Set("_enterPoint", enter).Set("_exitPoint", exit);
        }

        private void Build(float rewardTime = 30f)
        {
            _targetHit = ModeRig.Event("TargetHit");
            _shot = ModeRig.Event("MarkerShot");
            EngineHost.Build(() =>
            {
                // the start gate at z=0 (the course lies towards +z), the finish gate at z=50 (the way out lies beyond it)
                _start = Trigger("Start", false, Vector3.zero, Vector3.forward);
                _finish = Trigger("Finish", true, new Vector3(0, 0, 50), Vector3.back);
                var container = new GameObject("Targets");
                for (int i = 0; i < 3; i++)
                {
                    var target = ModeRig.Child(container, "Target" + i);
                    target.AddComponent<BoxCollider>();
                    _targets.Add(target.AddComponent<CourseHitTarget>().Set("_hitEvent", _targetHit));
                }
                var go = new GameObject("ObstacleCourse");
                _course = go.AddComponent<ObstacleCourse>().Set("_enter", _start).Set("_exit", _finish).Set("_targetsContainer", container.transform)
                    .Set("_timeView", _time = Text("Time")).Set("_targetsView", _missed = Text("Missed")).Set("_accuracyView", _accuracy = Text("Accuracy"))
                    .Set("_rewardTime", rewardTime);
                _course.CourseFinished = new UnityEvent();
                _course.CourseFinished.AddListener(() => _finished++);
                _course.RewardAchieved = new UnityEvent();
                _course.RewardAchieved.AddListener(() => _rewards++);
                _course.CourseStarted = new UnityEvent();

                var receiver = go.AddComponent<EventsReceiver>().Set("_eventsToListen", new List<GameEvent> { _targetHit, _shot });
                var onHit = new UnityEvent();
                onHit.AddPersistentListener(_course, nameof(ObstacleCourse.OnTargetHit));
                var onShot = new UnityEvent();
                onShot.AddPersistentListener(_course, nameof(ObstacleCourse.OnMarkerShot));
                receiver.UnityEvents = new List<EventsReceiver.UnityGameEvent> { new() { Name = "TargetHit", Event = onHit }, new() { Name = "MarkerShot", Event = onShot } };

                var player = new GameObject("Player") { layer = LayerMask.NameToLayer("Player") };
                _player = player.AddComponent<SphereCollider>();
                var ball = new GameObject("Paintball") { layer = LayerMask.NameToLayer("PaintBall") };
                _ball = ball.AddComponent<SphereCollider>();
            });
            EngineHost.Step();
        }

        /// <summary>
        /// The player is moved before the exit message so the gate sees where the player ended up.
        /// z 0.8 lies on the start's EnterPoint side, -0.8 on its ExitPoint side, and 50.8 beyond
        /// the finish on its ExitPoint side.
        /// </summary>
        private void Leave(CourseTrigger trigger, float z)
        {
            _player.transform.position = new Vector3(0, 0, z);
            trigger.gameObject.SendMessage("OnTriggerExit", _player);
        }

        /// <summary>
        /// The default hitter is the paintball collider, with a collision velocity of 60 forward.
        /// </summary>
        private void Hit(int target, Collider by = null) =>
            _targets[target].gameObject.SendMessage("OnCollisionEnter", new Collision(by ?? _ball, Vector3.forward * 60));

        [Fact]
        public void APerfectFastRunShowsItsResultsAndRaisesTheReward()
        {
            Build();
            Leave(_start, 0.8f);
            for (int i = 0; i < 3; i++)
            {
                _shot.Raise(false);
                Hit(i);
                EngineHost.Run(4f);
            }
            Leave(_finish, 50.8f);

            // Three 4 s intervals give 12.00 s between the gates. Three shots with three hits give
            // no misses and 100%, and 12 s is within the default 30 s reward time.
            Assert.Equal("Time: 12.00", _time.text);
            Assert.Equal("Missed: 0", _missed.text);
            Assert.Equal("Accuracy: 100%", _accuracy.text);
            Assert.Equal((1, 1), (_finished, _rewards));
        }

        [Fact]
        public void EachTargetCountsOnceAndOnlyShotsDuringTheRunCount()
        {
            Build();
            // This shot and hit come before the start gate and are not counted.
            _shot.Raise(false);
            Hit(0);
            Leave(_start, 0.8f);
            for (int i = 0; i < 5; i++) _shot.Raise(false);
            Hit(0);
            Hit(0);
            Hit(2);
            var hand = new GameObject("Hand") { layer = LayerMask.NameToLayer("Hands") }.AddComponent<SphereCollider>();
            Hit(1, hand);
            // Five shots are made. Target 0 counts once despite two hits, target 2 counts, and the
            // Hands hit on target 1 does not. That leaves 1 missed and 2 of 5 shots hit = 40%,
            // with no reward raised.
            Leave(_finish, 50.8f);

            Assert.Equal("Missed: 1", _missed.text);
            Assert.Equal("Accuracy: 40%", _accuracy.text);
            Assert.Equal((1, 0), (_finished, _rewards));
        }

        [Fact]
        public void ASlowRunGetsNoRewardAndWalkingBackOutAbortsTheRun()
        {
            Build(rewardTime: 5f);
            Leave(_start, 0.8f);
            // After backing out, the finish raises nothing and the time view still reads its name.
            Leave(_start, -0.8f); // back out of the start
            Leave(_finish, 50.8f);
            Assert.Equal(0, _finished);
            Assert.Equal("Time", _time.text);

            Leave(_start, 0.8f);
            for (int i = 0; i < 3; i++) { _shot.Raise(false); Hit(i); }
            // The 6 s run exceeds the 5 s rewardTime, so it finishes without a reward despite 100%
            // accuracy.
            EngineHost.Run(6f);
            Leave(_finish, 50.8f);
            Assert.Equal("Accuracy: 100%", _accuracy.text);
            Assert.Equal((1, 0), (_finished, _rewards));

            Leave(_start, 0.8f); // a new run: the targets count again
            _shot.Raise(false);
            Hit(0);
            Leave(_finish, 50.8f);
            // Only target 0 is hit in the new run, so 2 are missed, which shows the hits of the
            // earlier run no longer count.
            Assert.Equal("Missed: 2", _missed.text);
        }

        [Fact]
        public void ThePlateShooterLaunchesPlatesWithRandomDelayAndForce()
        {
            var template = EngineHost.CreatePrefab("Plate");
            var plate = template.AddComponent<Plate>().Set("rb", template.AddComponent<Rigidbody>())
                .Set("mr", template.AddComponent<MeshRenderer>()).Set("ps", template.AddComponent<ParticleSystem>());
            plate.layerMask = LayerMask.GetMask("PaintBall");
            AudioSource audio = null;
            EngineHost.Build(() =>
            {
                var go = new GameObject("PlateShooter");
                audio = go.AddComponent<AudioSource>();
                go.AddComponent<PlateShooter>().Set("_startDelay", 1f).Set("plateTemplate", plate).Set("shotDelay", 2f).Set("platesPerShot", 1)
                    .Set("shotDelayDeviation", 50f).Set("shotForceDeviation", 20f).Set("force", 500f).Set("_audio", audio);
            });
            Plate[] Plates() => Object.FindObjectsOfType<Plate>();

            // Nothing is launched before the 1 s _startDelay.
            EngineHost.Run(0.9f);
            Assert.Empty(Plates());
            var launched = new List<(float At, float Speed)>();
            var seen = new HashSet<Plate>();
            for (int i = 0; i < 2000; i++)
            {
                EngineHost.Step();
                // Each plate is recorded once, with the time and speed of the frame it first
                // appears in.
                foreach (var p in Plates()) if (seen.Add(p)) launched.Add((Time.time, p.RB.velocity.magnitude));
            }
            var gaps = launched.Zip(launched.Skip(1), (a, b) => b.At - a.At).ToList();
            Assert.InRange(launched.Count, 14, 40);
            // Gaps stay between 1 and 3 s around the 2 s shotDelay and vary by more than 0.5 s.
            Assert.All(gaps, g => Assert.InRange(g, 0.99f, 3.01f));
            Assert.True(gaps.Max() - gaps.Min() > 0.5f);
            // The bounds are the speeds a mass-1 body gains from a force of 400 to 600 acting for
            // one fixed step, which is 500 ± 20%.
            Assert.All(launched, l => Assert.InRange(l.Speed, 400 * Time.fixedDeltaTime, 600 * Time.fixedDeltaTime));
            Assert.True(launched.Max(l => l.Speed) - launched.Min(l => l.Speed) > 0.5f);

            var first = Plates()[0];
            // A paintball hit hides the plate's mesh at once, and the plate is destroyed within
            // 5.1 s.
            first.gameObject.SendMessage("OnCollisionEnter", new Collision(new GameObject { layer = LayerMask.NameToLayer("PaintBall") }.AddComponent<SphereCollider>(), Vector3.zero));
            Assert.False(first.GetComponent<MeshRenderer>().enabled);
            EngineHost.Run(5.1f);
            Assert.True(first == null);
        }
    }
}
