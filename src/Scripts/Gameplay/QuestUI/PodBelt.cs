/*
 * Manages a player's pod belt: sockets that hold pods, and dummy models showing how many are held.
 * Awake takes the shown scale from the first dummy, sets the default capacity and subscribes to
 * each PlayerSocket's select events. The select handlers switch a pod's colliders, visuals and
 * layer, count it in _podsActive, update the HUD belt and report the change through the player's
 * network component. Each frame on the local player, Update moves the belt to the dominant hand,
 * the HUD trigger or a fixed offset, then scales each dummy on or off from the local or networked
 * count. Keeping a hand in the trigger shows the HUD belt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using Debug = UnityEngine.Debug;

public class PodBelt : MonoBehaviour
{
    [SerializeField]
    private Player _player;
    [SerializeField]
    private PlayerMover _mover;
    [SerializeField] 
    private List<PlayerSocket> _podSockets = new List<PlayerSocket>();
    [SerializeField] 
    private List<Transform> _podDummies = new List<Transform>();
    [SerializeField]
    private GameObject _leftHand;
    [SerializeField]
    private GameObject _rightHand;
    [SerializeField]
    private float _followZOffset;
    [SerializeField]
    private SphereCollider _boxCollider;
    [SerializeField]
    private HUDBelt _HUDBelt;
    [SerializeField]
    private LayerMask _handsMask;
    [SerializeField]
    private LayerMask _podMask;
    [SerializeField]
    private float _activationTime;
    [SerializeField]
    private int _defaultCapacity;

    private const string _logStart = "[PodBelt]";
    private int _podsActive;
    private float _passedTime;

    /// <summary>
    /// True while the HUD belt is shown and at least one hand is inside its trigger; Update then
    /// snaps the belt to that trigger.
    /// </summary>
    private bool HUDTriggerActive => !_HUDBelt.Hidden && _HUDBelt.Trigger.HandsCount > 0;
    /// <summary>
    /// Offline always counts as local; online only the owning client's player does.
    /// </summary>
    private bool IsLocal => Utils.IsOffline || (Utils.IsOnline && _player.Network.IsLocalPlayer);
    /// <summary>
    /// Hidden dummies stay active and are shrunk to 0.001 of unit size.
    /// </summary>
    private Vector3 _disabledScale = Vector3.one * 0.001f;
    /// <summary>
    /// Replaced in Awake by the first dummy's localScale, so shown dummies keep the prefab's scale.
    /// </summary>
    private Vector3 _enabledScale = Vector3.one;
    /// <summary>
    /// Kept between frames by GetDominantHand so the belt stays on one hand until that hand stops
    /// qualifying.
    /// </summary>
    private GameObject _dominantHand;
    private int _capacity;

    /// <summary>
    /// Needs one dummy per socket and at least one of each; without that, Awake skips setup and
    /// Update and both select handlers stop before touching dummies or counts.
    /// </summary>
    public bool BeltActive => _podDummies.Count == _podSockets.Count && _podDummies.Count > 0;
    public IReadOnlyList<PlayerSocket> PodSockets => _podSockets.AsReadOnly();
    public int PodsActive => _podsActive;
    public int Capacity => _capacity;

    private void Awake()
    {
        if (!BeltActive)
        {
            return;
        }

        // Index 0 exists here because BeltActive requires at least one dummy.
        _enabledScale = _podDummies[0].localScale;

        UpdateCapacity(_defaultCapacity);

        // Subscribing comes after capacity is set, so sockets above capacity are already inactive.
        SubscribeForEvents();
    }

    private void SubscribeForEvents()
    {
        foreach(PlayerSocket socket in _podSockets)
        {
            // Null entries are skipped here and in OnDestroy alike, so subscribing and
            // unsubscribing stay matched.
            if (socket != null)
            {
                socket.SelectEntered += OnSelectEntered;
                socket.SelectExited += OnSelectExited;
            }
        }
    }

    private void OnDestroy()
    {
        foreach (PlayerSocket socket in _podSockets)
        {
            if (socket != null)
            {
                socket.SelectEntered -= OnSelectEntered;
                socket.SelectExited -= OnSelectExited;
            }
        }
    }

    /// <summary>
    /// Clients accept only 1 to the socket count, logging an error and returning before _capacity
    /// changes. Valid values enable the first capacity sockets: with capacity 3 and 5 sockets, i of
    /// 0 to 2 gives i + 1 &lt;= 3 and sockets 3 and 4 are deactivated. The server only stores the
    /// value, and online clients then send it through UpdatePodsCapacityServerRpc.
    /// </summary>
    public void UpdateCapacity(int capacity)
    {
        // Visuals can differ from simulation (networking)
        if (Utils.IsNotServer)
        {
            if (capacity <= 0)
            {
                Logger.LogError($"{_logStart} {nameof(capacity)} is {capacity} and <= 0!", this);
                return;
            }

            if (capacity > _podSockets.Count)
            {
                Logger.LogError($"{_logStart} {nameof(capacity)} is {capacity} and > sockets count!", this);
                return;
            }

            for (int i = 0; i < _podSockets.Count; i++)
            {
                bool setActive = i + 1 <= capacity;
                _podSockets[i].gameObject.SetActive(setActive);
            }
        }

        _capacity = capacity;

        Logger.Log($"{_logStart} capacity is set to {_capacity}");

        if (Utils.IsOnline && Utils.IsNotServer)
        {
            _player.Network.UpdatePodsCapacityServerRpc(_capacity);
        }
    }

    /// <summary>
    /// Each hand is moved into the camera collider's local space and qualifies when its z is below
    /// -_followZOffset; with an offset of 0.2, a hand at z -0.3 qualifies and one at -0.1 does not.
    /// A cached hand is kept while it still qualifies, even if the other hand does too. Otherwise
    /// the left hand is checked before the right, and null is returned when neither qualifies.
    /// </summary>
    private GameObject GetDominantHand()
    {
        Vector3 leftHandPosInCamera = _player.Data.cameraCollider.transform.InverseTransformPoint(_leftHand.transform.position);
        Vector3 rightHandPosInCamera = _player.Data.cameraCollider.transform.InverseTransformPoint(_rightHand.transform.position);

        bool isLeftHandDominant = leftHandPosInCamera.z < -_followZOffset;
        bool isRightHandDominant = rightHandPosInCamera.z < -_followZOffset;

        if (_dominantHand != null)
        {
            if (_dominantHand == _leftHand && !isLeftHandDominant)
            {
                _dominantHand = null;
            }
            else if (_dominantHand == _rightHand && !isRightHandDominant)
            {
                _dominantHand = null;
            }
            else
            {
                return _dominantHand;
            }
        }

        if (isLeftHandDominant)
        {
            _dominantHand = _leftHand;
        }
        else if (isRightHandDominant)
        {
            _dominantHand = _rightHand;
        }

        return _dominantHand;
    }

    private void Update()
    {
        if (IsLocal)
        {
            if (_player.Alive)
            {
                if (!HUDTriggerActive)
                {
                    GameObject dominantHand = GetDominantHand();

                    if (dominantHand != null)
                    {
                        transform.position = dominantHand.transform.position;
                    }
                    else
                    {
                        // With no qualifying hand, the belt sits at local (0, 0, -0.5) under its
                        // parent.
                        transform.localPosition = new Vector3(0, 0, -0.5f);
                    }
                }
                else
                {
                    transform.position = _HUDBelt.Trigger.transform.position;
                }
            }

            // The hide check runs whether or not the player is alive.
            if (_mover.CheckAngleView(true, -25) && !_HUDBelt.Hidden)
            {
                HideHudBelt();
            }
        }
        else
        {
            // Remote copies of the player always keep the belt at the fixed local offset.
            transform.localPosition = new Vector3(0, 0, -0.5f);
        }

        if (!BeltActive)
        {
            return;
        }

        for (int i = 0; i < _podDummies.Count; i++)
        {
            if (_podDummies[i] != null)
            {
                // Dummy i is shown when i is below the count; with 2 pods and 4 dummies, dummies 0
                // and 1 are shown and 2 and 3 are shrunk.
                bool setActive = i < _podsActive;

                if (Utils.IsOnline)
                {
                    // Online, the networked value decides, so every copy of this player shows the
                    // same count.
                    setActive = i < _player.Network.NetworkPodsActive.Value;
                }

                _podDummies[i].localScale = setActive ? _enabledScale : _disabledScale;
            }
        }
    }

    /// <summary>
    /// While BeltActive holds, the next Update sets every scale again from the active count.
    /// </summary>
    public void DisableAllPods()
    {
        for (int i = 0; i < _podDummies.Count; i++)
        {
            if (_podDummies[i] != null)
            {
                _podDummies[i].localScale = _disabledScale;
            }
        }
    }

    /// <summary>
    /// Non-pod interactables are ignored; PlayerSocket has already refused pods without balls
    /// before this event is raised.
    /// </summary>
    public void OnSelectEntered(IXRSelectInteractable interactable)
    {
        if (!BeltActive)
        {
            return;
        }

        if (interactable.transform.TryGetComponent(out Paintball_Pod pod))
        {
            Logger.Log("[PodBelt] OnSelectEntered");

            pod.ChangeCollidersActiveState(false);
            pod.UpdateVisualsState(false);
            pod.UpdateLayer(false);

            _podsActive++;

            _HUDBelt.UpdatePodsCount(_podsActive);

            // Sends a +1 change; the networked value read in Update comes from the player's
            // network component.
            _player.Network.UpdateActivePodsNumber(1);
        }
    }

    /// <summary>
    /// Mirrors OnSelectEntered: the pod becomes interactive again, and the count and network value
    /// drop by one.
    /// </summary>
    public void OnSelectExited(IXRSelectInteractable interactable)
    {
        if (!BeltActive)
        {
            return;
        }

        if (interactable.transform.TryGetComponent(out Paintball_Pod pod))
        {
            Logger.Log("[PodBelt] OnSelectExited");

            pod.ChangeCollidersActiveState(true);
            pod.UpdateVisualsState(true);
            pod.UpdateLayer(true);

            _podsActive--;

            _HUDBelt.UpdatePodsCount(_podsActive);

            _player.Network.UpdateActivePodsNumber(-1);
        }
    }

    /// <summary>
    /// Returns the first socket in list order that holds any selection, including sockets disabled
    /// by UpdateCapacity, or null after a log message.
    /// </summary>
    public XRSocketInteractor FindBusyInteractor()
    {
        for (int i = 0; i < _podSockets.Count; i++)
        {
            XRSocketInteractor interactor = _podSockets[i].SocketInteractor;

            if (interactor.interactablesSelected.Count > 0)
            {
                return interactor;
            }
        }

        Logger.Log($"{_logStart} Couldn't find busy interactors. Returning null instead.");
        return null;
    }

    /// <summary>
    /// Returns the first socket in list order with no selection, including disabled sockets, or
    /// null after a log message.
    /// </summary>
    public XRSocketInteractor FindEmptyInteractor()
    {
        for (int i = 0; i < _podSockets.Count; i++)
        {
            XRSocketInteractor interactor = _podSockets[i].SocketInteractor;

            if (interactor.interactablesSelected.Count == 0)
            {
                return interactor;
            }
        }

        Logger.Log($"{_logStart} Couldn't find empty interactors. Returning null instead.");
        return null;
    }

    /// <summary>
    /// For the local player, a collider on a _handsMask layer adds time while the HUD belt is
    /// inactive. Once the time reaches _activationTime and the angle check passes, the timer resets
    /// and the HUD belt is shown. _passedTime is only reset when the belt is shown.
    /// </summary>
    private void OnTriggerStay(Collider other)
    {
        if (!IsLocal)
        {
            return;
        }

        if (_HUDBelt != null && Utils.HasLayer(_handsMask, other.gameObject.layer))
        {
            if (_HUDBelt.Active)
            {
                return;
            }

            if (_passedTime >= _activationTime && _mover.CheckAngleView(false, -35))
            {
                _passedTime = 0;

                ShowHudBelt();
            }

            // Time is added after the check, so with _activationTime 1 and a deltaTime of 0.02,
            // about 50 stay callbacks pass before it shows.
            _passedTime += Time.deltaTime;
        }
    }

    private void ShowHudBelt()
    {
        _HUDBelt.Show();
        // Pushes the current count so the HUD shows pods selected while it was hidden.
        _HUDBelt.UpdatePodsCount(_podsActive);
    }

    private void HideHudBelt()
    {
        _HUDBelt.Hide();
    }
}
