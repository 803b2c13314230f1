/*
 * Holds the server's chosen layout for a networked game. Save parses the JSON only to check it and
 * to pick the map from its Environment name. On success it keeps the pre-split parts for
 * CustomLayout to send to clients, sets Loaded and calls onSuccess. A null or empty layout logs an
 * error and returns without calling onSuccess, and earlier state is kept.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using Unity.Collections;
using UnityEngine;

public class CustomLayoutServer : MonoBehaviour
{
    [SerializeField] private GameScenes _gameScenes;

    private const string _logStart = "[CustomLayoutServer]";
    private bool _loaded;
    private Map _map;
    private FixedString4096Bytes[] _parts;

    public bool Loaded => _loaded;
    public Map Map => _map;
    public FixedString4096Bytes[] Parts => _parts;

    public void Save(string layoutTxt, FixedString4096Bytes[] parts, Action onSuccess)
    {
        Logger.Log($"{_logStart} Save");

        var serializer = JsonSerializer.Create();

        using var sr = new StringReader(layoutTxt);
        using var jr = new JsonTextReader(sr);

        var layout = serializer.Deserialize<Layout>(jr);

        if (layout == null || layout.Units.Count == 0)
        {
            Logger.LogError($"{_logStart} Layout is null or empty!");
            return;
        }

        _parts = parts;
        // The map is looked up by the environment scene name saved in the layout.
        _map = _gameScenes.Maps[layout.Environment];
        _loaded = true;

        Logger.Log($"{_logStart} Successfully loaded");
        onSuccess?.Invoke();
    }
}
