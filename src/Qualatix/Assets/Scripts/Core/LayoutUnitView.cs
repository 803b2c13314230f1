/*
 * Builds a preview tile for a unit prefab. Init clones the template under this transform, clears
 * static on the clone's direct children and lowers it half a unit. It then destroys every collider
 * in the clone so the preview has no physical presence. The template is kept for callers, Pick
 * shows the selection indicator and returns this tile, and Unpick hides the indicator.
 */
using UnityEngine;
using UnityEngine.UI;

public class LayoutUnitView : MonoBehaviour
{
        [SerializeField] private Image _pickIndicator;
        
        private LayoutUnit _view;
        private LayoutUnit _template;
        public LayoutUnit Template => _template;

        public void Init(LayoutUnit unitTemplate)
        {
                _template = unitTemplate;
                _view = Instantiate(unitTemplate, transform);

                foreach (Transform child in _view.transform)
                {
                        child.gameObject.isStatic = false;
                }
                
                _view.transform.localPosition = new Vector3(0f, -.5f, 0f);
                var cols = _view.GetComponentsInChildren<Collider>();
                
                for (int i = 0; i < cols.Length; i++)
                {
                        Destroy(cols[i]);
                }
        }

        public LayoutUnitView Pick()
        {
                _pickIndicator.gameObject.SetActive(true);
                return this;
        }

        public void Unpick()
        {
                _pickIndicator.gameObject.SetActive(false);
        }
}
