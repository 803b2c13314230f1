/*
 * Runs a wrist watch on clients. Init, skipped on the server and run only once, finds the
 * interactor and builds a KOTH or plain WatchUpdater, which Update ticks. InitPlayer binds to the
 * local player's hit count, and the indicators show the hits remaining. FixedUpdate grows the
 * watch while a 1-unit raycast along its up axis hits layerMask and eases it back otherwise.
 * UpdateVisualsInfo swaps in the text and indicators from a skin.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class Watch : MonoBehaviour, IVisualsUpdatable
{
	private const string _logStart = "[Watch]";
	
	[SerializeField] private GameObject visuals;
	[SerializeField] private List<GameObject> indicators = new List<GameObject>();
	[SerializeField] private LayerMask layerMask;
	[SerializeField] private TMP_Text timeText;
	[SerializeField] private bool isLeft;
	[SerializeField] private Color red;
	[SerializeField] private Color blue;
	[SerializeField] private float increaseScale;
	[Range(0, 1), SerializeField] private float _lerpSpeed;

	private Player _player;
	private ClientServerInteractor _interactor;
	private GameModeInfo _modeInfo;
	private WatchUpdater _updater;
	private float _startScale;

	public GameObject Visuals => visuals;

	private void Awake()
	{
		// Only the x scale is stored, and it is restored uniformly on all axes.
		_startScale = transform.localScale.x;
	}

	public void Init()
	{
		if (Utils.IsServer)
			return;

		if (_interactor != null)
			return;

		if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out var result))
		{
			_interactor = (ClientServerInteractor)result;
			_modeInfo = ClientMasterInteractor.Instance.ModeInfo;
			_modeInfo.HitCountChanged += OnMaxHitCountChanged;

			if (_interactor.Mode == GameMode.Modes.KOTH)
			{
				_updater = new WatchUpdaterKOTH(timeText, isLeft, _interactor, _modeInfo, red, blue);
				Logger.Log($"{_logStart} WatchUpdaterKOTH created!");
			}
			else
			{
				_updater = new WatchUpdater(timeText, isLeft, _interactor, _modeInfo);
				Logger.Log($"{_logStart} WatchUpdater created!");
			}

			Logger.Log($"{_logStart} Timer {gameObject.name} is initialized");
		}
	}

	public void InitPlayer()
	{
		_player = PlayerUtils.LocalPlayer;
		_player.Network.NetworkHitCount.OnValueChanged += OnHitCountChanged;
		// The call with zero hits shows the full indicator set right away.
		OnHitCountChanged(0, 0);
	}

	private void OnDestroy()
	{
		if (_player != null && _player.Network != null)
		{
			_player.Network.NetworkHitCount.OnValueChanged -= OnHitCountChanged;
		}

		if (_modeInfo != null)
		{
			_modeInfo.HitCountChanged -= OnMaxHitCountChanged;
		}
		
		_updater?.Dispose();
	}

    private void Update()
    {
	    _updater?.Tick();
    }

    private void FixedUpdate()
    {
	    if(!visuals.activeInHierarchy)
		    return;
			    
	    if (Physics.Raycast(transform.position, transform.up, out var hit, 1.0f, layerMask)) 
	    {
		    // Each physics step closes a fixed fraction of the gap; with _lerpSpeed 0.2, a scale
		    // of 1 heading to 2 becomes 1.2, then 1.36.
		    transform.localScale = Vector3.Lerp(transform.localScale, Vector3.one * increaseScale, _lerpSpeed);
	    }
	    else 
	    {
		    transform.localScale = Vector3.Lerp(transform.localScale, Vector3.one * _startScale, _lerpSpeed);
	    }
    }
    
    private void OnMaxHitCountChanged(int value)
    {
        // This reads _player, so InitPlayer has to have run before the mode info raises
        // HitCountChanged.
        OnHitCountChanged(0, _player.Network.NetworkHitCount.Value);
    }

    private void OnHitCountChanged(int prevCount, int curCount)
    {
	    // With HitCount 3 and 1 hit taken, activeAmount is 2, so the first two indicators show and
	    // the rest hide. Without mode info, the indicator count is the maximum.
	    int activeAmount = (_modeInfo == null ? indicators.Count : _modeInfo.HitCount) - curCount;
	    UpdateIndicators(activeAmount);
    }
    
    private void UpdateIndicators(int activeAmount)
    {
	    // A zero or negative amount hides every indicator.
	    foreach (var hitIndicator in indicators)
	    {
		    var active = activeAmount > 0;
		    hitIndicator.SetActive(active);
		    activeAmount--;
	    }
    }

    public void UpdateVisualsInfo(VisualsInfo info)
    {
	    if (info is WatchSkinInfo skinInfo)
	    {
		    visuals = info.gameObject;
		    if (skinInfo.Time != null)
		    {
			    timeText = skinInfo.Time;
			    _updater?.UpdateTextSource(timeText);
		    }

		    // A skin with no indicators clears the current list, so later hit updates touch
		    // nothing.
		    if (skinInfo.HitIndicators.Count > 0)
		    {
			    indicators = skinInfo.HitIndicators;
		    }
		    else
		    {
			    indicators.Clear();
		    }

		    Logger.Log($"{_logStart} Visuals info was updated!", this);
	    }
    }
}
