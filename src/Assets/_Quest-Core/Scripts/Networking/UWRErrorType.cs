/// <summary>
/// Failure kinds for web requests: network, rate limit, token, parse or unknown.
/// </summary>
public enum UWRErrorType
{
    Unknown,
    NetworkError,
    TooManyRequests,
    InvalidToken,
    TokenExpired,
    ParseFailed
}
