/*
 * On clients, rolls once per load and, on success, spawns a prefab at a set point after the scene
 * becomes active. On the server or after a failed roll, the component removes itself.
 */
using NaughtyAttributes;
using UnityEngine;


public class SurpriseSpawner : MonoBehaviour
{
    #region Serializable Variables
    [SerializeField] private GameObject _objToSpawn;
    [SerializeField] private Transform _spawnPoint;
    [SerializeField, SnapRange(1, 100, 1)] private int _spawnChance;
    #endregion


    #region Unity Methods
    private void Start()
    {
        if (Utils.IsServer)
        {
            Destroy(this);
            return;
        }

        // The int overload excludes the upper bound, so this yields 1 to 100. A _spawnChance of 30
        // spawns on 1 to 30, which is 30 of 100 outcomes.
        var num = Random.Range(1, 101);

        Logger.Log($"[{nameof(SurpriseSpawner)}] Chance: {_spawnChance}; Your number: {num}");

        if (num > _spawnChance)
        {
            Destroy(this);
            return;
        }

        Utils.WaitUntilSceneIsActive(gameObject.scene.name, Spawn);
    }
    #endregion


    #region Private Methods
    private void Spawn()
    {
        Instantiate(_objToSpawn, _spawnPoint.position, Quaternion.identity);
        // The spawner is one-shot, so it removes itself after its single spawn.
        Destroy(this);
    }
    #endregion
}
