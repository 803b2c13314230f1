/*
 * Test helpers that build layout fixtures: a LayoutUnits config whose single "Bunkers" bundle
 * holds one prefab per requested unit type, in-memory Layout objects with their units in a row,
 * layout files written as JSON into the save folder under the persistent data path, and a
 * PlayerLayout created inside EngineHost.Build. The picker and board tests write files with these
 * helpers before they build the components that read them.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Layouts
{
    // Layout data as the game keeps it: unit prefabs in a LayoutUnits config, layouts saved under UserLayouts.
    public static class LayoutKit
    {
        public static string Folder => Path.Combine(Application.persistentDataPath, LayoutEditor.SaveFolder);

        /// <summary>
        /// setup runs on each unit after its _type is set and before it is added to the list. With
        /// no types, the bundle holds an empty list.
        /// </summary>
        public static LayoutUnits Units(System.Action<LayoutUnit> setup = null, params string[] types)
        {
            var units = new List<LayoutUnit>();
            foreach (var type in types)
            {
                var prefab = EngineHost.CreatePrefab(type);
                var unit = prefab.AddComponent<LayoutUnit>().Set("_type", type);
                setup?.Invoke(unit);
                units.Add(unit);
            }
            var config = ScriptableObject.CreateInstance<LayoutUnits>();
            config.Set("_list", new List<LayoutUnits.BundleUnits> { new LayoutUnits.BundleUnits { Bundle = "Bunkers", List = units } });
            return config;
        }

        /// <summary>
        /// Unit i sits at X = i, Y = 0, Z = 2.5 with identity rotation (W = 1), so a count of 3
        /// puts units at X 0, 1 and 2. A count of 0 gives a layout with no units.
        /// </summary>
        public static Layout Layout(string environment, int count, string type = "Can")
        {
            var layout = new Layout { Environment = environment };
            for (int i = 0; i < count; i++)
                layout.Units.Add(new LayoutEditor.LayoutUnitInfo { Type = type, Pos = new LayoutEditor.Pos { X = i, Y = 0, Z = 2.5f }, Rot = new LayoutEditor.Rot { W = 1 } });
            return layout;
        }

        public static string Write(string name, string text)
        {
            // The folder is created first so that the write also succeeds on a fresh data path.
            // The name is used as the file name with no extension added.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, name), text);
            return text;
        }

        public static string Write(string name, Layout layout) => Write(name, JsonConvert.SerializeObject(layout));

        public static PlayerLayout PlayerLayout()
        {
            PlayerLayout result = null;
            // The component is created in the Build callback and read back through the closure.
            EngineHost.Build(() => result = new GameObject("PlayerLayout").AddComponent<PlayerLayout>());
            return result;
        }
    }
}
