/*
 * Palette swatch: caches its own Image colour in Start and passes it to the assigned picker's
 * SetColor when SendColor is called.
 */
using UnityEngine;
using UnityEngine.UI;

public class ColorPalleteHelper : MonoBehaviour
{
    private Image _image;

    [SerializeField] private ColorPalletePicker _picker;

    private Color _color;

    private void Start()
    {
        _image = GetComponent<Image>();
        if(_image != null) _color = _image.color;
    }
    public void SendColor() => _picker.SetColor(_color);
}
