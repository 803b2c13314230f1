/*
 * Generic base for a persistent singleton: the first instance claims Instance and survives scene
 * loads, and each later one destroys its own GameObject.
 */
using UnityEngine;

public class SingletonBehaviour<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance { get; protected set; }

    protected virtual void Awake()
    {
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this as T;
        ApplyDontDestroyOnLoad();
    }

    protected virtual void OnDestroy()
    {
        // A destroyed duplicate never clears the live Instance.
        if(Instance == this)
        {
            Instance = null;
        }
    }

    protected virtual void ApplyDontDestroyOnLoad()
    {
        DontDestroyOnLoad(gameObject);
    }
}
