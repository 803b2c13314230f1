// Stand-in for UnityEngine.UI (Unity UI) and UnityEngine.Canvas: graphics and selectables that keep their values and raise their events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private Material _material;

        public virtual Color color { get => _color; set => _color = value; }
        public virtual Material material { get => _material; set => _material = value; }
        public virtual Material materialForRendering => material;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] private float _fillAmount = 1f;

        public Sprite sprite { get; set; }
        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        /// <summary>
        /// Nothing in this stub raises onClick on a click or submit, as Unity's Button does when it
        /// is interactable; callers must call Invoke themselves.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] private bool _isOn;
        [SerializeField] private ToggleGroup _group;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn { get => _isOn; set => Set(value, true); }

        public ToggleGroup group
        {
            get => _group;
            set
            {
                _group?.Unregister(this);
                _group = value;
                if (isActiveAndEnabled)
                {
                    _group?.Register(this);
                }
            }
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void OnEnable() => _group?.Register(this);

        private void OnDisable() => _group?.Unregister(this);

        private void Set(bool value, bool notify)
        {
            if (_isOn == value)
            {
                return;
            }
            _isOn = value;
            if (_group != null && _group.isActiveAndEnabled && (_isOn || (!_group.AnyTogglesOn() && !_group.allowSwitchOff)))
            {
                _isOn = true;
                _group.NotifyToggleOn(this, notify);
            }
            if (notify)
            {
                onValueChanged.Invoke(_isOn);
            }
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        private readonly List<Toggle> _toggles = new List<Toggle>();

        public bool allowSwitchOff;

        internal void Register(Toggle toggle)
        {
            if (!_toggles.Contains(toggle))
            {
                _toggles.Add(toggle);
            }
        }

        internal void Unregister(Toggle toggle) => _toggles.Remove(toggle);

        public bool AnyTogglesOn() => _toggles.Exists(t => t.isOn);

        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (var other in _toggles.ToArray())
            {
                if (other != toggle)
                {
                    if (sendCallback)
                    {
                        other.isOn = false;
                    }
                    else
                    {
                        other.SetIsOnWithoutNotify(false);
                    }
                }
            }
        }
    }

    public class Scrollbar : Selectable
    {
        [SerializeField] private float _size = 0.2f;

        public float size { get => _size; set => _size = Mathf.Clamp01(value); }
    }

    public class InputField : Selectable
    {
        /// <summary>
        /// Setting text raises no event here; Unity's InputField reports changes through
        /// onValueChanged.
        /// </summary>
        public string text { get; set; } = string.Empty;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        /// <summary>
        /// All four layout methods are empty, so no child is sized or placed, unlike Unity's layout
        /// groups.
        /// </summary>
        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        public virtual void SetLayoutHorizontal()
        {
        }

        public virtual void SetLayoutVertical()
        {
        }
    }

    public class GridLayoutGroup : LayoutGroup
    {
    }
}
