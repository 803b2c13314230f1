// Stand-in for TMPro (TextMesh Pro): text components, input field and dropdown that keep their values and raise their events.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Text components only store text, fontSize and material, and nothing is laid out or drawn;
    /// TMP_Dropdown.RefreshShownValue is empty, where TextMesh Pro updates the caption from the
    /// selected option.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string _text = string.Empty;

        public virtual string text { get => _text; set => _text = value; }
        public float fontSize { get; set; } = 36f;
        public Material fontMaterial { get => material; set => material = value; }
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [SerializeField] private string _text = string.Empty;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();

        public string text { get => _text; set => SetText(value, true); }

        public void SetTextWithoutNotify(string value) => SetText(value, false);

        private void SetText(string value, bool notify)
        {
            value ??= string.Empty;
            if (_text == value)
            {
                return;
            }
            _text = value;
            if (notify)
            {
                onValueChanged.Invoke(value);
            }
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
            public Sprite image { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField] private List<OptionData> _options = new List<OptionData>();
        [SerializeField] private int _value;
        public DropdownEvent onValueChanged = new DropdownEvent();

        public List<OptionData> options
        {
            get => _options;
            set
            {
                _options = value;
                RefreshShownValue();
            }
        }

        public int value { get => _value; set => SetValue(value, true); }

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        public void AddOptions(List<string> options) => _options.AddRange(options.ConvertAll(o => new OptionData(o)));

        public void AddOptions(List<OptionData> options) => _options.AddRange(options);

        public void ClearOptions()
        {
            _options.Clear();
            _value = 0;
        }

        public void RefreshShownValue()
        {
        }

        private void SetValue(int input, bool notify)
        {
            input = Mathf.Clamp(input, 0, _options.Count - 1);
            if (_value == input || _options.Count == 0)
            {
                return;
            }
            _value = input;
            if (notify)
            {
                onValueChanged.Invoke(input);
            }
        }
    }
}
