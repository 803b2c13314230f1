/*
 * Shows preview tiles for one bundle of units at a time, built from a LayoutUnits asset. Awake
 * shows the start bundle and binds each configured button so that it shows its own bundle.
 * ShowBundle removes the container's children and creates one LayoutUnitView per unit in the
 * bundle. OnDestroy removes the button listeners.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using MasterServerToolkit.Extensions;

public class LayoutUnitsBar : MonoBehaviour
{
        [System.Serializable]
        public class BundleButton
        {
                [LayoutBundle]
                public string Bundle;
                public Button Button;
        }
        
        [SerializeField] [LayoutBundle] private string _startBundle;
        [SerializeField] private LayoutUnits _layoutUnits;
        [SerializeField] private LayoutUnitView _viewTemplate;
        [SerializeField] private Transform _container;

        [SerializeField] private List<BundleButton> _bundleButtons = new ();
        
        private string _curBundle;

        private void Awake()
        {
                ShowBundle(_startBundle);
                SubForEvents();       
        }

        private void OnDestroy()
        {
                for (int i = 0; i < _bundleButtons.Count; i++)
                {
                        // RemoveAllListeners also drops any other listeners added to these buttons
                        // elsewhere.
                        _bundleButtons[i].Button.onClick.RemoveAllListeners();        
                }
        }

        private void SubForEvents()
        {
                for (int i = 0; i < _bundleButtons.Count; i++)
                {
                        // Copying the name into a local gives each lambda its own bundle name
                        // instead of sharing the loop variable.
                        var curBundle = _bundleButtons[i].Bundle;
                        _bundleButtons[i].Button.onClick.AddListener(() => ShowBundle(curBundle));
                }
        }

        private void Clear()
        {
                _container.RemoveChildren();
        }

        public void ShowBundle(string bundle)
        {     
                // _curBundle starts as null, so the first call always builds; clicking the bundle
                // already shown does nothing.
                if (_curBundle == bundle) return;
                
                Clear();
                // The bundle name has to exist in _layoutUnits, because GetUnitsFromBundle returns
                // null for an unknown name.
                var units = _layoutUnits.GetUnitsFromBundle(bundle);
                
                for (int i = 0; i < units.Count; i++)
                {
                        var unitView = Instantiate(_viewTemplate, _container);
                        unitView.Init(units[i]);
                }

                _curBundle = bundle;        
        }
}
