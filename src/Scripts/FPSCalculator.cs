/*
 * Samples the frame rate on clients about every _updateDelay seconds, shows it on a text label and
 * keeps the last sample in FPS; on a server the label stays empty.
 */
using TMPro;
using UnityEngine;

public class FPSCalculator : MonoBehaviour
{
    public int FPS => _fps;
    
    [SerializeField] private Player _player;
    [SerializeField] private TMP_Text _label;
    [SerializeField] private float _updateDelay;

    private int _fps;
    private float _passedTime;

    private void Start()
    {
        _label.text = string.Empty;
    }

    private void Update()
    {
        if (Utils.IsNotClient)
            return;

        if (_passedTime > _updateDelay)
        {
            // Example: a 0.016 s unscaled frame gives 1 / 0.016 = 62.5, truncated to 62; readings
            // outside 1..255 still update _fps but leave the label unchanged.
            _fps = (int)(1 / Time.unscaledDeltaTime);

            if (_fps > 0 && _fps < 256)
            {
                _label.text = "FPS: " + _fps;
            }

            _passedTime = 0;
        }

        // The timer uses scaled deltaTime, so with a time scale of zero no new samples are taken.
        _passedTime += Time.deltaTime;
    }
}
