/*
 * For logged-in users, opens the shop URL with the Xsolla access token appended as a query
 * parameter.
 */
using UnityEngine;

public class BuyButton : MonoBehaviour
{
    private const string _logStart = "[BuyButton]";

    public void Buy()
    {
        if (!Auth.Instance.LoggedIn) return;

        string url = Shop.Instance.URL + "?token=" + Xsolla.Core.XsollaToken.AccessToken + "&remember_me=false";
        Application.OpenURL(url);
    }
}
