/*
 * Switches a free spectator camera on and off. Entering detaches the camera container from its
 * parent. When player data is assigned, entering also sets the IK and root-constraint weights to
 * 0, makes the camera collider a trigger, disables player input and makes the rigidbody kinematic.
 * Leaving reverses everything except the reparenting. While active, Update keeps telling the
 * controller whether it may move.
 */
using UnityEngine;

public class CameraSpectator : MonoBehaviour
{
    [SerializeField] private PlayerData _data;
    [SerializeField] private Transform _cameraContainer;
    [SerializeField] private SpectatorController _controller;

    private bool _active;
    private bool _playerDataAvailable;

    private bool PlayerDataNotAvailable => !_playerDataAvailable;

    private void Awake()
    {
        _playerDataAvailable = _data != null;
    }

    public void UpdateState(bool state)
    {
        // Repeated calls with the same state do nothing, so the side effects run once per actual
        // change.
        if (_active == state)
        {
            return;
        }

        if (state)
        {
            _cameraContainer.SetParent(null);
        }

        if (_playerDataAvailable)
        {
            float weight = state ? 0 : 1;

            _data.VRIK.solver.SetIKPositionWeight(weight);
            _data.rootCollider.Constraint.weight = weight;
            _data.cameraCollider.isTrigger = state;

            _data.Player.ChangeInputState(!state);
            _data.Rb.isKinematic = state;
        }

        _active = state;

        if (_controller != null)
        {
            _controller.UpdateActiveState(state);
        }
    }

    private void Update()
    {
        if (_active && _controller != null)
        {
            // Without player data, movement is always allowed; otherwise it is allowed only while
            // the mover is not in its menu state.
            _controller.UpdateMoveState(PlayerDataNotAvailable || !_data.Mover.InMenuState);
        }
    }
}
