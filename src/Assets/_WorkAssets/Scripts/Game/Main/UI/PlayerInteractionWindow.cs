/*
 * Slides a player-details panel in when a player entry is picked. Awake subscribes to each
 * PlayerViewInteractor in _interactors. OnInteractionHappened fills in the nickname and id text,
 * initialises every action button with the local and chosen player, and opens the panel. Open
 * hides the interactor root and tweens the container to _openLocalPosX. Close shows the root
 * again, tweens back to the position recorded in Awake, and deactivates _content only after that
 * tween completes.
 */
using System.Collections.Generic;
using DG.Tweening;
using MasterServerToolkit.Networking;
using Unity.XR.CoreUtils;
using Unity.Netcode;
using UnityEngine;

public class PlayerInteractionWindow : MonoBehaviour
{
	[SerializeField]
	private GameObject _content;

	[SerializeField]
	private Transform _windowsContainer;

	[SerializeField]
	private Transform _viewInteractorsRoot;

	[SerializeField]
	[ReadOnly]
	private List<PlayerViewInteractor> _interactors = new List<PlayerViewInteractor>();

	[SerializeField]
	private List<PlayerInteractionButton> _interactionButtons = new List<PlayerInteractionButton>();

	[SerializeField]
	private bool _fill;

	[SerializeField]
	private TMPro.TMP_Text _nicknameView;

	[SerializeField]
	private TMPro.TMP_Text _userIdView;

	[SerializeField]
	private AnimationCurve _animCurve;

	[SerializeField]
	private float _animDuration;

	[SerializeField]
	private float _openLocalPosX;

	private const string _logStart = "[PlayerInteractionWindow]";

	private TweenParams _tweenParams;

	private float _startLocalPosX;

	private string _userIdTemplate;

	private void Awake()
	{
		// This is recorded before any tween runs, so Close returns the container to its
		// scene-authored position.
		_startLocalPosX = _windowsContainer.localPosition.x;
		// The scene-authored id text is kept as a template, and each "_" in it is replaced by the
		// player's id every time the window opens.
		_userIdTemplate = _userIdView.text;
		SetupTweenParams();
		for (int i = 0; i < _interactors.Count; i++)
		{
			_interactors[i].InteractionHappened += OnInteractionHappened;
		}
	}

	private void SetupTweenParams()
	{
		if (_tweenParams == null)
		{
			_tweenParams = new TweenParams();
		}
		_tweenParams.SetEase(_animCurve);
	}

	private void OnDestroy()
	{
		for (int i = 0; i < _interactors.Count; i++)
		{
			// This mirrors the subscriptions made in Awake, so destroyed windows are no longer
			// called by interactors that outlive them.
			_interactors[i].InteractionHappened -= OnInteractionHappened;
		}
	}

	private void OnInteractionHappened(Player player)
	{
		_content.SetActive(true);
		_nicknameView.text = player.Nickname;
		_userIdView.text = _userIdTemplate.Replace("_", player.Network.XsollaID);
		for (int i = 0; i < _interactionButtons.Count; i++)
		{
			_interactionButtons[i].Init(PlayerUtils.LocalPlayer, player);
		}
		// For a local or offline target, the interactable state isn't refreshed. AddFriendButton,
		// BanVoiceButton, KickButton and MakeAdminButton already hide themselves for such targets
		// in UpdateActiveState.
		if (player.IsLocalOrOffline)
		{
			Open();
		}
		else
		{
			for (int j = 0; j < _interactionButtons.Count; j++)
			{
				_interactionButtons[j].UpdateInteractableState();
			}
			Open();
		}
	}

	[ContextMenu("Open")]
	private void Open()
	{
		_viewInteractorsRoot.gameObject.SetActive(false);
		_windowsContainer.DOLocalMoveX(_openLocalPosX, _animDuration).SetAs(_tweenParams);
	}

	[ContextMenu("Close")]
	public void Close()
	{
		_viewInteractorsRoot.gameObject.SetActive(true);
		// _content is switched off only when the slide-back completes, so the panel stays visible
		// while it moves out.
		_windowsContainer.DOLocalMoveX(_startLocalPosX, _animDuration).SetAs(_tweenParams).onComplete += delegate
		{
			_content.SetActive(false);
		};
	}
}
