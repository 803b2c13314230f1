/*
 * Wraps one item on a stand: it keeps the skin and its loaded model, enables the press interactor
 * only when the pack is unlocked, and on Dispose returns the model to AssetLoader before
 * destroying itself.
 */
using UnityEngine;

public class StandItem : MonoBehaviour
{
    [SerializeField] private ButtonPointerInteractor _interactor;

    private SkinItem _skin;
    private GameObject _skinObject;


    public SkinItem Skin => _skin;
    public ButtonPointerInteractor Interactor => _interactor;


    public void Init(SkinItem skin, GameObject skinObject, bool unlocked)
    {
        _skin = skin;
        _skinObject = skinObject;
        _interactor.enabled = unlocked;
    }

    public void Unlock()
    {
        _interactor.enabled = true;
    }

    public void Dispose()
    {
        AssetLoader.Unload(_skinObject);
        Destroy(gameObject);
    }
}
