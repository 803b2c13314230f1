/*
 * Drives a fired paintball from launch to splat. Init stores the owner, passes its collider to the
 * owner's IgnoreCollider, hooks the owner's hit handler for local balls and tints the renderers.
 * InitShootPos records the origin used for bounce distance and hit reports, and BeingShot(true)
 * arms collision handling and starts the max-lifetime timer. Each collision while shot rolls for a
 * rebound and reports player hits over the network, locally or through PlayerShot, then HandleHit
 * either splats or slows the ball. Every collision while active also starts the shorter
 * collision-lifetime timer, and _collisionEntered makes the max-lifetime timer stand down.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(Rigidbody))]
public class Paintball : MonoBehaviour
{
    [SerializeField]
    private CollisionPainter painter;
    [SerializeField]
    private ParticleSystem decal;
    [SerializeField]
    private LayerMask spawnDecalMask;
    [SerializeField]
    private AudioSource source;
    /// <summary>
    /// Percentage from 0 to 100, scaled by the hit-angle curve before it is rolled against.
    /// </summary>
    [SerializeField, SnapRange(0, 100, 1)]
    private int reboundChance;
    [SerializeField]
    private AnimationCurve _hitAngleResponceCurve;
    [SerializeField, SnapRange(0, 1, 0.05f)]
    private float hitVelocityAbsorbtion;
    public AudioClip[] whistle;

    /// <summary>
    /// Used only for the local player's balls hitting a player: at or beyond this distance from the
    /// shoot position, bounceChance percent of those hits turn into unreported rebounds.
    /// </summary>
    [SerializeField]
    private float bounceDistance = 20f;
    [SerializeField, SnapRange(0, 100, 1)]
    private int bounceChance = 25;

    [SerializeField]
    private Rigidbody rb;
    [SerializeField]
    private Collider col;
    [SerializeField]
    private MeshRenderer _renderer;
    [SerializeField]
    private float stretchScale;
    [SerializeField]
    private Decal_Splash Splash;
    [SerializeField]
    private float _collisionLifetime;
    [SerializeField]
    private float _maxLifetime;
    [SerializeField]
    private ColorSkinItem _defaultPaintSkin;
    [SerializeField]
    private List<Renderer> _paintRenderers = new List<Renderer>();

    private const string _logStart = "[Paintball]";

    public Collider Collider => col;
    public Rigidbody Rigidbody => rb;
    public Color PaintColor => _paintColor;

    public event UnityAction<Vector3> PlayerShot;

    private bool isShot, _localPlayerBall;
    private Player _owner;
    private Vector3 _shootPos;
    /// <summary>
    /// Set on the first collision so the max-lifetime coroutine exits without destroying, leaving
    /// destruction to the collision timer.
    /// </summary>
    private bool _collisionEntered;
    private Color _paintColor;

    public void Init(bool localPlayerBall, Player owner, ColorSkinItem skin, ColorSkinItem paintSkin)
    {
        // Starts from the default skin so PaintColor is valid when no paint skin is given;
        // ApplySkins overwrites it when one is.
        _paintColor = _defaultPaintSkin.Color;

        _localPlayerBall = localPlayerBall;
        _owner = owner;

        if (_owner != null)
        {
            _owner.IgnoreCollider(col);
        }

        // Only the local player's balls feed hits into the owner's handler; OnDisable removes the
        // subscription again.
        if (_localPlayerBall && _owner != null)
        {
            PlayerShot += _owner.OnPlayerShotHappened;
        }

        ApplySkins(skin, paintSkin);
    }

    public void InitShootPos(Vector3 shootPos)
    {
        _shootPos = shootPos;
    }

    private void OnDisable()
    {
        if (_owner != null)
        {
            PlayerShot -= _owner.OnPlayerShotHappened;
        }
    }

    private void Start()
    {
        // Turning kinematic off lets physics move the ball once it is spawned.
        rb.isKinematic = false;
    }

    private void FixedUpdate()
    {
        // Above 3 units per second the mesh faces along the velocity and stretches on its local z
        // by speed times stretchScale, e.g. 60 units/s with stretchScale 0.05 gives a z scale of
        // 3; slower balls go back to unit scale.
        if (rb.velocity.magnitude > 3)
        {
            _renderer.transform.forward = rb.velocity;
            Vector3 scale = new Vector3(1, 1, rb.velocity.magnitude * stretchScale);
            _renderer.transform.localScale = scale;
        }
        else
        {
            _renderer.transform.localScale = Vector3.one;
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (isShot)
        {
            // The angle between travel direction and contact normal runs from 0 to 180 degrees, so
            // dividing by 90 feeds the curve 0 to 2: a head-on hit is near 2 and a grazing one
            // near 1.
            float hitAngle = Vector3.Angle(rb.velocity, collision.contacts[0].normal);
            hitAngle /= 90;

            hitAngle = _hitAngleResponceCurve.Evaluate(hitAngle);

            // Integer Random.Range excludes its upper bound, so the roll is 1 to 100; with
            // reboundChance 40 and a curve value of 0.5 the ball rebounds on rolls up to 20, a 20%
            // chance.
            bool rebound = (Random.Range(1, 101) <= (reboundChance * hitAngle));

            // Contacts with another ball are ignored from then on and end handling before any hit
            // logic or lifetime timer.
            if (collision.gameObject.TryGetComponent<Paintball>(out var ball))
            {
                Physics.IgnoreCollision(col, ball.Collider);
                return;
            }

            if (collision.transform.root.CompareTag("Player"))
            {
                Vector3 hitPos = collision.GetContact(0).point;
                bool skipOfflineCheck = false;
                if (_localPlayerBall)
                {
                    // Example: bounceDistance 20 and a hit 25 units from the shoot position give
                    // bounceChance percent odds of a forced rebound.
                    float bounceDetected = Vector3.Distance(_shootPos, hitPos);
                    if (bounceDetected >= bounceDistance)
                    {
                        Logger.Log($"{_logStart} Bounce distance reached - {bounceDetected}");
                        if (Random.Range(1, 101) <= bounceChance)
                        {
                            Logger.Log($"[Paintball] Should bounce!");
                            skipOfflineCheck = true;
                            rebound = true;
                        }
                    }
                }

                // A forced bounce skips both the hit report and the PlayerShot animation; the ball
                // only rebounds.
                if (!skipOfflineCheck)
                {
                    Player player = collision.transform.root.GetComponent<Player>();

                    // PlayerShot fires for a Player-tagged root that has no Player component, and
                    // for every player hit while offline.
                    if (player == null || Utils.IsOffline)
                    {
                        // Play hit animation
                        PlayerShot?.Invoke(hitPos);
                    }

                    if (player != null)
                    {
                        if (_localPlayerBall)
                        {
                            if (Utils.IsOnline)
                            {
                                var hitbox = collision.collider;

                                // Half of the transport's round-trip time for client id 0 is sent
                                // as a one-way latency estimate, together with the shoot and hit
                                // positions.
                                var rtt = Unity.Netcode.NetworkManager.Singleton.NetworkConfig.NetworkTransport.GetCurrentRtt(0);
                                rtt = rtt / 2;
                                Logger.Log($"{_logStart} Hit player {player.OwnerClientId}; Hitbox name: {hitbox.gameObject.name}; Hit pos: {hitPos}; Rtt: {rtt}");

                                Logger.Log($"{_logStart} Calling ProcessHit!");
                                _owner.Network.ProcessHit(_owner.OwnerClientId, player.OwnerClientId, rtt, _shootPos, hitPos);
                            }
                        }
                        else if (Utils.IsOffline)
                        {
                            player.HandleLocalHit(_shootPos, hitPos, true);
                        }
                    }
                }

                // The splat or rebound still runs when the hit report was skipped.
                HandleHit(true, collision, rebound);
            }
            else
            {
                HandleHit(false, collision, rebound);
            }
        }

        // Unity cannot start a coroutine on an inactive object, so the collision timer is only
        // started while active.
        if (!gameObject.activeSelf)
            return;

        _collisionEntered = true;
        StartCoroutine(Destroy(_collisionLifetime, true));
    }

    /// <summary>
    /// Without a rebound the ball freezes, stops colliding and hides its mesh, leaving only the
    /// splash; world hits also move it to the contact, fire the decal for layers in spawnDecalMask
    /// and paint the surface. With a rebound the collider is switched off so no further hits
    /// register, and velocity is scaled, e.g. an absorption of 0.3 keeps 30% of the speed.
    /// </summary>
    private void HandleHit(bool isPlayer, Collision collision, bool rebound)
    {
        if (!rebound)
        {
            col.enabled = false;
            rb.isKinematic = true;
            _renderer.enabled = false;
            if (isPlayer)
            {
                Splash.PlaySplash(collision.GetContact(0).normal, true);
            }
            else
            {
                // Facing along the normal and sitting 0.02 units out from the contact point places
                // the splash and decal just in front of the surface.
                transform.forward = collision.contacts[0].normal;

                transform.position = collision.contacts[0].point;
                transform.position += transform.forward * 0.02f;

                if (Utils.HasLayer(spawnDecalMask, collision.gameObject.layer))
                {
                    decal.Play();
                }

                Splash.PlaySplash(collision.GetContact(0).normal, false);
                painter.Paint(collision);
            }
        }
        else
        {
            col.enabled = false;
            rb.velocity *= hitVelocityAbsorbtion;
        }
    }

    /// <summary>
    /// Both timers share this coroutine: the max-lifetime run (triggeredByCollision false) exits
    /// quietly once a collision has happened; otherwise the finishing run stops all other timers
    /// and destroys the ball.
    /// </summary>
    private IEnumerator Destroy(float waitTime, bool triggeredByCollision)
    {
        yield return Utils.WaitForSeconds(waitTime);

        if (!triggeredByCollision && _collisionEntered)
            yield break;

        StopAllCoroutines();
        Destroy(gameObject);
    }

    public void BeingShot(bool state)
    {
        // Passing false disarms collision handling, but a lifetime timer that is already running
        // keeps going.
        isShot = state;
        if (isShot)
        {
            StartCoroutine(Destroy(_maxLifetime, false));
        }
    }

    public void OnDestroy()
    {
        StopAllCoroutines();
    }

    /// <summary>
    /// The shell skin colours _renderer through _BaseColor in a property block; the paint skin sets
    /// PaintColor, and the same block, recoloured, goes to every paint renderer.
    /// </summary>
    private void ApplySkins(ColorSkinItem skin, ColorSkinItem paintSkin)
    {
        if (skin == null && paintSkin == null)
            return;

        int _baseColorID = Shader.PropertyToID("_BaseColor");
        MaterialPropertyBlock block = new MaterialPropertyBlock();

        if (skin != null)
        {
            block.SetColor(_baseColorID, skin.Color);
            _renderer.SetPropertyBlock(block);
        }

        if (paintSkin != null)
        {
            _paintColor = paintSkin.Color;

            block.SetColor(_baseColorID, paintSkin.Color);
            for (int i = 0; i < _paintRenderers.Count; i++)
            {
                _paintRenderers[i].SetPropertyBlock(block);
            }
        }
    }
}
