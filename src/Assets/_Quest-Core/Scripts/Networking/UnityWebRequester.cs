/*
 * Wraps WebRequestHelper's GET, POST and DELETE calls so each finished UnityWebRequest is
 * classified by status code and turned into a UWRResponse for onComplete or onError. Status 0 or
 * 500 and above counts as a server error, and 400 to 499 as a client error; for these the body is
 * parsed as a UWRError to fill the error fields. Other codes count as success, and the generic
 * path also parses the body into T, failing with ParseFailed when that yields null. UWRResponse
 * then exposes the status ranges and a readable summary.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Scripting;
using Xsolla.Core;

public static class UnityWebRequester
{
    /// <summary>
    /// Both callbacks are optional; when one is missing, that outcome is simply dropped.
    /// </summary>
    public static void PostRequest<T>(string url, object jsonObject, List<WebRequestHeader> requestHeaders, Action<UWRResponse<T>> onComplete = null, Action<UWRResponse<T>> onError = null) where T : class
    {
        WebRequestHelper.Instance.PostUnityRequestNoAnalytics(url, jsonObject, requestHeaders,
            (request) =>
            {
                if (ProcessResponse(request, out UWRResponse<T> response))
                {
                    onComplete?.Invoke(response);
                }
                else
                {
                    onError?.Invoke(response);
                }
            });
    }

    public static void GetRequest<T>(string url, List<WebRequestHeader> requestHeaders, Action<UWRResponse<T>> onComplete = null, Action<UWRResponse<T>> onError = null) where T : class
    {
        WebRequestHelper.Instance.GetUnityRequestNoAnalytics(url, requestHeaders,
            (request) =>
            {
                if (ProcessResponse(request, out UWRResponse<T> response))
                {
                    onComplete?.Invoke(response);
                }
                else
                {
                    onError?.Invoke(response);
                }
            });
    }

    /// <summary>
    /// DELETE uses the non-generic ProcessResponse, so any response body is ignored on success and
    /// only the status code is reported.
    /// </summary>
    public static void DeleteRequest(string url, List<WebRequestHeader> requestHeaders, Action<UWRResponse> onComplete = null, Action<UWRResponse> onError = null)
    {
        WebRequestHelper.Instance.DeleteUnityRequestNoAnalytics(url, requestHeaders,
            (request) =>
            {
                if (ProcessResponse(request, out UWRResponse response))
                {
                    onComplete?.Invoke(response);
                }
                else
                {
                    onError?.Invoke(response);
                }
            });
    }

    public static List<string> AddParamsToQueryParams(List<string> queryParams, string key, string value)
    {
        // Key and value are escaped separately before they are joined, so an '=' or '&' inside
        // either cannot break the pair. The list passed in is changed in place and also returned;
        // for example, key "page" and value "2" append "page=2".
        key = UnityWebRequest.EscapeURL(key);
        value = UnityWebRequest.EscapeURL(value);
        queryParams.Add($"{key}={value}");
        return queryParams;
    }

    private static bool ProcessResponse(UnityWebRequest webRequest, out UWRResponse response)
    {
        string responseJson = webRequest.downloadHandler.text;
        // Code 0 means no HTTP response arrived, so it is grouped with server errors; every other
        // code below 400, including 3xx, falls through to success.
        bool isServerError = webRequest.responseCode >= 500 || webRequest.responseCode == 0;
        bool isClientError = webRequest.responseCode >= 400 && webRequest.responseCode < 500;

        if (isServerError || isClientError)
        {
            // When the error body parses to null, ErrorType is NetworkError for status 0 and
            // Unknown otherwise, and ErrorText notes that parsing failed.
            UWRError errorObj = responseJson != null ? ParseUtils.FromJson<UWRError>(responseJson) : null;
            if (errorObj != null)
            {
                response = new UWRResponse((int)webRequest.responseCode, webRequest.error, errorObj);
            }
            else
            {
                response = new UWRResponse
                {
                    StatusCode = (int)webRequest.responseCode,
                    ErrorText = $"{webRequest.error}\n Couldn't parse response error!",
                    ErrorType = webRequest.responseCode == 0 ? UWRErrorType.NetworkError : UWRErrorType.Unknown
                };
            }
            return false;
        }
        else
        {
            response = new UWRResponse
            {
                StatusCode = (int)webRequest.responseCode
            };
            return true;
        }
    }

    private static bool ProcessResponse<T>(UnityWebRequest webRequest, out UWRResponse<T> response) where T : class
    {
        string responseJson = webRequest.downloadHandler.text;
        bool isServerError = webRequest.responseCode >= 500 || webRequest.responseCode == 0;
        bool isClientError = webRequest.responseCode >= 400 && webRequest.responseCode < 500;

        if (isServerError || isClientError)
        {
            UWRError errorObj = responseJson != null ? ParseUtils.FromJson<UWRError>(responseJson) : null;
            if (errorObj != null)
            {
                response = new UWRResponse<T>((int)webRequest.responseCode, webRequest.error, errorObj);
            }
            else
            {
                response = new UWRResponse<T>
                {
                    StatusCode = (int)webRequest.responseCode,
                    ErrorText = $"{webRequest.error}\n Couldn't parse response error!",
                    ErrorType = webRequest.responseCode == 0 ? UWRErrorType.NetworkError : UWRErrorType.Unknown
                };
            }
            return false;
        }
        else
        {
            // A 2xx or 3xx reply whose body parses to null still goes to onError, with ErrorType
            // ParseFailed.
            T responseData = responseJson != null ? ParseUtils.FromJson<T>(responseJson) : default;
            if (responseData != null)
            {
                response = new UWRResponse<T>
                {
                    StatusCode = (int)webRequest.responseCode,
                    Data = responseData
                };
                return true;
            }
            else
            {
                response = new UWRResponse<T>
                {
                    StatusCode = (int)webRequest.responseCode,
                    ErrorText = $"{webRequest.error}\n Couldn't parse response data!",
                    ErrorType = UWRErrorType.ParseFailed
                };
                return false;
            }
        }
    }

    private static void LogRequest(UnityWebRequest webRequest)
    {
        string log = "======================================================";

        string responseJson = webRequest.downloadHandler.text;

        log += $"\nWebRequest: {webRequest.url}";

        string authHeader = webRequest.GetResponseHeader("Authorization");
        // When an Authorization header is present, only a redacted marker is written, never its
        // value.
        if (!String.IsNullOrEmpty(authHeader)) log += "\n\nAuthorization: <redacted>";

        byte[] reqData = webRequest.uploadHandler?.data;
        if (reqData != null)
        {
            // The uploaded body is decoded as UTF-8 so a JSON request appears as text.
            string requestJson = System.Text.Encoding.UTF8.GetString(reqData);
            log += $"\n\nRequest: {requestJson}";
        }

        if (!String.IsNullOrEmpty(responseJson)) log += $"\n\nResponse: {responseJson}";

        log += "\n======================================================";

        Logger.Log($"{log}\n");
    }
}

[Serializable]
public class UWRError
{
    [JsonProperty("title")] public string Title;
    [JsonProperty("detail")] public string Detail;
    [JsonProperty("code")] public int Code;
    [JsonProperty("type")] public string Type;
    [JsonProperty("status")] public int Status;
    [JsonProperty("requestId")] public string RequestId;

    /// <summary>
    /// Preserve keeps Unity's code stripping from removing this parameterless constructor, which no
    /// code here calls directly.
    /// </summary>
    [Preserve]
    public UWRError() { }
}

public class UWRResponse
{
    public virtual object Content => null;
    public int StatusCode { get; set; }
    public string ErrorText { get; set; }
    public UWRError Error { get; set; }
    public UWRErrorType ErrorType { get; set; }
    /// <summary>
    /// A status of 0 falls in none of these ranges, so all four checks return false for it.
    /// </summary>
    public bool IsSuccessful => StatusCode >= 200 && StatusCode < 300;
    public bool IsRedirection => StatusCode >= 300 && StatusCode < 400;
    public bool IsClientError => StatusCode >= 400 && StatusCode < 500;
    public bool IsServerError => StatusCode >= 500 && StatusCode < 600;

    public UWRResponse() { }

    public UWRResponse(int statusCode, string errorText, UWRError error)
    {
        StatusCode = statusCode;
        ErrorText = errorText;
        Error = error;
        // error must be non-null here, because its Code is read.
        ErrorType = GetErrorType(error.Code, statusCode);
    }

    private UWRErrorType GetErrorType(int errorCode, int statusCode)
    {
        // Order matters here. Code 0 is Unknown even on a 5xx, and any other code with status 500
        // or above becomes NetworkError before codes 50 to 52 are checked. So code 50 maps to
        // TooManyRequests with status 429 but to NetworkError with status 503.
        return errorCode switch
        {
            0 => UWRErrorType.Unknown,
            _ when statusCode >= 500 => UWRErrorType.NetworkError,
            50 => UWRErrorType.TooManyRequests,
            51 => UWRErrorType.InvalidToken,
            52 => UWRErrorType.TokenExpired,
            _ => UWRErrorType.Unknown
        };
    }

    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        // Example: StatusCode 404, ErrorType Unknown, no Error and ErrorText "x" give "Error:
        // Unknown. Status code: 404. Error text: x."
        if (!IsSuccessful)
        {
            builder.Append($"Error: {ErrorType}.");
        }
        else
        {
            builder.Append($"Successfull.");
        }

        builder.Append($" Status code: {StatusCode}.");

        if (Error != null)
        {
            builder.Append($" Error code: {Error.Code}.");
        }
        if (!String.IsNullOrEmpty(ErrorText))
        {
            builder.Append($" Error text: {ErrorText}.");
        }

        return builder.ToString();
    }
}

public class UWRResponse<T> : UWRResponse
{
    public T Data { get; set; }
    /// <summary>
    /// Content returns Data boxed as object, so code that holds the base type can read the payload;
    /// the base class returns null.
    /// </summary>
    public override object Content => Data;

    public UWRResponse() { }

    public UWRResponse(int statusCode, string errorText, UWRError error) : base(statusCode, errorText, error) { }
}
