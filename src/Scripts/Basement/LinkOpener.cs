/*
 * Opens a configured URL, skipping guests unless allowed, and appends the Xsolla access token for
 * signed-in users when enabled.
 */
using UnityEngine;
using Xsolla.Core;

public class LinkOpener : MonoBehaviour
{
    [SerializeField]
    private string _url;
    [SerializeField]
    private bool _useToken = false;
    [SerializeField]
    private bool _openIfGuest = false;

    public void Open()
    {
        // Only an explicit true counts as a guest.
        bool isGuest = Auth.Instance.UserInfo.is_anonymous == true;
        if (isGuest && !_openIfGuest) return;
        
        var url = _url;
        if (_useToken && !isGuest)
        {
            url = $"{_url}?token={XsollaToken.AccessToken}&remember_me=false";
        }
        Application.OpenURL(url);
    }
}
