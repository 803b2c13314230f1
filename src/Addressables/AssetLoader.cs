/*
 * Wraps Addressables instantiation in awaitable tasks and pairs it with a release helper. Both
 * load methods create a tracked, unparented instance and return it once the handle's task
 * completes; Unload hands an instance back to Addressables, or destroys it directly when
 * Addressables does not own it.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public static class AssetLoader
{
    public static async Task<GameObject> Load(string assetId)
    {
        AsyncOperationHandle<GameObject> handle = Addressables.InstantiateAsync((object)assetId, (Transform)null, false, true);

        GameObject obj = await handle.Task;

        return obj;
    }

    public static async Task<T> LoadWithType<T>(string assetId) where T : Component
    {
        AsyncOperationHandle<GameObject> handle = Addressables.InstantiateAsync((object)assetId, (Transform)null, false, true);

        GameObject instance = await handle.Task;

        // Only the root GameObject is searched, not its children.
        if(instance.TryGetComponent(out T result) == false)
        {
            throw new System.NullReferenceException($"{typeof(T)} Component of {instance.name} GameObject is null!");
        }

        return result;
    }

    public static void Unload(GameObject obj)
    {
        if(obj == null)
            return;

        if(Addressables.ReleaseInstance(obj) == false)
        {
            Object.Destroy((Object)obj);
        }
    }
}
