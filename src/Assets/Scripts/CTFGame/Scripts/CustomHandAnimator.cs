/*
 * Drives a hand Animator's Palm, Index and Thumb floats from a left or right input map picked in
 * Start from _data.Mover. Each frame, while the map exists, it reads Select, Activate and Rest,
 * adds RestState, and eases each float toward that target.
 */
using UnityEngine;
using UnityEngine.InputSystem;


public class CustomHandAnimator : MonoBehaviour
{

    public bool isLeftHand;
    public PlayerData _data;

    public Animator _animator;

    public float RestState = 0;
    public int lerpSpeed;

    InputActionMap _actionMap;
    InputAction _selectAction;

    float indexResult;
    float palmResult;
    float thumbResult;

    private void Start()
    {
        if (isLeftHand)
        {
            _actionMap = _data.Mover.LeftHandMap;
        }
        else
        {
            _actionMap = _data.Mover.RightHandMap;
        }
        InitSelectAction();
    }

    private void InitSelectAction()
    {
        _selectAction = _actionMap?.FindAction("Select");
    }

    private void Update()
    {
        if (_actionMap != null)
        {
            AnimatePalm();
            AnimateIndex();
            AnimateThumb();
        }
    }

    public float AnimatePalm()
    {
        float Result;

        float value = 0f;

        if (_selectAction == null)
        {
            // Retries the lookup; the palm reads zero until Select is found.
            InitSelectAction();
        }
        else
        {
            value = _selectAction.ReadValue<float>();
        }

        Result = value + RestState;

        // The factor is Time.deltaTime * lerpSpeed: 0.016 s * 10 = 0.16 moves 16% toward the
        // target per frame, and factors of 1 or more snap straight to it.
        palmResult = Mathf.Lerp(palmResult, Result, Time.deltaTime * lerpSpeed);
        _animator.SetFloat("Palm", palmResult);

        return Result;
    }

    public bool AnimatePalmBool()
    {
        // Adding 0.5 then truncating rounds: 0.4 gives false, 0.6 gives true.
        return ((int)(AnimatePalm() + .5F) > 0);
    }

    public float AnimateIndex()
    {
        float Result;

        float value = _actionMap.FindAction("Activate").ReadValue<float>();

        // Any sideways Rest movement adds twice RestState to the index target.
        if (Mathf.Abs(_actionMap.FindAction("Rest").ReadValue<Vector2>().x) > 0)
        {
            Result = value + (RestState * 2);
        }
        else
        {
            Result = value;
        }

        indexResult = Mathf.Lerp(indexResult, Result, Time.deltaTime * lerpSpeed);
        _animator.SetFloat("Index", indexResult);

        return Result;
    }

    public float AnimateThumb()
    {
        // Uses the absolute vertical Rest value, so up and down both curl the thumb.
        float value = Mathf.Abs(_actionMap.FindAction("Rest")
            .ReadValue<Vector2>().y) + RestState;

        thumbResult = Mathf.Lerp(thumbResult, value, Time.deltaTime * lerpSpeed);
        _animator.SetFloat("Thumb", thumbResult);

        return value;
    }

}
