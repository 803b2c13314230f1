/*
 * Shows one icon per XR socket for each socket that holds an item, while the player's camera pitch
 * is past _angleThreshold. Sockets and icons are paired by index. Each frame, CheckView decides
 * visibility. While it holds, Show runs once _showDelay has passed, and UpdateState eases each
 * icon toward full or zero scale by its socket's occupancy. Looking away resets the delay and Hide
 * shrinks the visible icons. Show and Hide return early if the state is already set, and each
 * stops the running scale coroutine before starting its own.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;

public class InventoryIcons : MonoBehaviour
{
    [SerializeField]
    private Player _player;
    [SerializeField]
    private List<XRSocketInteractor> _sockets = new List<XRSocketInteractor>();
    [SerializeField]
    private List<Image> _icons = new List<Image>();
    [SerializeField]
    private float _scaleDuration;
    [SerializeField]
    private float _angleThreshold;
    [SerializeField]
    private float _showDelay;

    private bool _active;
    private float _passedTime;

    private void Awake()
    {
        // On a count mismatch the icons are left as they are. Later loops still stop at whichever
        // list is shorter.
        if (_sockets.Count != _icons.Count)
        {
            Debug.LogError($"{gameObject.name} has unequal counts of sockets and icons");
            return;
        }

        foreach (var icon in _icons)
        {
            icon.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        if (CheckView())
        {
            // Show is first called once _passedTime reaches _showDelay. Calls after that return
            // early while _active stays set.
            if (_passedTime>= _showDelay)
            {
                Show();
                _passedTime = 0;
            }
            _passedTime += Time.deltaTime;
            // This runs every frame while looking, but does nothing until Show has set _active.
            UpdateState();
        }
        else
        {
            _passedTime = 0;
            Hide();
        }
    }

    private bool CheckView()
    {
        Vector3 forward = _player.Camera.transform.forward;

        Vector3 direction = forward;
        direction.y = 0;

        float dot = Vector3.Dot(forward, direction);
        float denom = direction.magnitude * forward.magnitude;
        // This is the angle between the view direction and its horizontal projection, so it is the
        // pitch in degrees, negative when looking down. Example: pitch 30° down gives -30, and
        // with a threshold of -20, -30 <= -20 passes.
        float angle = Mathf.Acos(dot / denom) * Mathf.Rad2Deg;
        if (forward.y < 0) angle *= -1;

        // A negative threshold means looking down at least that far, and a positive one means
        // looking up at least that far.
        if (_angleThreshold < 0)
            return angle <= _angleThreshold;
        else
            return angle >= _angleThreshold;
    }

    public void Show()
    {
        if (_active)
            return;

        _active = true;

        StopAllCoroutines();
        // All icons are deactivated here. UpdateState, which runs in the same Update, reactivates
        // the ones whose socket holds an item.
        foreach (var icon in _icons)
        {
            icon.gameObject.SetActive(false);
        }

        List<Image> icons = new List<Image>();
        for (int i = 0; i < _sockets.Count; i++)
        {
            if (i > _icons.Count - 1)
                break;
            if (_sockets[i].hasSelection)
                icons.Add(_icons[i]);
        }

        if (icons.Count > 0)
            StartCoroutine(ChangeScaleRoutine(_scaleDuration, Vector3.zero, Vector3.one, icons, false));
    }

    public void Hide()
    {
        if (_active == false)
            return;

        _active = false;

        StopAllCoroutines();

        List<Image> icons = new List<Image>();
        foreach (var icon in _icons)
        {
            // Only active icons are animated. They stay active at zero scale afterward.
            if (icon.gameObject.activeSelf)
                icons.Add(icon);
        }

        if (icons.Count > 0)
            StartCoroutine(ChangeScaleRoutine(_scaleDuration, Vector3.one, Vector3.zero, icons, true));
    }

    private void UpdateState()
    {
        for (int i = 0; i < _sockets.Count; i++)
        {
            if (_active == false || i > _icons.Count - 1)
                break;
            bool hasSelection = _sockets[i].hasSelection;
            if (hasSelection)
                _icons[i].gameObject.SetActive(true);

            Vector3 toScale = (hasSelection ? Vector3.one : Vector3.zero);
            // The lerp factor is _scaleDuration * deltaTime * 20, so a 0.1 duration at 60 fps
            // moves each icon about 3% of the way per frame.
            _icons[i].transform.localScale = Vector3.Lerp(_icons[i].transform.localScale, toScale, _scaleDuration * Time.deltaTime * 20);
        }
    }

    private IEnumerator ChangeScaleRoutine(float duration, Vector3 start, Vector3 end, List<Image> icons, bool useIconsScale)
    {
        float passedTime = 0;
        List<Vector3> startScales = new List<Vector3>();
        foreach (var icon in icons)
            startScales.Add(icon.transform.localScale);

        foreach (var icon in icons)
            icon.transform.localScale = start;

        while (passedTime < duration)
        {
            // Hide passes true so that icons shrink from the scale they had, recorded before the
            // line above reset them. Show passes false so that icons grow from zero.
            if (useIconsScale)
                for (int i = 0; i < icons.Count; i++)
                    icons[i].transform.localScale = Vector3.Lerp(startScales[i], end, passedTime / duration);
            else
                foreach (var icon in icons)
                    icon.transform.localScale = Vector3.Lerp(start, end, passedTime / duration);

            passedTime += Time.deltaTime;
            yield return null;
        }

        // The loop ends before t reaches 1, so the final scale is set exactly here.
        foreach (var icon in icons)
            icon.transform.localScale = end;
    }
}
