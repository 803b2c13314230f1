/*
 * Client-side hold-to-concede button. InitInteractor finds the ClientServerInteractor in
 * ObjectsRegistry and disables the button if the current mode disallows local concede. Otherwise
 * the button shows its container when the local player's team is killed during a round. A hand
 * held inside the activation trigger fills the slider over _timeToHold seconds, then casts the
 * local player's vote through ConcedeVoting. After that, trigger input is ignored until
 * ResetValues. On the server nothing is subscribed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ConcedeButton : MonoBehaviour
{
    [SerializeField] private bool _test;
    [SerializeField] private LayerMask _handsMask;
    [SerializeField] private float _timeToHold;
    [SerializeField] private Animator _animator;
    [SerializeField] private Image _activationSlider;
    [SerializeField] private CollisionDetector _activationCollider;
    [SerializeField] private AllGameModes _allModes;
    [SerializeField] private FollowContainer _followContainer;

    private const string _logStart = "[ConcedeButton]";
    /// <summary>
    /// These are the hand colliders now inside the trigger; progress resets only when the last one
    /// leaves.
    /// </summary>
    private readonly List<Collider> _collidersInside = new List<Collider>();
    private float _passedTime;
    /// <summary>
    /// Set by Vote; blocks all trigger handling until ResetValues clears it.
    /// </summary>
    private bool _voted;
    private ClientServerInteractor _interactor;
    private Player _player;

    private void Start()
    {
        if (Utils.IsServer) return;

        _activationCollider.TriggerEnter += OnTriggerEnterHappened;
        _activationCollider.TriggerStay += OnTriggerStayHappened;
        _activationCollider.TriggerExit += OnTriggerExitHappened;
    }
    private void OnDestroy()
    {
        _activationCollider.TriggerEnter -= OnTriggerEnterHappened;
        _activationCollider.TriggerStay -= OnTriggerStayHappened;
        _activationCollider.TriggerExit -= OnTriggerExitHappened;

        if(_interactor != null) _interactor.TeamKilled -= OnTeamKilled;
    }
    public void InitInteractor()
    {
        if (Utils.IsServer) return;

        // Once an interactor has been found, later calls do nothing.
        if (_interactor != null) return;

        if(ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out var csiObj))
        {
            _interactor = (ClientServerInteractor)csiObj;

            // If _allModes has no entry for the mode, the button stays enabled and setup
            // continues.
            if(_allModes.TryGetModeByEnum(_interactor.Mode, out var curMode))
            {
                if (!curMode.ConcedeLocal)
                {
                    Logger.Log($"{_logStart} GameMode doesn't support concede local btn; Disabling!");
                    gameObject.SetActive(false);
                    return;
                }
            }

            _player = PlayerUtils.LocalPlayer;
            _interactor.TeamKilled += OnTeamKilled;

            Logger.Log($"{_logStart} is initialized!");
        }
    }
    private void OnTeamKilled(TeamName team)
    {
        // Only a kill of the local player's own team, while the state is InRound, brings the
        // button up.
        if (_player.TeamName != team) return;
        if (_interactor.CurrentState is not InRound) return;

        Activate();
    }
    private void Activate()
    {
        ResetValues();

        if(_followContainer != null)
        {
            _followContainer.Show();
        }

        Logger.Log($"{_logStart} Activate");
    }
    public void Deactivate()
    {
        if(_followContainer != null)
        {
            // An already hidden container returns early, so the log marks only a real change.
            if (_followContainer.Hidden) return;
            _followContainer.Hide();
        }

        Logger.Log($"{_logStart} Deactivate");
    }
    private void OnTriggerEnterHappened(Collider other)
    {
        if (_voted) return;
       
        if (Utils.HasLayer(_handsMask, other.gameObject.layer))
        {
            if (!_collidersInside.Contains(other))
            {
                _collidersInside.Add(other);
            }
            _animator.SetBool("Pressed", true);
        }
    }
    private void OnTriggerStayHappened(Collider other)
    {
        if (_voted) return;

        if (Utils.HasLayer(_handsMask, other.gameObject.layer))
        {
            // Stay fires once per physics step for each hand inside, so two hands fill about twice
            // as fast. With _timeToHold 2 and one hand at 0.02 s steps, the vote comes after about
            // 100 steps.
            if(_passedTime >= _timeToHold)
            {
                _passedTime = 0;
                Vote();
            }
            else
            {
                _passedTime += Time.deltaTime;
                _activationSlider.fillAmount = _passedTime / _timeToHold;
            }
        }
    }
    private void OnTriggerExitHappened(Collider other)
    {
        if (_voted) return;

        if (Utils.HasLayer(_handsMask, other.gameObject.layer))
        {
            // Only a tracked collider counts, and leaving while other hands remain keeps the
            // progress.
            if (_collidersInside.Remove(other))
            {
                if(_collidersInside.Count > 0) return;
                ResetValues();
            }
        }
    }
    private void Vote()
    {
        _voted = true;
        _interactor.ConcedeVoting.AcceptVote(_player.OwnerClientId);
        Deactivate();
        Logger.Log($"{_logStart} Voted!");
    }
    public void ResetValues()
    {
        _passedTime = 0;
        _voted = false;
        _activationSlider.fillAmount = 0f;
        _collidersInside.Clear();
        _animator.SetBool("Pressed", false);

        Logger.Log($"{_logStart} ResetValues happened!");
    }
}
