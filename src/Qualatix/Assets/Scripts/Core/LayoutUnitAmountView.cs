/*
 * Shows a current count against a maximum in a text label. Awake keeps the label's initial text as
 * a template and hides the label. Init stores the maximum, fills in the template and shows the
 * label. UpdateView replaces the two placeholder strings with the numbers and uses the invalid
 * colour when the count is over the maximum.
 */
using TMPro;
using UnityEngine;

public class LayoutUnitAmountView : MonoBehaviour
{
    [SerializeField] private TMP_Text _view;
    
    [SerializeField] private string _specialSymbolA;
    [SerializeField] private string _specialSymbolB;
    
    [SerializeField] private Color _validColor;
    [SerializeField] private Color _invalidColor;

    private string _start;
    private int _max;

    private void Awake()
    {
        _start = _view.text;
        Deactivate();
    }

    public void Init(int cur, int max)
    {
        _max = max;
        UpdateView(cur);
        Activate();
    }

    public void UpdateView(int cur)
    {
        string updated = _start.Replace(_specialSymbolA, cur.ToString());
        updated = updated.Replace(_specialSymbolB, _max.ToString());

        // For example, with a maximum of 10, a count of 10 is still valid and 11 is shown in the
        // invalid colour.
        Color targetColor = cur > _max ? _invalidColor : _validColor;
        
        _view.text = Utils.ToColor(updated, targetColor);
    }

    public void Activate()
    {
        _view.enabled = true;
    }
    
    public void Deactivate()
    {
        _view.enabled = false;
    }
}
