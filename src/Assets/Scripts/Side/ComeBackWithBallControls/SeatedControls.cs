/*
 * Turns the seated player with the secondary controller's Move stick. Each frame, and only for the
 * local or offline player, SmoothTurn reads the stick's horizontal value and spins the tracker
 * container about the world up axis around the root collider's position. The turn is skipped while
 * ambi input is on or the mover reports the player as not grounded.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class SeatedControls : MonoBehaviour
{
    [SerializeField] private PlayerData _data;
    [SerializeField] private float _smoothTurnSpeed;
    [SerializeField] private float _manualHeadMovementSpeed;
    [SerializeField] private Vector2 _manualHeadMovementLimits;
    private Player Player => _data.Player;
    private PlayerMover Mover => _data.Mover;

    private void Update()
    {
        if (!Player.IsLocalOrOffline)
        {
            return;
        }

        SmoothTurn();
    }

    private void SmoothTurn()
    {
        if (Player.useAmbiInput || !Mover.CheckGrounded())
        {
            return;
        }

        Vector2 inputVec = Mover.XRISecondaryInput.FindAction("Move").ReadValue<Vector2>();
        // The angle in degrees is stick x × _smoothTurnSpeed × deltaTime. For example, x = 0.5,
        // speed 90 and a 0.02 s frame give 0.9°. Its sign follows the stick, so pushing left turns
        // the other way.
        _data.TrackersContainer.transform.RotateAround(_data.rootCollider.transform.position, Vector3.up, inputVec.x * _smoothTurnSpeed * Time.deltaTime);
        // RotateAround also moves the container along an arc around the pivot. Zeroing the local
        // position removes that offset, so the container stays on its parent and only the rotation
        // is kept.
        _data.TrackersContainer.transform.localPosition = Vector3.zero; ;
    }

    private void ManualHeadMovement()
    {
        if (Player.useAmbiInput)
        {
            return;
        }

        float minHeightOffset = Player.playerHeight * _manualHeadMovementLimits.x;
        float maxHeightOffset = Player.playerHeight * _manualHeadMovementLimits.y;
        Vector2 inputVec = Mover.XRISecondaryInput.FindAction("Move").ReadValue<Vector2>();
        float goalOffset = inputVec.y > 0 ? maxHeightOffset : minHeightOffset;
        float movingPower = inputVec.y > 0 ? inputVec.y : inputVec.y * -1;
        float yOffset = Mathf.Lerp(Player.playerHeight, goalOffset, movingPower) - Player.playerHeight;
        Vector3 fromPos = _data.Trackers.transform.localPosition;
        Vector3 toPos = fromPos;
        toPos.y = yOffset;
        var newPos = Vector3.Lerp(fromPos, toPos, _manualHeadMovementSpeed * Time.deltaTime);
        _data.Trackers.transform.localPosition = newPos;
    }
}
