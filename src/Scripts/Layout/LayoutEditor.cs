/*
 * In-scene editor for building a unit layout, saving it as a JSON file under the persistent data
 * folder, and loading it back. The editor scene stays loaded while one environment from
 * _environments is loaded additively on top and made active. Placed units are children of
 * _spawnedUnitsContainer. At each _viewRefreshInterval their count is checked against
 * _maxUnitAmount, which sets _canSpawn, gates Save, and updates the UI through UnitsAmountChanged.
 * Save and Load report through StatusChanged(isLoad, success), and the file list goes out through
 * SavedLayoutsLoaded. PlayTest and StopPlayTest reset the target spawners and move the local
 * player.
 */
using NaughtyAttributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using static TMPro.TMP_Dropdown;

public class LayoutEditor : MonoBehaviour
{
    /// <summary>
    /// One placed unit. Type is the key passed to LayoutUnits.GetUnitByType to find the prefab
    /// again on load.
    /// </summary>
    [Serializable]
    public class LayoutUnitInfo
    {
        public Pos Pos;
        public Rot Rot;
        public string Type;
    }

    [Serializable]
    public class EnvironmentScene
    {
        [Scene] public string Name;
    }

    /// <summary>
    /// Plain float fields that map to JSON X, Y and Z, converted from and to Vector3 in Save, Load
    /// and CustomLayout.Load.
    /// </summary>
    [Serializable]
    public struct Pos
    {
        public float X;
        public float Y;
        public float Z;
    }

    /// <summary>
    /// Quaternion components as saved, rounded to two decimals and not renormalized when read back.
    /// </summary>
    [Serializable]
    public struct Rot
    {
        public float X;
        public float Y;
        public float Z;
        public float W;
    }

    /// <summary>
    /// Inclusive limit: a child count equal to it still allows saving.
    /// </summary>
    [SerializeField] private int _maxUnitAmount;
    [SerializeField] private Transform _spawnedUnitsContainer;
    [SerializeField] private Transform _playTestPoint;
    [SerializeField] private LayoutUnits _layoutUnits;
    [SerializeField] private LayoutUnitAmountView _amountView;
    [SerializeField] private PlayerSpawner _playerSpawner;
    [SerializeField] private float _viewRefreshInterval = 1;

    [SerializeField] private List<TargetSpawner> _targetSpawners = new List<TargetSpawner>();

    [SerializeField] private List<EnvironmentScene> _environments = new List<EnvironmentScene>();

    public event UnityAction<bool> UnitsAmountChanged;
    public event UnityAction<bool, bool> StatusChanged;
    public event UnityAction<List<OptionData>> SavedLayoutsLoaded;
    public event UnityAction<string> EnvironmentLoaded;

    private const string _logStart = "[LayoutEditor]";
    /// <summary>
    /// Folder under Application.persistentDataPath holding one file per saved layout, named by the
    /// user.
    /// </summary>
    public const string SaveFolder = "UserLayouts";
    private string _savePath;
    private float _passedTime;
    private bool _canSpawn;
    private string _editorScene;
    /// <summary>
    /// Index into _environments. It starts at 0, so Awake loads the first entry.
    /// </summary>
    private int _curEnvironmentId;

    /// <summary>
    /// True when any loaded scene is named "Layout Editor"; CustomLayoutSpawner uses this to remove
    /// itself from the editor.
    /// </summary>
    public static bool SceneLoaded()
    {
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            if (SceneManager.GetSceneAt(i).name == "Layout Editor")
                return true;
        }

        return false;
    }

    private void Awake()
    {
        _savePath = Path.Combine(Application.persistentDataPath, SaveFolder);
        // Read before any environment loads, while the editor scene is still active.
        // LoadEnvironment keeps only this scene when it unloads the others.
        _editorScene = SceneManager.GetActiveScene().name;
        LoadEnvironment(_curEnvironmentId);
    }

    private void Start()
    {
        _amountView.Init(_spawnedUnitsContainer.childCount, _maxUnitAmount);
        LoadSavedLayouts();
    }

    private void Update()
    {
        // With interval 1, deltaTime adds up until it reaches 1, then the count refreshes and the
        // timer returns to 0. The time in the frame that fires is not added.
        if (_passedTime >= _viewRefreshInterval)
        {
            _passedTime = 0;
            OnUnitsAmountChanged();
        }
        else _passedTime += Time.deltaTime;
    }

    [ContextMenu("Save")]
    public void Save(string fileName)
    {
        // Refreshes the count first so _canSpawn reflects the current children and not a value up
        // to one interval old. Over the limit, Save returns without raising StatusChanged.
        OnUnitsAmountChanged();
        if (!_canSpawn) return;

        var layout = new Layout();
        layout.Environment = _environments[_curEnvironmentId].Name;
        // Collects LayoutUnit components at any depth below the container, while the limit counts
        // only its direct children.
        var playerLayoutUnits = _spawnedUnitsContainer.GetComponentsInChildren<LayoutUnit>();

        for (int i = 0; i < playerLayoutUnits.Length; i++)
        {
            // Rounds through decimal to two places with midpoints away from zero. For example,
            // -0.125f becomes -0.13 and 2.345f becomes 2.35.
            var pos = RoundPos(playerLayoutUnits[i].transform.position);
            var rot = RoundRot(playerLayoutUnits[i].transform.rotation);

            var unit = new LayoutUnitInfo() { Pos = pos, Rot = rot, Type = playerLayoutUnits[i].Type };
            layout.Units.Add(unit);
        }

        // Local functions may be declared after the loop that calls them; they are visible
        // anywhere in Save.
        Pos RoundPos(Vector3 vector)
        {
            Pos pos = new();
            pos.X = (float)Math.Round((decimal)vector.x, 2, MidpointRounding.AwayFromZero);
            pos.Y = (float)Math.Round((decimal)vector.y, 2, MidpointRounding.AwayFromZero);
            pos.Z = (float)Math.Round((decimal)vector.z, 2, MidpointRounding.AwayFromZero);

            return pos;
        }

        Rot RoundRot(Quaternion quaternion)
        {
            Rot rot = new();
            rot.X = (float)Math.Round((decimal)quaternion.x, 2, MidpointRounding.AwayFromZero);
            rot.Y = (float)Math.Round((decimal)quaternion.y, 2, MidpointRounding.AwayFromZero);
            rot.Z = (float)Math.Round((decimal)quaternion.z, 2, MidpointRounding.AwayFromZero);
            rot.W = (float)Math.Round((decimal)quaternion.w, 2, MidpointRounding.AwayFromZero);

            return rot;
        }

        var serializer = JsonSerializer.Create();

        var sb = new StringBuilder();

        using var sw = new StringWriter(sb);
        serializer.Serialize(sw, layout);

        string layoutTxt = sb.ToString();

        try
        {
            // Only folder creation, the write and the list refresh are inside the try. An
            // exception from serializing above is not caught here.
            if (!Directory.Exists(_savePath)) Directory.CreateDirectory(_savePath);

            // The name is trimmed of surrounding spaces and an existing file with that name is
            // overwritten. The list is then rebuilt so a new name appears, and (false, true)
            // reports a successful save.
            File.WriteAllText(Path.Combine(_savePath, fileName.Trim()), layoutTxt);
            LoadSavedLayouts();
            StatusChanged?.Invoke(false, true);
        }
        catch (Exception e)
        {
            StatusChanged?.Invoke(false, false);
            Logger.LogException(e, nameof(Save));
        }
    }

    [ContextMenu("Load")]
    public void Load(string fileName)
    {
        // Destroy takes effect at the end of the frame, so the count refresh at the end of Load is
        // deferred through Utils.W1Frame to avoid counting the removed units.
        Clear();

        if (!Directory.Exists(_savePath)) Directory.CreateDirectory(_savePath);

        string filePath = Path.Combine(_savePath, fileName);
        // A missing file rebuilds the list from the folder and returns without a status event,
        // leaving the editor cleared.
        if (!File.Exists(filePath))
        {
            LoadSavedLayouts();
            return;
        }

        try
        {
            string layoutTxt = File.ReadAllText(filePath);

            var serializer = JsonSerializer.Create();

            using var sr = new StringReader(layoutTxt);
            using var jr = new JsonTextReader(sr);

            var layout = serializer.Deserialize<Layout>(jr);
            // A null or empty layout places nothing, yet still reports (true, true).
            if (layout != null && layout.Units.Count > 0)
            {
                Logger.Log($"{_logStart} Loading {layout.Environment} environment");

                // The environment is matched by scene name; with no match the current environment
                // stays loaded.
                for (int i = 0; i < _environments.Count; i++)
                {
                    if (layout.Environment == _environments[i].Name)
                    {
                        LoadEnvironment(i);
                        break;
                    }
                }

                for (int i = 0; i < layout.Units.Count; i++)
                {
                    var unit = _layoutUnits.GetUnitByType(layout.Units[i].Type);
                    var pos = new Vector3(layout.Units[i].Pos.X, layout.Units[i].Pos.Y, layout.Units[i].Pos.Z);
                    var rot = new Quaternion(layout.Units[i].Rot.X, layout.Units[i].Rot.Y, layout.Units[i].Rot.Z, layout.Units[i].Rot.W);

                    // Parenting under the container makes loaded units count toward the limit and
                    // be found again by Save and Clear.
                    Instantiate(unit, pos, rot, _spawnedUnitsContainer);
                }
            }

            StatusChanged?.Invoke(true, true);
        }
        catch (Exception e)
        {
            StatusChanged?.Invoke(true, false);
            Logger.LogException(e, nameof(Load));
        }

        Utils.W1Frame(OnUnitsAmountChanged);
    }

    private void LoadEnvironment(int id)
    {
        // Unloads every scene except the editor, then adds the chosen environment so only one is
        // present at a time.
        Utils.UnloadAllScenesExcept(_editorScene);
        Utils.LoadScene(_environments[id].Name, LoadSceneMode.Additive, true);
        // Set before the load finishes, so Next and Previous step from the requested environment.
        _curEnvironmentId = id;

        Utils.WaitUntilSceneIsLoaded(_environments[id].Name, () =>
        {
            // Making the environment the active scene once it has loaded puts objects created
            // without a parent into it.
            SceneManager.SetActiveScene(SceneManager.GetSceneByName(_environments[id].Name));
        });
        // Raised right after the load is requested, before the scene has finished loading.
        EnvironmentLoaded?.Invoke(_environments[id].Name);
    }

    public void PlayTest()
    {
        ResetSpawners();

        Utils.W1Frame(() =>
        {
            var curPlayer = PlayerUtils.LocalPlayer;
            curPlayer.transform.localScale = Vector3.one;
            curPlayer.transform.position = _playTestPoint.position;
        });
    }

    public void StopPlayTest()
    {
        ResetSpawners();

        Utils.W1Frame(() =>
        {
            var curPlayer = PlayerUtils.LocalPlayer;
            // Puts the player back at the spawner's scale and point, undoing PlayTest's unit
            // scale.
            curPlayer.transform.localScale = Vector3.one * _playerSpawner.StartScale;
            curPlayer.transform.position = _playerSpawner.SpawnPoint.position;
        });
    }

    private void ResetSpawners()
    {
        for (int i = 0; i < _targetSpawners.Count; i++)
            _targetSpawners[i].GoToStart();
    }

    public void Clear()
    {
        // Removes only LayoutUnit objects below the container; other children stay.
        var layoutUnits = _spawnedUnitsContainer.GetComponentsInChildren<LayoutUnit>();
        for (int i = 0; i < layoutUnits.Length; i++)
            Destroy(layoutUnits[i].gameObject);

        Utils.W1Frame(OnUnitsAmountChanged);
    }

    private void LoadSavedLayouts()
    {
        if (Directory.Exists(_savePath))
        {
            // Each file in the folder becomes one dropdown option named after the file. If the
            // folder is missing or empty, no event fires and the UI keeps its earlier list.
            var taskPaths = new DirectoryInfo(_savePath).GetFiles();
            if (taskPaths.Length > 0)
            {
                List<OptionData> optionDatas = new List<OptionData>();
                for (int i = 0; i < taskPaths.Length; i++)
                    optionDatas.Add(new OptionData(taskPaths[i].Name));

                SavedLayoutsLoaded?.Invoke(optionDatas);
            }
        }
    }

    public void OnUnitsAmountChanged()
    {
        _amountView.UpdateView(_spawnedUnitsContainer.childCount);
        // With a limit of 20, 20 children give true and 21 give false.
        _canSpawn = _spawnedUnitsContainer.childCount <= _maxUnitAmount;
        UnitsAmountChanged?.Invoke(_canSpawn);
    }

    public void LoadNextEnvironment()
    {
        LoadEnvironment(Utils.NextId(_environments, _curEnvironmentId, true));
    }

    public void LoadPreviousEnvironment()
    {
        LoadEnvironment(Utils.PreviousId(_environments, _curEnvironmentId, true));
    }
}
