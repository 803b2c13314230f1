/*
 * Shows a chosen colour on an Image and a text label. For a logged-in user it also stores the
 * colour as a hex string in the user attribute named by _targetAttribute. SetColor is the entry
 * point: it writes the attribute when auth is ready and a name is set, then updates the view and
 * plays a sound. On login the stored value is read back and applied. On logout the view returns to
 * the Image colour captured in Start.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Xsolla.Demo;

public class ColorPalletePicker : MonoBehaviour
{
    [SerializeField] private Image _image;
    [SerializeField] private TMP_Text _text;
    [SerializeField] private AudioSource _audio;
    [SerializeField] private string _targetAttribute;

    private Color _startColor;
    private void Start()
    {
        _startColor = _image.color;
        if(Auth.Instance != null)
        {
            // This covers a login that finished before Start could subscribe to LoginFinished.
            if (Auth.ExistsAndInitialized && !string.IsNullOrEmpty(_targetAttribute))
            {
                OnLogin();
            }
            Auth.Instance.LogoutHappened += OnLogout;
            Auth.Instance.LoginFinished += OnLogin;
        }
    }
    private void OnDestroy()
    {
        if(Auth.Instance != null)
        {
            Auth.Instance.LogoutHappened -= OnLogout;
            Auth.Instance.LoginFinished -= OnLogin;
        }
    }
    public void SetColor(Color color)
    {
        if(Auth.ExistsAndInitialized && !string.IsNullOrEmpty(_targetAttribute))
        {
            // ToHtmlStringRGB drops alpha, so pure red is saved as "#FF0000".
            string htmlString = "#" + ColorUtility.ToHtmlStringRGB(color);
            UpdateAttribute(htmlString);
        }
        UpdateView(color);
        _audio.Play();
    }
    private void UpdateView(Color color)
    {
        if (_image != null) _image.color = color;
        if (_text != null) _text.color = color;
    }
    private void OnLogout() => UpdateView(_startColor);
    private void OnLogin() => LoadAttribute();
    private void LoadAttribute()
    {
        var attr = UserAttributes.Instance.GetAttribute(_targetAttribute, out var error);
        // An absent attribute, or a value that does not parse as an HTML colour, leaves the view
        // unchanged.
        if (attr is not null && ColorUtility.TryParseHtmlString(attr.value, out var color))
        {
            UpdateView(color);
        }
    }
    private void UpdateAttribute(string htmlColor)
    {
        // Set when adding or changing the attribute reports an error, which stops PushChanges.
        bool changing = false;
        if (Auth.Instance.LoggedIn)
        {
            var attr = UserAttributes.Instance.GetAttribute(_targetAttribute, out var error);
            if (attr is null)
            {
                UserAttributes.Instance.AddNewAttribute(_targetAttribute, htmlColor, out var err);
                if (err != UserAttributes.AttributesError.None)
                {
                    changing = true;
                    Logger.LogError($"[{nameof(ColorPalletePicker)}] Error occured during AddNewAttribute process! ErrorType: {err}");
                }
            }
            else if (attr.value != htmlColor)
            {
                UserAttributes.Instance.ChangeValue(_targetAttribute, htmlColor, out var err);
                if (err != UserAttributes.AttributesError.None)
                {
                    changing = true;
                    Logger.LogError($"[{nameof(ColorPalletePicker)}] Error occured during ChangeValue process! ErrorType: {err}");
                }
            }

            // Changes are also pushed when the stored value already matched and nothing was
            // edited.
            if (!changing) Auth.PushChanges();
        }
        // else - if user isn't logged in we don't save color
    }
}
