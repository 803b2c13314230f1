/*
 * Makes a VR rig jump when both hands are raised above head height. The check runs every physics
 * step, and a coroutine applies one upward force and then holds a jumping flag for _jumpDelay
 * seconds. While the flag is set, _additiveGravity is added to the vertical velocity each step.
 * Touching a Bunker-tagged object plays the hit sound.
 */
using System.Collections;
using UnityEngine;


public class SubwaySurfer : MonoBehaviour
{
    #region Variables
    [SerializeField] private Camera _camera;
    [SerializeField] private GameObject _leftHand;
    [SerializeField] private GameObject _rightHand;
    [SerializeField] private float _jumpForce;
    [SerializeField] private float _additiveGravity;
    [SerializeField] private float _jumpDelay = 1;
    private bool _jumping = false;
    private Rigidbody _rb;

    public AudioSource _source;
    public float PlayerHeight => _camera.transform.position.y;
    #endregion


    #region Unity
    private void Start()
    {
        _rb = GetComponent<Rigidbody>();
    }
    #endregion


    public void HitDetected()
    {
        _source.Play();
    }


    #region Private Methods
    private void FixedUpdate()
    {
        // The _jumping flag blocks new jumps until the coroutine clears it, so holding both hands
        // up jumps at most once per delay.
        if (ReadyToJump() && !_jumping)
        {
            StartCoroutine(JumpRoutine(_jumpDelay));
        }

        if (_jumping && !_rb.isKinematic)
        {
            // This is applied every physics step for the whole delay, and a negative value pulls
            // the body down faster. Kinematic bodies are skipped.
            _rb.velocity += new Vector3(0, _additiveGravity, 0);
        }
    }

    private bool ReadyToJump()
    {
        float poseHeight = PlayerHeight * 1f;

        // Both hands must be strictly higher than the camera, so hands exactly level with it do
        // not count.
        bool leftHandUp = _leftHand.transform.position.y > poseHeight;
        bool rightHandUp = _rightHand.transform.position.y > poseHeight;

        return leftHandUp && rightHandUp;
    }

    private IEnumerator JumpRoutine(float duration)
    {
        _jumping = true;
        Vector3 jumpForce = Vector3.up * _jumpForce;
        _rb.AddForce(jumpForce);

        yield return Utils.WaitForSeconds(duration);

        _jumping = false;
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (collision.transform.CompareTag("Bunker"))
        { 
            Logger.Log("хуй");
            HitDetected();
        }    
    }
    #endregion
}
