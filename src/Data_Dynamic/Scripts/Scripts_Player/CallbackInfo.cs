/*
 * Groups an RPC callback's type, client id, time, and success and error handlers.
 */
using System;
using UnityEngine;

public class CallbackInfo
{
    public RpcCallbackType Type;
    public ulong ClientId;
    public float Time;

    public Action OnSuccess;
    public Action OnError;
}
