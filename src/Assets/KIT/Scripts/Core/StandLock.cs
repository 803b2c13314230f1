/*
 * Pointer hover drives the animator's "Locked" bool: entering sets it to false, leaving sets it to
 * true, and the _locked guard skips repeated updates.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class StandLock : ButtonPointerInteractor
{
    [SerializeField] private Animator _animator;
    private bool _locked = true;
    public override void OnPointerEnter(PointerEventData eventData)
    {
        if (!_locked) return;
        _locked = false;
        _animator.SetBool("Locked", _locked);
    }
    public override void OnPointerExit(PointerEventData eventData)
    {
        if (_locked) return;
        _locked = true;
        _animator.SetBool("Locked", _locked);
    }
}
