/*
 * Signs in once, from Start, by posting an empty body to the token-exchange endpoint with a Basic
 * header built from Credentials. On success it stores the access token and raises LoginHappened.
 * On failure it only logs, so AccessToken stays null and the event never fires. A subscriber added
 * after the response arrives misses the event and has to read AccessToken instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using Xsolla.Core;

// Master server's service-account sign-in to Unity Gaming Services (token exchange of the key id and secret).
public class UGSAuthMaster : MonoBehaviour
{
    [SerializeField]
    private string _projectId;
    [SerializeField]
    private string _environmentId;
    [SerializeField]
    private string _keyId;
    [SerializeField]
    private string _secretKey;

    private const string _logStart = "[UGSAuthMaster]";

    public event Action LoginHappened;

    public string ProjectId => _projectId;
    public string EnvironmentId => _environmentId;
    /// <summary>
    /// For key id abc and secret xyz, this is the Base64 of the UTF-8 bytes of abc:xyz, the usual
    /// Basic auth credential.
    /// </summary>
    public string Credentials => Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_keyId}:{_secretKey}"));
    public string AccessToken { get; private set; }

    private void Start()
    {
        string url = $"https://services.api.unity.com/auth/v1/token-exchange?projectId={_projectId}&environmentId={_environmentId}";
        var headers = new List<WebRequestHeader>
        {
            WebRequestHeader.JsonContentTypeHeader(),
            WebRequestHeader.BasicAuthHeader(Credentials),
        };

        UnityWebRequester.PostRequest<TokenExchangeResponse>(url, null, headers, response =>
        {
            AccessToken = response.Data.AccessToken;
            Logger.Log($"{_logStart} Service account signed in");
            LoginHappened?.Invoke();
        },
        error => Logger.LogError($"{_logStart} Token exchange failed: {error}"));
    }

    private class TokenExchangeResponse
    {
        [JsonProperty("accessToken")]
        public string AccessToken;
    }
}
