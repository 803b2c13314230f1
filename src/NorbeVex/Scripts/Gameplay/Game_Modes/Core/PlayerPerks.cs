/*
 * Drives UI toggles that each choose a pod pack. Init binds every PackToggle to the local player
 * and switches on the toggle whose capacity matches the saved GeneralSettings.PodPack value.
 * Switching a toggle on sets the pod belt capacity and applies its mobility boost. On destroy each
 * toggle unsubscribes, and any toggle that is on saves its capacity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PlayerPerks : MonoBehaviour
{
    private const string _logStart = "[PlayerPerks]";

    [SerializeField]
    private List<PackToggle> _toggles = new List<PackToggle>();

    public void Init()
    {
        for (int i = 0; i < _toggles.Count; i++)
        {
            // Each toggle stores whatever PlayerUtils.LocalPlayer returns at this moment, so Init
            // has to run once the local player exists.
            _toggles[i].Init(PlayerUtils.LocalPlayer);
        }
    }

    private void OnDestroy()
    {
        for (int i = 0; i < _toggles.Count; i++)
        {
            // Dispose runs in list order, so if several toggles are on, the last one's capacity is
            // the saved value.
            _toggles[i].Dispose();
        }
    }

    [Serializable]
    public class PackToggle
    {
        public Toggle Toggle;
        public float SpeedMultiplier;
        public int PackCapacity;

        private bool _prevState;
        private Player _player;

        public void Init(Player player)
        {
            _player = player;

            Toggle.onValueChanged.AddListener(OnToggleValueChanged);
            // LoadState runs after the listener is added, so setting isOn to true fires
            // OnToggleValueChanged and applies the pack at once.
            LoadState();
        }

        public void Dispose()
        {
            Toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
            SaveState();
        }

        private void OnToggleValueChanged(bool value)
        {
            // Repeated values are skipped, and a switch to off only records the new state.
            if (_prevState == value)
            {
                return;
            }

            if (value)
            {
                _player.Data.PodBelt.UpdateCapacity(PackCapacity);
                _player.ApplyMobilityBoost(SpeedMultiplier, true);
            }

            _prevState = Toggle.isOn;
        }

        private void LoadState()
        {
            if (DataSerializer.TryLoadValue(GeneralSettings.PodPack, out int result))
            {
                Logger.Log($"{_logStart} Capacity: {PackCapacity}; Loaded value: {result}");

                // Toggles are matched by capacity alone, so every toggle with the saved capacity
                // is switched on.
                if (result == PackCapacity)
                {
                    Toggle.isOn = true;
                }
            }
        }

        private void SaveState()
        {
            if (Toggle.isOn)
            {
                DataSerializer.Save(GeneralSettings.PodPack, PackCapacity);
                Logger.Log($"{_logStart} Capacity: {PackCapacity}; Saved value: {PackCapacity}");
            }
        }
    }
}
