/*
 * Builds shooting fixtures from plain GameObjects: a paintball prefab, colour skins, marker stats
 * and a complete marker with loader and barrel. Component fields are filled by name through
 * chained Set calls, so each name string must match the component's field exactly. Child object
 * names matter as well, because tests look some of them up by name. Grab and Pull stand in for an
 * XR hand: Grab wires the marker's Shoot to the activate event and selects the marker, and Pull
 * raises that event.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

// Builds the marker, its loader/barrel and the paintball prefab as the marker prefab holds them.
public static class ShootingScene
{
    /// <summary>
    /// 10 samples at 1000 Hz on one channel, not streamed, make a 0.01 s clip, enough to give each
    /// audio array a real entry.
    /// </summary>
    public static AudioClip Clip() => AudioClip.Create("clip", 10, 1, 1000, false);

    /// <summary>
    /// The "Decal" child name is found by PaintballTests. The hit-angle curve runs from (0, 1) to
    /// (1, 1), so it gives 1 at every angle ratio. The decal mask holds only the Bunker layer, and
    /// the lifetimes come from the arguments, which default to 1 s and 5 s.
    /// </summary>
    public static Paintball PaintballPrefab(float collisionLifetime = 1f, float maxLifetime = 5f)
    {
        var go = EngineHost.CreatePrefab("Paintball");
        var rb = go.AddComponent<Rigidbody>();
        var col = go.AddComponent<SphereCollider>();
        var mesh = new GameObject("Mesh").AddComponent<MeshRenderer>();
        mesh.transform.SetParent(go.transform);
        var splash = new GameObject("Splash").AddComponent<Decal_Splash>();
        splash.transform.SetParent(go.transform);
        // The splash has separate particle systems for object hits and player hits, both parented
        // under it.
        splash.ObjectHit = new GameObject("ObjectHit").AddComponent<ParticleSystem>();
        splash.PlayerHit = new GameObject("PlayerHit").AddComponent<ParticleSystem>();
        splash.ObjectHit.transform.SetParent(splash.transform);
        splash.PlayerHit.transform.SetParent(splash.transform);
        var decal = new GameObject("Decal").AddComponent<ParticleSystem>();
        decal.transform.SetParent(go.transform);
        var painter = go.AddComponent<CollisionPainter>();
        var skin = Skin(Color.green);
        var ball = go.AddComponent<Paintball>()
            .Set("rb", rb).Set("col", col).Set("_renderer", mesh).Set("Splash", splash).Set("decal", decal)
            .Set("painter", painter).Set("_defaultPaintSkin", skin)
            .Set("_hitAngleResponceCurve", AnimationCurve.Linear(0, 1, 1, 1))
            .Set("_collisionLifetime", collisionLifetime).Set("_maxLifetime", maxLifetime)
            .Set("spawnDecalMask", (LayerMask)LayerMask.GetMask("Bunker"));
        // The painter is pointed back at the ball, giving a two-way link between the two
        // components.
        painter.Set("_paintball", ball);
        return ball;
    }

    public static ColorSkinItem Skin(Color color)
    {
        var skin = ScriptableObject.CreateInstance<ColorSkinItem>();
        skin.Color = color;
        return skin;
    }

    /// <summary>
    /// Fire rate and loader capacity default to 10 and 3, and muzzle energy is fixed at 100. The
    /// spread curve runs from (0, 0) to (1, 0), so spread is zero everywhere on that range.
    /// </summary>
    public static MarkerStats Stats(float fireRate = 10f, int capacity = 3)
    {
        var stats = ScriptableObject.CreateInstance<MarkerStats>();
        stats.FireRate = fireRate;
        stats.LoaderCapacity = capacity;
        stats.MuzzleEnergy = 100;
        stats.SpreadCurve = AnimationCurve.Linear(0, 0, 1, 0);
        return stats;
    }

    /// <summary>
    /// Makes a named child under the parent and adds T to it; the parent must not be null.
    /// </summary>
    static T Child<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go.AddComponent<T>();
    }

    // A marker with its loader and barrel, as the marker prefab holds them.
    public static Paintball_Marker Marker(MarkerStats stats, Paintball paintball, GameObject parent = null)
    {
        // The marker is assigned inside the Build callback and read after Build returns.
        Paintball_Marker marker = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Marker");
            // Without a parent, the marker is a root object.
            if (parent != null) go.transform.SetParent(parent.transform);
            go.AddComponent<Unity.Netcode.NetworkObject>();
            go.AddComponent<Rigidbody>();
            Child<BoxCollider>(go, "GrabCollider");
            go.AddComponent<XRGrabInteractable>();
            go.AddComponent<EquipmentSkin>();
            // Two offline skin components, one per category, start the shell in white and the
            // paint in red.
            go.AddComponent<ColorSkinOffline>().Set("_category", ItemCategory.PaintballShell).Set("_startSkin", Skin(Color.white));
            go.AddComponent<ColorSkinOffline>().Set("_category", ItemCategory.PaintballPaint).Set("_startSkin", Skin(Color.red));
            // The second-hand grab point is a separate simple interactable, later handed to the
            // marker as _secondHandGrab.
            var second = Child<XRSimpleInteractable>(go, "SecondHandGrab");

            // The loader gets its ball mesh, visuals, two particle systems, animator, count text
            // and audio. The shake performer below shares the loader's AudioSource instead of
            // having its own.
            var loader = Child<Paintball_Loader>(go, "Loader");
            loader.balls = Child<MeshRenderer>(loader.gameObject, "Balls").gameObject;
            loader.Visuals = new GameObject("LoaderVisuals");
            loader.Visuals.transform.SetParent(loader.transform);
            loader.ballsParticles = Child<ParticleSystem>(loader.gameObject, "BallsParticles");
            loader.ballsParticles.gameObject.AddComponent<ParticleSystemRenderer>();
            loader.NetworkBallsParticles = Child<ParticleSystem>(loader.gameObject, "NetworkBallsParticles");
            loader.animator = loader.gameObject.AddComponent<Animator>();
            loader.ballsCount = Child<TMPro.TextMeshPro>(loader.gameObject, "Count");
            loader.audioSource = loader.gameObject.AddComponent<AudioSource>();
            loader.drain = new[] { Clip() };
            loader.popOpen = new[] { Clip() };
            var shake = loader.gameObject.AddComponent<ShakeSoundPerformer>();
            shake.AudioSource = loader.audioSource;
            shake.ManyBallsSounds = new[] { Clip() };
            shake.FewBallsSounds = new[] { Clip() };
            loader._shakesoundperf = shake;

            var barrel = Child<Paintball_Barrel>(go, "Barrel");
            // This trigger box on the barrel is later handed to the marker as its barrel collider.
            var trigger = barrel.gameObject.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            var muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(barrel.transform);
            // Position is set after parenting and is world space, so the muzzle sits at (0, 1, 0)
            // wherever the marker is placed.
            muzzle.position = new Vector3(0, 1, 0);
            barrel.Set("_muzzle", muzzle).Set("_particles", barrel.gameObject.AddComponent<ParticleSystem>())
                .Set("_environment", (LayerMask)LayerMask.GetMask("Bunker"))
                .Set("_audioSource", barrel.gameObject.AddComponent<AudioSource>()).Set("_clips", new[] { Clip() });

            var visuals = new GameObject("Visuals");
            visuals.transform.SetParent(go.transform);
            var plug = new GameObject("Plug");
            plug.transform.SetParent(go.transform);
            var shotEvent = ScriptableObject.CreateInstance<GameEvent>();
            // One Visuals object serves as both _transform and _visuals. Each marker gets its own
            // new shot event, and the physics box is a child Rigidbody carrying MarkerBox.
            marker = go.AddComponent<Paintball_Marker>()
                .Set("_stats", stats).Set("_paintballTemplate", paintball).Set("_transform", visuals).Set("_visuals", visuals)
                .Set("_barrelPlug", plug).Set("_secondHandGrab", second.gameObject).Set("_barrelCollider", trigger)
                .Set("_shotHappened", shotEvent).Set("_physicsBox", Child<Rigidbody>(go, "PhysicsBox").gameObject.AddComponent<MarkerBox>())
                .Set("_grabDirectionManager", go.AddComponent<MarkerGrabDirectionManager>());
            marker.animator = go.AddComponent<Animator>();
        });
        return marker;
    }

    // A hand grabs the marker and pulls the trigger: the XR activate event the marker's Shoot listens to.
    public static XRDirectInteractor Grab(Paintball_Marker marker)
    {
        var hand = new GameObject("RightHand").AddComponent<XRDirectInteractor>();
        // Shoot is registered before the hand selects the marker, so a later Pull reaches it.
        marker.Interactable.activated.AddListener(marker.Shoot);
        // Selection goes through the interactable's own interaction manager, which pairs the new
        // hand with the marker.
        marker.Interactable.interactionManager.SelectEnter(hand, marker.Interactable);
        return hand;
    }

    /// <summary>
    /// Raises the activate event directly through the interface, with no hand input. Shoot runs
    /// only if Grab registered it on this marker first.
    /// </summary>
    public static void Pull(Paintball_Marker marker, XRBaseInteractor hand) =>
        ((IXRActivateInteractable)marker.Interactable).OnActivated(new ActivateEventArgs { interactorObject = hand, interactableObject = marker.Interactable });

    /// <summary>
    /// Finds the active Paintball instances, such as the balls a shot has spawned.
    /// </summary>
    public static Paintball[] Balls() => Object.FindObjectsOfType<Paintball>();
}
