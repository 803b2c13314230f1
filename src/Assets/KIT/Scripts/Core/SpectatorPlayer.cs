/*
 * Drives a local spectator camera. The copy owned by this client, or any copy when offline,
 * handles input; other copies destroy their local-only objects and components and disable
 * themselves. Each frame, Update either moves the view to a followed player's GoPro transform or
 * places a snap indicator over the nearest player within _snapRadius. It then reads keys for
 * toggling the HUD, following a player and jumping to fixed viewpoints. Entering or leaving follow
 * mode swaps _baseFOV between the fish-eye FOV and the start FOV and restarts the FOV animation.
 * Scene loads open the blink effect and deactivate EventSystems, and a client disconnect returns
 * the player to _startScene.
 */
using NaughtyAttributes;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public class SpectatorPlayer : MonoBehaviour
{
    [SerializeField] private NetworkObject _no;
    [SerializeField] private CameraSpectator _spectator;
    [SerializeField] private Camera _camera;
    [SerializeField, Scene] private string _startScene;
    [SerializeField] private Blink _blink;
    [SerializeField] private StatusBar _statusBar;
    [SerializeField] private Scoreboard _scoreboard;
    [SerializeField] private GameObject _eventSystemObj;
    /// <summary>
    /// Objects and components that only the local spectator needs; Start destroys them on remote
    /// copies.
    /// </summary>
    [SerializeField] private List<GameObject> _localOnlyObjects = new List<GameObject>();
    [SerializeField] private List<Component> _localOnlyComponents = new List<Component>();
    private const string _logStart = "[SpectatorPlayer]";
    private const string _fovSetting = "FOVSettings";
    private const string _snapSetting = "SnapSettings";
    private const string _controlSetting = "ControlSettings";
    [Foldout(_controlSetting), SerializeField] private Key _hudKey;
    [Foldout(_controlSetting), SerializeField] private Key _followKey;
    [Foldout(_controlSetting), SerializeField] private Key _pos1Key;
    [Foldout(_controlSetting), SerializeField] private Key _pos2Key;
    [Foldout(_controlSetting), SerializeField] private Key _pos3Key;
    [Foldout(_fovSetting), SerializeField] private float _zoomDuration;
    [Foldout(_fovSetting), SerializeField, SnapRange(10f, 300f, 5f)] private float _zoomFOV;
    [Foldout(_fovSetting), SerializeField, SnapRange(10f, 300f, 5f)] private float _fishEyeFOV;
    [Foldout(_snapSetting), SerializeField, SnapRange(1f, 50f)] private float _snapRadius;
    [Foldout(_snapSetting), SerializeField] private GameObject _snapIndicator;
    [Foldout(_snapSetting), SerializeField, SnapRange(0f, 5f, .05f)] private float _snapIndicatorHeightModifier;
    private StartArea _areaRed;
    private StartArea _areaBlue;
    private float _startFOV;
    /// <summary>
    /// The FOV the camera returns to when not zoomed: _startFOV normally, _fishEyeFOV while
    /// following a player.
    /// </summary>
    private float _baseFOV;
    /// <summary>
    /// ToggleFOV flips this; true means the camera is animating to _baseFOV, false means it is
    /// animating to _zoomFOV.
    /// </summary>
    private bool _zoomed = false;
    /// <summary>
    /// OnFirstPreparation sets this; until then the three viewpoint keys are ignored.
    /// </summary>
    private bool _gameModeStarted = false;
    private bool _followingPlayer = false;
    private Transform _followTarget;
    private Player _followPlayer;
    public Blink Blink => _blink;
    private bool IsLocalOrOffline => (_no.IsLocalPlayer || Utils.IsOffline);
    public bool IsLocalPlayer => _no.IsLocalPlayer;

    private void Start()
    {
        // Remote copies must not keep another client's cameras, UI or input, so the local-only
        // pieces are destroyed and Update stops running.
        if (!IsLocalOrOffline)
        {
            for (int i = 0; i < _localOnlyComponents.Count; i++) Destroy(_localOnlyComponents[i]);
            for (int i = 0; i < _localOnlyObjects.Count; i++) Destroy(_localOnlyObjects[i]);

            enabled = false;
            return;
        }

        _startFOV = _camera.fieldOfView;
        _baseFOV = _startFOV;

        SceneManager.sceneLoaded += OnSceneLoaded;
        // sceneLoaded only fires for scenes loaded after subscribing, so the scene that is already
        // active is handled here directly.
        OnSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);

        _blink.WaitAndOpen(1f, false);

        if (NetworkManager.Singleton != null) NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;

        _spectator.UpdateState(true);
    }
    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;

        if (NetworkManager.Singleton != null) NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
    }
    private void OnClientDisconnected(ulong id)
    {
        // A disconnect during a deliberate exit is ignored; any other disconnect sends the
        // spectator back to the start scene.
        if (ModeExit.Instance.Exitting) return;
        Utils.LoadScene(_startScene, true);
    }

    private void Update()
    {
        if (!IsLocalOrOffline) return;
        if (Keyboard.current == null) return;

        // In follow mode the indicator is hidden and the view copies the target's pose. If the
        // player is gone, is not alive in the round or has no target, follow mode ends and the
        // rest of this frame's input is skipped.
        if (_followingPlayer)
        {
            _snapIndicator.SetActive(false);
            if (_followPlayer != null && _followPlayer.AliveInRound)
            {
                if (_followTarget != null)
                {
                    transform.SetPositionAndRotation(_followTarget.position, _followTarget.rotation);

                }
                else
                {
                    UpdateFollowState(false);
                    return;
                }
            }
            else
            {
                UpdateFollowState(false);
                return;
            }
        }

        else
        {
            Player pointPlayer = FindClosestPlayer();
            _snapIndicator.SetActive(pointPlayer != null);
            if(pointPlayer != null)
            {
                Vector3 calcPoint = pointPlayer.Data.GoProIndicator.transform.position;
                calcPoint.y += _snapIndicatorHeightModifier;
                _snapIndicator.transform.position = calcPoint;
            }
        }

        // At most one of the HUD, follow and viewpoint keys is handled per frame, in that
        // priority; the right mouse button is checked separately.
        if (Keyboard.current[_hudKey].wasReleasedThisFrame)
        {
            ToggleHUD();
        }
        else if (Keyboard.current[_followKey].wasReleasedThisFrame)
        {
            if (_followingPlayer)
            {
                UpdateFollowState(false);
            }
            else
            {
                UpdateFollowState(true);
            }
        }

        else if (_gameModeStarted)
        {
            if (Keyboard.current[_pos1Key].wasReleasedThisFrame)
            {
                GoToPoint(1);
            }
            else if (Keyboard.current[_pos2Key].wasReleasedThisFrame)
            {
                GoToPoint(2);
            }
            else if (Keyboard.current[_pos3Key].wasReleasedThisFrame)
            {
                GoToPoint(3);
            }
        }
        if (Mouse.current == null) return;

        if (Mouse.current.rightButton.wasReleasedThisFrame)
        {
            ToggleFOV();
        }
    }
    /// <summary>
    /// Scans the registry for the nearest player within _snapRadius; because of &lt;=, a later
    /// player at the same distance wins. If nobody is in range, minDist keeps its starting value
    /// and null is returned. With radius 10, players at 12 and 30 give null, while players at 8 and
    /// 4 give the one at 4.
    /// </summary>
    private Player FindClosestPlayer()
    {
        if (PlayersRegistry.Count == 0) return null;

        float minDist = float.MaxValue;
        float currentDist = minDist;
        int minIndex = 0;
        for (int i = 0; i < PlayersRegistry.Players.Count; i++)
        {
            Player p = (Player)PlayersRegistry.Players[i];
            float dist = Utils.DistanceTo(this, p);
            if (dist > _snapRadius) continue;

            if (dist <= minDist)
            {
                minDist = dist;
                minIndex = i;
            }
        }
        if (minDist == currentDist)
        {
            return null;
        }
        Player player = (Player)PlayersRegistry.Players[minIndex];
        return player;
    }
    private void UpdateFollowState(bool value)
    {
        if (value)
        {
            // Following needs a player inside _snapRadius; without one, an error is logged and the
            // current state is left as it is.
            Player player = FindClosestPlayer();

            if (player == null)
            {
                Logger.LogError($"{_logStart} Closest Player is null!");
                return;
            }

            _followPlayer = player;
            _followTarget = player.Data.GoPro.transform;
        }
        else
        {
            _followPlayer = null;
            _followTarget = null;
        }
        // Stops any running FOV animation. Clearing _zoomed means the ToggleFOV call below flips
        // it to true and animates to the new _baseFOV: fish-eye when following, the start FOV
        // otherwise.
        StopAllCoroutines();
        _followingPlayer = value;
        _spectator.UpdateState(!value);
        _baseFOV = value ? _fishEyeFOV : _startFOV;
        _zoomed = false;
        ToggleFOV();
    }
    public void OnFirstPreparation()
    {
        _gameModeStarted = true;
    }
    private void GoToPoint(int pointId)
    {
        // Every viewpoint jump ends follow mode first, which also restarts the FOV animation.
        UpdateFollowState(false);
        
        // Start areas are looked up the first time they are needed. Every area that is not Red is
        // stored as the blue area, and the lookup repeats on later calls as long as no Red area
        // has been found.
        if(_areaRed == null)
        {
            if(ObjectsRegistry.TryGetObjectsOfType(typeof(StartArea), out var sAreas))
            {
                for (int i = 0; i < sAreas.Count; i++)
                {
                    StartArea sArea = (StartArea)sAreas[i];
                    if(sArea.Team == TeamName.Red)
                    {
                        _areaRed = sArea;
                    }
                    else
                    {
                        _areaBlue = sArea;
                    }
                }
            }    
        }
        // Points 1 and 2 place the camera 3 units up over the Red or Blue start area, facing along
        // that area's right axis. Point 3 moves to (0, 3, 0) and keeps the current rotation. Other
        // ids only end follow mode.
        switch (pointId)
        {
            case 1:
                if(_areaRed != null)
                {
                    Vector3 pos = _areaRed.transform.position;
                    pos.y = 3f;
                    transform.position = pos;
                    transform.forward = _areaRed.transform.right;
                }
                break;
            case 2:
                if (_areaBlue != null)
                {
                    Vector3 pos = _areaBlue.transform.position;
                    pos.y = 3f;
                    transform.position = pos;
                    transform.forward = _areaBlue.transform.right;
                }
                break;
            case 3:
                transform.position = new Vector3(0, 3, 0);
                break;
        }    
    }
    private void ToggleHUD()
    {
        // The scoreboard and status bar are toggled together, using the scoreboard's Hidden flag
        // as the shared state.
        if (_scoreboard.Hidden)
        {
            _scoreboard.Show();
            _statusBar.Show();
        }
        else
        {
            _scoreboard.Hide();
            _statusBar.Hide();
        }
    }
    private void ToggleFOV()
    {
        // Switches between _baseFOV and _zoomFOV. The previous animation is stopped first so that
        // only one coroutine writes the camera FOV.
        StopAllCoroutines();
        _zoomed = !_zoomed;
        float to = _zoomed ? _baseFOV : _zoomFOV;
        StartCoroutine(AnimateFOVRoutine(_zoomDuration, to));
    }
    /// <summary>
    /// Interpolates from the current FOV, so an interrupted animation carries on from where it
    /// stopped. For example, going from 60 to 30 over 0.4 s gives 45 after 0.2 s. A duration of 0
    /// or less skips the loop, and the final line sets the exact target.
    /// </summary>
    private IEnumerator AnimateFOVRoutine(float duration, float target)
    {
        float start = _camera.fieldOfView;
        float passedTime = 0f;
        while(passedTime < duration)
        {
            _camera.fieldOfView = Mathf.Lerp(start, target, passedTime / duration);
            passedTime += Time.deltaTime;
            yield return null;
        }
        _camera.fieldOfView = target;
    }
    private void OnSceneLoaded(Scene scene, LoadSceneMode loadMode)
    {
        // The start scene is skipped; on any other scene the blink opens and EventSystems are
        // deactivated.
        if (scene.name == _startScene) return;

        _blink.OpenEyes(true, true);

        CheckForExcessEventSystem();
    }
    private void CheckForExcessEventSystem()
    {
        // Deactivates every EventSystem that FindObjectsByType returns, including any in the newly
        // loaded scene.
        EventSystem[] systems = FindObjectsByType<EventSystem>(FindObjectsSortMode.None);

        foreach (EventSystem system in systems)
        {
            system.gameObject.SetActive(false);
        }
    }
}
