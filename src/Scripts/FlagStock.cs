/*
 * Gives each instance a random CycleOffset at start, so their animations run out of phase.
 */
using UnityEngine;

public class FlagStock : MonoBehaviour
{
    [SerializeField] private Animator _animator;
    
    private void Start()
    {
        _animator.SetFloat("CycleOffset", Random.Range(0f, 1f));
    }
}
