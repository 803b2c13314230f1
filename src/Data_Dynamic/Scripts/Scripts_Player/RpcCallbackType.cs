/// <summary>
/// Callback kinds for RPCs; MarkerInit is the only one.
/// </summary>
public enum RpcCallbackType
{
    MarkerInit
}
