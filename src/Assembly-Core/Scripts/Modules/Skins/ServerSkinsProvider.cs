/*
 * Keeps the first instance as a persistent singleton that exposes an AllSkins asset. Any later
 * copy destroys its own GameObject.
 */
using UnityEngine;

public class ServerSkinsProvider : MonoBehaviour
{
    public static ServerSkinsProvider Instance { get; private set; }
    public AllSkins AllSkins => _allSkins;

    [SerializeField] private AllSkins _allSkins;

    
    private void Awake()
    {
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }
}
