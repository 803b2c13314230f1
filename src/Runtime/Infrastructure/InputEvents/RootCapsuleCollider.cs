/*
 * Runs only on the local player's rig and destroys its own GameObject on other players in Start.
 * Each physics step, it stretches the capsule's transform on Y to the head's local height while
 * the player is alive, and resets it to unit scale otherwise.
 */
using UnityEngine;

public class RootCapsuleCollider : MonoBehaviour
{
    [SerializeField] private Player _player;
    [SerializeField] private GameObject _head;
    [SerializeField] private CapsuleCollider _capsuleCollider;

    private void Start()
    {
        if (!_player.Network.IsLocalPlayer)
        {
            Destroy(gameObject);
        }
    }

    private void FixedUpdate()
    {
        if (_head != null && _capsuleCollider != null)
        {
            if (_player.Alive)
            {
                _capsuleCollider.transform.localScale = new Vector3(1, _head.transform.localPosition.y, 1);
            }
            else
            {
                _capsuleCollider.transform.localScale = Vector3.one;
            }
        }
    }
}
