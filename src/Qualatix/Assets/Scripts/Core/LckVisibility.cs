/*
 * Copies a Player's camera culling mask onto a list of extra cameras and repeats the copy on each
 * PlayerVisibilityChanged event. When _liv is set, Awake looks for a Player on the root object and
 * initialises with it; otherwise Init has to be called with an owner. Init applies the mask right
 * away, and OnDestroy unsubscribes.
 */
using System.Collections.Generic;
using UnityEngine;

public class LckVisibility : MonoBehaviour
{
        [SerializeField] private bool _liv;
        [SerializeField] private List<Camera> _cams = new List<Camera>();

        private Player _owner;

        private void Awake()
        {
                if (!_liv) return;
                
                if (transform.root.TryGetComponent(out Player player))
                {
                        Init(player);
                }
        }

        public void Init(Player owner)
        {
                // Each call to Init adds another subscription to the owner's event.
                _owner = owner;
                _owner.PlayerVisibilityChanged += OnPlayerVisibilityChanged;
                OnPlayerVisibilityChanged();
        }

        private void OnDestroy()
        {
                if (_owner != null)
                {
                        _owner.PlayerVisibilityChanged -= OnPlayerVisibilityChanged;        
                }
        }

        private void OnPlayerVisibilityChanged()
        {
                for (int i = 0; i < _cams.Count; i++)
                {
                        _cams[i].cullingMask = _owner.Camera.cullingMask;
                }     
        }
}
