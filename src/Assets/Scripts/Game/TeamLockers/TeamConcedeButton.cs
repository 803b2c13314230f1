/*
 * Client-side hold button for the concede vote. Hand colliders, picked by _handsMask and reported
 * through CollisionDetector, press the button and are tracked in _collidersInside. While one stays
 * inside, time accumulates and fills the slider until _timeToHold is reached, and then one vote is
 * sent for the local player through the interactor's ConcedeVoting. Releasing all hands before
 * that resets the progress. After voting, every trigger handler ignores input until ResetValues is
 * called from outside. InitInteractor must run first, since it supplies the interactor and player
 * that Vote uses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TeamConcedeButton : MonoBehaviour
{
    [SerializeField] private LayerMask _handsMask;
    [SerializeField] private float _timeToHold;
    [SerializeField] private Animator _animator;
    [SerializeField] private Image _activationSlider;
    [SerializeField] private CollisionDetector _activationCollider;
    [SerializeField] private AllGameModes _allModes;
    private readonly List<Collider> _collidersInside = new List<Collider>();
    private const string _logStart = "[TeamConcedeButton]";
    private float _passedTime;
    private bool _voted;
    private ClientServerInteractor _interactor;
    private Player _player;

    private void Start()
    {
        if (Utils.IsServer)
            return;

        _activationCollider.TriggerEnter += OnTriggerEnterHappened;
        _activationCollider.TriggerStay += OnTriggerStayHappened;
        _activationCollider.TriggerExit += OnTriggerExitHappened;
    }

    private void OnDestroy()
    {
        _activationCollider.TriggerEnter -= OnTriggerEnterHappened;
        _activationCollider.TriggerStay -= OnTriggerStayHappened;
        _activationCollider.TriggerExit -= OnTriggerExitHappened;
    }


    #region ClientLogic
    public void InitInteractor()
    {
        if(Utils.IsServer)
            return;

        if (_interactor != null)
            return;

        if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out MonoBehaviour scene))
        {
            _interactor = (ClientServerInteractor)scene;

            // If the mode is found and does not allow conceding, the whole button is deactivated;
            // an unknown mode leaves it enabled.
            if(_allModes.TryGetModeByEnum(_interactor.Mode, out GameModeInfo modeInfo))
                if (!modeInfo.ConcedeTeam)
                {
                    Logger.Log($"{_logStart} GameMode doesn't support concede team btn; Disabling!");
                    gameObject.SetActive(false);
                    return;
                }

            _player = PlayerUtils.LocalPlayer;
            Logger.Log($"{_logStart} is initialized!");
        }
    }
    
    private void OnTriggerEnterHappened(Collider other)
    {
        if (_voted)
            return;

        if (Utils.HasLayer(_handsMask, other.gameObject.layer))
        {
            if (!_collidersInside.Contains(other))
                _collidersInside.Add(other);

            _animator.SetBool("Pressed", true);
        }
    }

    private void OnTriggerStayHappened(Collider other)
    {
        if (_voted)
            return;

        if (Utils.HasLayer(_handsMask, other.gameObject.layer))
        {
            // The vote fires on the first stay call after the threshold is reached, not on the
            // call that crosses it. Each stay call adds Time.deltaTime, so several hand colliders
            // reporting in one frame advance the timer more than once. With _timeToHold 2 and 1
            // second held, the slider shows 0.5.
            if(_passedTime >= _timeToHold)
            {
                _passedTime = 0;
                Vote();
            }
            else
            {
                _passedTime += Time.deltaTime;
                _activationSlider.fillAmount = (1f * _passedTime) / _timeToHold;
            }
        }
    }

    private void OnTriggerExitHappened(Collider other)
    {
        if (_voted)
            return;

        if (Utils.HasLayer(_handsMask, other.gameObject.layer))
        {
            // Progress resets only when the last tracked hand leaves; a hand that was never added
            // is ignored.
            if (_collidersInside.Remove(other))
            {
                if (_collidersInside.Count > 0)
                    return;

                ResetValues();
            }
        }
    }

    private void Vote()
    {
        _voted = true;
        _interactor.ConcedeVoting.AcceptVote(_player.OwnerClientId);
        Logger.Log($"{_logStart} Voted!");
    }

    public void ResetValues()
    {
        _passedTime = 0f;
        _voted = false;
        _activationSlider.fillAmount = 0f;
        _collidersInside.Clear();
        _animator.SetBool("Pressed", false);
        Logger.Log($"{_logStart} ResetValues happened!");
    }
    #endregion

}
