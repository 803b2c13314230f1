/*
 * In offline play, or for the owning player, each physics step eases this transform toward the
 * camera's position and rotation by _syncCoef * deltaTime. It then restores its previous X and Z
 * Euler angles, so only yaw follows.
 */
using UnityEngine;

public class CameraFollower : MonoBehaviour
{
    [SerializeField] private Player _player;
    [SerializeField] private Camera _camera;
    [SerializeField] private float _syncCoef;                  

    private void FixedUpdate()
    {
        if (Utils.IsOnline && !_player.IsOwner) return;


        transform.position = Vector3.Lerp(transform.position, _camera.transform.position, _syncCoef * Time.deltaTime);

        Vector3 rot = transform.rotation.eulerAngles;
        transform.rotation = Quaternion.Lerp(transform.rotation, _camera.transform.rotation, _syncCoef * Time.deltaTime);
        Vector3 newRot = transform.rotation.eulerAngles;
        newRot.x = rot.x;
        newRot.z = rot.z;
        Quaternion target = transform.rotation;
        target.eulerAngles = newRot;
        transform.rotation = target;
    }
}
