/*
 * Exposes the Player, sphere collider and parent constraint of a player's root collider, plus
 * Offset, which is half the sphere's radius (for example, radius 0.4 gives 0.2).
 */
using UnityEngine;
using UnityEngine.Animations;

public class RootCollider : MonoBehaviour
{
    [SerializeField] private Player _player;
    [SerializeField] private SphereCollider _sphereCollider;
    [SerializeField] private ParentConstraint _constraint;
    public Player Player => _player;
    public SphereCollider SphereCollider => _sphereCollider;
    public float Offset => _sphereCollider.radius / 2;
    public ParentConstraint Constraint => _constraint;
}
