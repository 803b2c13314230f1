/*
 * Kicks the ball when a body on a masked layer hits it faster than initialPunchSpeed. FixedUpdate
 * returns the ball to its start point, with zero velocity, once it is farther than _respawnRadius
 * from there.
 */
using UnityEngine;

public class SoccerBall : MonoBehaviour
{
	public Rigidbody rb; 
	public int _respawnRadius; 
	public LayerMask layerMask;
	public Vector3 _startPos;
	public float punchMultiplier = 100f;
	public float initialPunchSpeed = 3f;

	void Awake()
	{
		// Overwrites any Rigidbody assigned in the inspector with the one on this object.
		rb = GetComponent<Rigidbody>();
	}

	void Start()
    {
		_startPos = transform.position;
    }

	void OnCollisionEnter(Collision collision)
	{
		// Shifts a bit to the collider's layer and masks it; the other object also needs its own
		// Rigidbody.
		if ((1 << collision.gameObject.layer & layerMask) != 0 && collision.rigidbody != null)
		{
			if(collision.rigidbody.velocity.magnitude > initialPunchSpeed)
			{
				// Velocity (2,0,0) gives (2,3,0) × 100 = (200,300,0), applied in the default force
				// mode.
				Vector3 kickDir = (rb.velocity + Vector3.up * 3f) * punchMultiplier;
				rb.AddForce(kickDir);
			}
		}
	}

    void FixedUpdate()
    {
		if((transform.position - _startPos).magnitude > _respawnRadius)
		{
			rb.velocity = Vector3.zero;
			transform.position = _startPos;
		}
    }
}
