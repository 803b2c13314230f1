/*
 * Exposes an Image assigned in the inspector as a read-only indicator.
 */
using UnityEngine;
using UnityEngine.UI;

public class LayoutUnitDestroyIndicator : MonoBehaviour
{
        [SerializeField] private Image _indicator;

        public Image Indicator => _indicator;
}
