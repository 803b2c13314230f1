/*
 * Exercises the player's hand-held equipment in a stepped engine host: holstering and drawing the
 * marker through the body socket, a hand animator missing its action map, two-handed aiming, the
 * hold-angle dial and throwing on release. Each test builds its objects inside EngineHost.Build
 * and wires the event listeners it needs by hand. It then drives selection through the XR
 * interaction manager and advances frames with Step or Run before asserting on transforms, flags
 * or logs. Hands are bare XRDirectInteractor objects made by Hand.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.XR.Interaction.Toolkit;
using Xunit;

public class HandlingTests : EngineTest
{
    /// <summary>
    /// Creates a bare hand: a new GameObject on the "Hands" layer carrying an XRDirectInteractor,
    /// placed at the given world position, with no controller or input attached.
    /// </summary>
    static XRDirectInteractor Hand(string name, Vector3 at)
    {
        var hand = new GameObject(name) { layer = LayerMask.NameToLayer("Hands") }.AddComponent<XRDirectInteractor>();
        hand.transform.position = at;
        return hand;
    }

    [Fact]
    public void MarkerHolstersIntoTheBodySocketAndTheHandDrawsItBack()
    {
        Player player = null;
        Paintball_Marker marker = null;
        EngineHost.Build(() =>
        {
            player = EquipmentScene.Player(new GameObject("Player"));
            marker = EquipmentScene.Marker(new GameObject("Marker"), EquipmentScene.Stats());
        });
        // The marker socket comes from the player's data; its private _interactable is the grab
        // handle a hand selects to draw the holstered marker.
        var socket = player.Data.MarkerSocket;
        var grab = socket.Get<XRSimpleInteractable>("_interactable");
        // The socket's handlers are attached here to its own select events and to the grab handle,
        // so holstering, releasing and drawing react only through these listeners.
        socket.SocketInteractor.selectEntered.AddListener(socket.HoldMarker);
        socket.SocketInteractor.selectEntered.AddListener(socket.OnSelectEntered);
        socket.SocketInteractor.selectExited.AddListener(socket.ReleaseMarker);
        socket.SocketInteractor.selectExited.AddListener(socket.OnSelectExited);
        grab.selectEntered.AddListener(socket.OnInteractableSelectEntered);
        EngineHost.Step();
        var manager = socket.SocketInteractor.interactionManager;

        // The socket is first shown the marker's box collider as a trigger contact, then the
        // marker is selected into it; once holstered it is expected at a tenth of its scale with
        // its visuals hidden.
        socket.OnTriggerEnter(marker.GetComponentInChildren<BoxCollider>());
        manager.SelectEnter(socket.SocketInteractor, marker.Interactable);
        Assert.Equal(Vector3.one * 0.1f, marker.transform.localScale);
        Assert.False(marker.Visuals.activeSelf);

        // Drawing: the hand at (1,1,1) selects the grab handle after ShowInteractable. The marker
        // must pass to that hand alone and leave both the socket and the handle unselected. It
        // must also sit at the hand's position, back at full scale with its visuals shown.
        var hand = Hand("RightHand", new Vector3(1, 1, 1));
        socket.ShowInteractable();
        manager.SelectEnter(hand, grab);

        Assert.Same(hand, marker.Interactable.firstInteractorSelecting);
        Assert.Single(marker.Interactable.interactorsSelecting);
        Assert.False(socket.SocketInteractor.hasSelection);
        Assert.False(grab.isSelected);
        Assert.Equal(new Vector3(1, 1, 1), marker.transform.position);
        Assert.Equal(Vector3.one, marker.transform.localScale);
        Assert.True(marker.Visuals.activeSelf);
    }

    // A hand animator whose action map is not there (yet) leaves the fingers at rest instead of failing every frame.
    [Fact]
    public void AHandWithoutItsActionMapDoesNotFail()
    {
        // Logs are captured from here on so the final check can search them.
        EquipmentScene.Listen();
        Player player = null;
        EngineHost.Build(() => player = EquipmentScene.Player(new GameObject("Player")));
        EngineHost.Step();
        // The action map is cleared only after one step has run.
        player.Data.leftHandController.GetComponent<CustomHandAnimator>().Set("_actionMap", null);

        EngineHost.Run(0.1f);

        // An exception from the animator would log a stack trace with a frame "at
        // CustomHandAnimator"; none may appear during the tenth of a second run.
        Assert.DoesNotContain(EquipmentScene.Logs, l => l.Contains("at CustomHandAnimator"));
    }

    [Fact]
    public void TwoHandsAimTheMarkerFromTheMainHandTowardsTheSecond()
    {
        MarkerGrabDirectionManager direction = null;
        XRDirectInteractor main = null, second = null;
        EngineHost.Build(() =>
        {
            var marker = new GameObject("Marker");
            // Marker and main hand both start at (0,1,0) and the second hand at (1,1,0), so the
            // aim from the main hand to the second one is +x, Vector3.right.
            marker.transform.position = new Vector3(0, 1, 0);
            direction = marker.AddComponent<MarkerGrabDirectionManager>();
            direction.mainGrabInteractable = marker.AddComponent<XRGrabInteractableCustom>();
            var secondGo = new GameObject("SecondHandGrab");
            secondGo.transform.SetParent(marker.transform);
            direction.secondGrabInteracatble = secondGo.AddComponent<XRSimpleInteractableCustom>();
            // Both lerp speeds are set to 50 so that one second of frames is enough to settle
            // within the 1° tolerance.
            direction.lerpSpeed = direction.secondHandLerpSpeed = 50f;
            // Hold and second-hand handling are wired to the two interactables' select events; the
            // second interactable is a child of the marker.
            direction.mainGrabInteractable.selectEntered.AddListener(_ => direction.EnableHold());
            direction.mainGrabInteractable.selectExited.AddListener(_ => direction.DisableHold());
            direction.secondGrabInteracatble.selectEntered.AddListener(direction.EnableSecondHand);
            direction.secondGrabInteracatble.selectExited.AddListener(_ => direction.DisableSecondHand());

            main = Hand("RightHand", new Vector3(0, 1, 0));
            var attach = new GameObject("Attach").transform;
            attach.SetParent(main.transform, false);
            // The main hand gets a HandController whose attach point, interactor, position and
            // rotation constraints and IK source are filled in through private fields.
            main.gameObject.AddComponent<HandController>().Set("_attach", attach).Set("_interactor", main)
                .Set("_posConstraint", main.gameObject.AddComponent<PositionConstraint>())
                .Set("_rotConstraint", main.gameObject.AddComponent<RotationConstraint>()).Set("DefaultIKSource", main.transform);
            second = Hand("LeftHand", new Vector3(1, 1, 0));
        });
        var manager = direction.mainGrabInteractable.interactionManager;

        // Held by the main hand alone the marker is expected to face world forward; adding the
        // second hand turns it to +x, and releasing that hand turns it back.
        manager.SelectEnter(main, direction.mainGrabInteractable);
        EngineHost.Run(1f);
        Assert.True(Vector3.Angle(direction.transform.forward, Vector3.forward) < 1f);

        manager.SelectEnter(second, direction.secondGrabInteracatble);
        EngineHost.Run(1f);
        Assert.True(Vector3.Angle(direction.transform.forward, Vector3.right) < 1f);

        manager.SelectExit(second, direction.secondGrabInteracatble);
        EngineHost.Run(1f);
        Assert.True(Vector3.Angle(direction.transform.forward, Vector3.forward) < 1f);
    }

    [Fact]
    public void HoldAngleDialTurnsWithTheHandAndIsSavedAsMarkerHoldAngle()
    {
        MarkerHoldAngleDial dial = null;
        Transform hold = null;
        EngineHost.Build(() =>
        {
            var marker = EquipmentScene.Marker(new GameObject("Marker"), EquipmentScene.Stats());
            hold = new GameObject("Hold").transform;
            hold.SetParent(marker.transform);
            dial = new GameObject("Dial").AddComponent<MarkerHoldAngleDial>();
            dial.transform.SetParent(marker.transform);
            // The dial turns the marker's hold transform; with sensitivity 1 and increment 5, the
            // hand's 31° tilt is expected to come out near 30°.
            dial._marker = marker;
            dial._transform = hold;
            dial.sensitivity = 1;
            dial.increment = 5;
        });
        var hand = Hand("LeftHand", Vector3.zero);
        // The hand is given to the dial as its activating interactor, then tilted 31° about x.
        dial.GetInteractor(new ActivateEventArgs { interactorObject = hand });
        hand.transform.rotation = Quaternion.Euler(31, 0, 0);

        // After 1.5 s the hold is still untouched, so the dial does not follow at once; one second
        // later the hold is near +30° and the dial itself near 330°, that is −30°.
        EngineHost.Run(1.5f);
        Assert.Equal(Quaternion.identity, hold.localRotation);
        EngineHost.Run(1f);
        Assert.InRange(hold.localRotation.eulerAngles.x, 29f, 31f);
        Assert.InRange(dial.transform.localRotation.eulerAngles.x, 329f, 331f);

        // Deactivating and removing the interactor stores the dial angle under
        // GeneralSettings.MarkerHoldAngle; a freshly created dial is expected to start at that
        // stored angle.
        dial.OnDeactivate(new DeactivateEventArgs { interactorObject = hand });
        dial.RemoveInteractor();
        Assert.True(DataSerializer.TryLoadValue(GeneralSettings.MarkerHoldAngle, out float saved));
        Assert.Equal(dial.transform.localRotation.eulerAngles.x, saved, 3);

        var next = new GameObject("Dial").AddComponent<MarkerHoldAngleDial>();
        Assert.Equal(saved, next.transform.localRotation.eulerAngles.x, 3);
    }

    [Fact]
    public void ReleasedObjectIsThrownWithTheHandsRecentVelocity()
    {
        XR_Interactable_Throw_on_detach thrower = null;
        XRGrabInteractable grab = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Ball");
            go.AddComponent<Rigidbody>();
            grab = go.AddComponent<XRGrabInteractable>();
            thrower = go.AddComponent<XR_Interactable_Throw_on_detach>();
            // Velocity is scaled by 10 and angular velocity by 1; grabbing is wired to
            // GetInteractor and detaching to ThrowOnDetach.
            thrower.VelocityScale = 10f;
            thrower.AngularVelocityScale = 1f;
            grab.selectEntered.AddListener(_ => thrower.GetInteractor());
            grab.selectExited.AddListener(_ => thrower.ThrowOnDetach());
        });
        EngineHost.Step();
        var hand = Hand("RightHand", Vector3.zero);
        grab.interactionManager.SelectEnter(hand, grab);

        // Every frame the hand moves 0.01 along x and turns 1° about y, giving a steady motion to
        // measure.
        EngineHost.OnFrame += () =>
        {
            hand.transform.position += new Vector3(0.01f, 0, 0);
            hand.transform.rotation *= Quaternion.Euler(0, 1, 0);
        };
        EngineHost.Run(0.5f);
        grab.interactionManager.SelectExit(hand, grab);

        var rb = grab.GetComponent<Rigidbody>();
        Assert.Equal(0.9f, rb.velocity.x, 2);
        Assert.Equal(0f, rb.velocity.y, 3);
        // The expected spin is 1° per frame over a 0.02 s frame: Mathf.Deg2Rad / 0.02, about 0.87
        // rad/s, times the angular scale of 1.
        Assert.Equal(Mathf.Deg2Rad / 0.02f, rb.angularVelocity.y, 1);
    }
}
