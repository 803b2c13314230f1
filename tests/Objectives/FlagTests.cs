/*
 * Checks the capture-the-flag objective in a CTF mode that runs through PlayersReady, InRoundCTF
 * and EndOfRound. Start adds a FlagsBank under area B and a FlagSpawner with spawn points at z = 5
 * and z = -5, then calls the spawner's Init once the rig is running. The tests expect several
 * things. Entering PlayersReady spawns one networked, kinematic flag at a spawn point. Banking it
 * in an active bank ends the round about a second later, while an inactive bank ignores it. The
 * flag is removed two seconds after the round ends. It is also righted both at rest and after
 * being dropped.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using Xunit;

// CTF flag spawned on PlayersReady, banked, removed at round end, kept upright.
public class FlagTests : EngineTest
{
    private FlagSpawner _spawner;
    private FlagsBank _bank;
    private List<Transform> _points;
    private PlayersReady _ready;
    private InRoundCTF _inRound;
    private EndOfRound _end;

    private ModeRig Start()
    {
        _end = ModeRig.NewState<EndOfRound>(ModeRig.NewState<ModeRig.Parked>());
        _inRound = ModeRig.NewState<InRoundCTF>(_end);
        _ready = ModeRig.NewState<PlayersReady>(_inRound);
        // The areas callback gets the rig with AreaA and AreaB already created, so the bank can be
        // made a child of AreaB's object.
        var rig = ModeRig.Start<GameModeCTF>(GameMode.Modes.CTF, new List<State> { ModeRig.NewState<ModeRig.Parked>(), _ready, _inRound, _end },
            areas: r =>
            {
                var bank = ModeRig.Child(r.AreaB.gameObject, "FlagsBank");
                _bank = bank.AddComponent<FlagsBank>().Set("_localObjectiveCompleted", ModeRig.Event("LocalObjectiveCompleted"))
                    .Set("_scoreParticles", ModeRig.Child(bank, "Particles").AddComponent<ParticleSystem>());
                r.AreaB.FlagsBank = _bank;

                var go = new GameObject("FlagSpawner");
                _points = new List<Transform> { new GameObject("P0").transform, new GameObject("P1").transform };
                _points[0].position = new Vector3(0, 0, 5);
                _points[1].position = new Vector3(0, 0, -5);
                _spawner = go.AddComponent<FlagSpawner>().Set("_flagTemplate", FlagTemplate()).Set("_spawnPoints", _points);
            });
        // _spawner is assigned inside the callback during the build, so it is non-null here; it is
        // initialised only after the mode is running.
        _spawner.Init();
        return rig;
    }

    /// <summary>
    /// The flag prefab gets a NetworkObject so it can be spawned, a Rigidbody, one BoxCollider
    /// listed as its only collider, and an XRGrabInteractable, with a reset delay of 1 second.
    /// </summary>
    private static Flag FlagTemplate()
    {
        var prefab = EngineHost.CreatePrefab("Flag");
        prefab.AddComponent<NetworkObject>();
        var rb = prefab.AddComponent<Rigidbody>();
        var collider = prefab.AddComponent<BoxCollider>();
        var grab = prefab.AddComponent<XRGrabInteractable>();
        var flag = prefab.AddComponent<Flag>().Set("_rb", rb).Set("_resetDelay", 1f).Set("_interactable", grab)
            .Set("_colliders", new List<Collider> { collider });
        return flag;
    }

    // The spawned flag, its grab events wired to it as in the prefab.
    private static Flag SpawnedFlag()
    {
        // Each call adds another pair of listeners, so each test calls it once; FindObjectOfType
        // returns a single Flag, which assumes only one has been spawned.
        var flag = Object.FindObjectOfType<Flag>();
        flag.Interactable.selectEntered.AddListener(_ => flag.OnSelectEntered());
        flag.Interactable.selectExited.AddListener(_ => flag.OnSelectExited());
        return flag;
    }

    [Fact]
    public void TheFlagSpawnsOnPlayersReadyAndBankingItEndsTheRound()
    {
        var rig = Start();
        rig.Enter(_ready);

        var flag = SpawnedFlag();
        Assert.NotNull(flag);
        Assert.True(flag.IsSpawned);
        // At spawn the flag is expected to be kinematic and placed exactly on one of the two spawn
        // points.
        Assert.True(flag.Rigidbody.isKinematic);
        Assert.Contains(_points, p => p.position == flag.transform.position);

        // Running 1.1 s lets the 1 s players-ready time set in ModeRig pass, so the mode is in
        // InRoundCTF.
        EngineHost.Run(1.1f);
        Assert.Same(_inRound, rig.Mode.State);
        // The bank in area B is reset and activated before the flag touches it; the second test
        // skips this step, and there the bank ignores the flag.
        rig.AreaB.ResetBanksValues();
        rig.AreaB.ActivateBanks();

        // SendMessage calls the bank's OnTriggerEnter directly with the flag's collider, with no
        // physics step needed.
        _bank.gameObject.SendMessage("OnTriggerEnter", flag.GetComponent<Collider>());
        // 0.9 s after the touch the round is still on; by 1.1 s the flag has been banked and
        // destroyed and the mode is in EndOfRound.
        EngineHost.Run(0.9f);
        Assert.Same(_inRound, rig.Mode.State);
        EngineHost.Run(0.2f);

        Assert.True(_bank.AddedThisRound);
        // Unity's overloaded == makes a destroyed object compare equal to null.
        Assert.True(flag == null);
        Assert.Same(_end, rig.Mode.State);
    }

    [Fact]
    public void AnInactiveBankIgnoresTheFlagWhichIsRemovedTwoSecondsAfterTheRoundEnds()
    {
        var rig = Start();
        rig.Enter(_ready);
        EngineHost.Run(1.1f);
        var flag = SpawnedFlag();

        // The bank was neither reset nor activated, so this touch is expected to change nothing.
        _bank.gameObject.SendMessage("OnTriggerEnter", flag.GetComponent<Collider>());
        EngineHost.Run(1.5f);
        Assert.False(_bank.AddedThisRound);
        Assert.Same(_inRound, rig.Mode.State);

        // 1.9 s after entering EndOfRound the flag still exists; by 2.1 s it is gone.
        rig.Enter(_end);
        EngineHost.Run(1.9f);
        Assert.True(flag != null);
        EngineHost.Run(0.2f);
        Assert.True(flag == null);
    }

    [Fact]
    public void TheFlagStaysUprightOnTheGroundAndAfterItIsDropped()
    {
        var rig = Start();
        rig.Enter(_ready);
        var flag = SpawnedFlag();

        // After the flag is turned upside down, one step is expected to right it, with its up
        // vector within about 8 degrees of world up (dot > 0.99).
        flag.transform.rotation = Quaternion.Euler(180, 0, 0);
        EngineHost.Step();
        Assert.True(Vector3.Dot(flag.transform.up, Vector3.up) > 0.99f);

        // A real XRInteractionManager and XRDirectInteractor drive select enter and exit, which
        // reach the flag through the listeners added in SpawnedFlag.
        var manager = new GameObject("InteractionManager").AddComponent<XRInteractionManager>();
        var hand = new GameObject("Hand").AddComponent<XRDirectInteractor>();
        hand.interactionManager = manager;
        manager.SelectEnter(hand, flag.Interactable);
        // While the flag is held its rotation is not frozen, so the test can tilt it 60 degrees;
        // on release it becomes non-kinematic.
        Assert.False(flag.Rigidbody.freezeRotation);
        flag.transform.rotation = Quaternion.Euler(0, 0, 60);
        manager.SelectExit(hand, flag.Interactable);
        Assert.False(flag.Rigidbody.isKinematic);

        // 1.1 s after the drop the flag is expected to be upright again with its rotation frozen.
        EngineHost.Run(1.1f);
        Assert.True(Vector3.Dot(flag.transform.up, Vector3.up) > 0.99f);
        Assert.True(flag.Rigidbody.freezeRotation);
    }
}
