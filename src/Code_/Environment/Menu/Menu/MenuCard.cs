/*
 * Drives one menu card: Setup binds it to an id, a texture and a GameObject holding a MenuAction.
 * Interact fires that action at once, or for timed cards only after repeated calls have summed
 * enough frame time. ResetTimer rewinds progress.
 */
using UnityEngine;
using UnityEngine.UI;

public class MenuCard : MonoBehaviour
{
    [SerializeField] private SkinnedMeshRenderer _renderer;
    [SerializeField] private int _materialId;

    public bool HasTimer => _hasTimer;

    private int _id;
    private Texture2D _texture;
    private GameObject _go;
    private MenuAction _action;
    private Image _timer;
    private bool _hasTimer;
    private float _timePassed;
    private float _timerDuration;

    public void Setup(int id, Texture2D texture, GameObject GO, Image timer = null, bool hasTimer = false, float timerDuration = 0)
    {
        _id = id;
        _texture = texture;
        _go = GO;
        _action = _go.GetComponent<MenuAction>();
        // Writes the texture into the material slot chosen by _materialId. Renderer.materials
        // returns per-renderer instances, so other renderers using the same material are left
        // unchanged.
        _renderer.materials[_materialId].SetTexture("_Item", texture);
        _timer = timer;

        if (_timer != null)
            _timer.fillAmount = 0;

        _hasTimer = hasTimer;
        _timePassed = 0f;
        _timerDuration = timerDuration;
    }

    public void Interact()
    {
        if (!_hasTimer)
        {
            PerformInteraction();
            return;
        }

        _timePassed += Time.deltaTime;
        // Meant to be called once per frame. With a 2 s duration the fill grows by deltaTime/2 per
        // call; on reaching 2 s the count restarts at 0, so a held interaction fires again every 2
        // s.
        _timer.fillAmount = _timePassed / _timerDuration;
        if (_timePassed >= _timerDuration)
        {
            _timePassed = 0;
            PerformInteraction();
        }
    }

    private void PerformInteraction()
    {
        Logger.Log($"[{nameof(MenuCard)}] [{nameof(PerformInteraction)}] Trying to interact with card {_id}; Connected GO: {_go.name}");
        _action.Invoke();
    }

    public void ResetTimer()
    {
        _timePassed = 0;
        if (_timer != null)
            _timer.fillAmount = 0;
    }
}
