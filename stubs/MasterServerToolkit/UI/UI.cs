// Stand-in for MasterServerToolkit.UI (MasterServerToolkit): views shown and hidden through a CanvasGroup, labels, buttons.
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MasterServerToolkit.UI
{
    public class UIView : MonoBehaviour
    {
        [SerializeField] protected bool hideOnStart = true;
        protected CanvasGroup canvasGroup;

        public bool IsVisible { get; private set; } = true;

        protected virtual void Awake()
        {
            canvasGroup = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();
        }

        protected virtual void Start()
        {
            if (hideOnStart) Hide(true);
        }

        /// <summary>
        /// The instantly argument is ignored in this stub, so visibility switches at once;
        /// MasterServerToolkit's UIView fades the view in or out over time unless told to act
        /// instantly.
        /// </summary>
        public void Show(bool instantly = false)
        {
            SetVisible(true);
            OnShow();
        }

        /// <summary>
        /// As in Show, instantly has no effect here and the view is hidden at once.
        /// </summary>
        public void Hide(bool instantly = false)
        {
            SetVisible(false);
            OnHide();
        }

        private void SetVisible(bool visible)
        {
            IsVisible = visible;
            canvasGroup.alpha = visible ? 1f : 0f;
            canvasGroup.interactable = canvasGroup.blocksRaycasts = visible;
        }

        protected virtual void OnShow() { }
        protected virtual void OnHide() { }
    }

    // Text goes to the TMP_Text on this object or its children when there is one.
    public class UILable : MonoBehaviour
    {
        private string _text = string.Empty;

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                var label = GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.text = value;
            }
        }
    }

    public class UIButton : MonoBehaviour
    {
        public void SetLable(string text)
        {
            var label = GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = text;
        }

        public void AddOnClickListener(UnityAction callback)
        {
            var button = GetComponent<Button>() ?? gameObject.AddComponent<Button>();
            button.onClick.AddListener(callback);
        }
    }
}
