/*
 * A shop swatch that shows a color skin and can be clicked only once it is unlocked.
 */
using UnityEngine;
using UnityEngine.UI;

public class ColorStandItem : MonoBehaviour
{
    [SerializeField] private ButtonPointerInteractor _interactor;
    [SerializeField] private Image _image;

    private ColorSkinItem _skin;

    public ColorSkinItem Skin => _skin;
    public ButtonPointerInteractor Interactor => _interactor;

    public void Init(ColorSkinItem skin, bool unlocked)
    {
        _skin = skin;
        var color = _skin.Color;
        // Color is a struct, so forcing full alpha changes only this copy, not the asset.
        color.a = 1f;
        _image.color = color;
        _interactor.enabled = unlocked;
    }

    public void Unlock()
    {
        _interactor.enabled = true;
    }

    public void Dispose()
    {
        Destroy(gameObject);
    }
}
