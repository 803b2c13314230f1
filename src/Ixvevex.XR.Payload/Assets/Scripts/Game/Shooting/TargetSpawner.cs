/*
 * Drives a handheld tool that places and removes layout units by raycast. Touching a
 * LayoutUnitView picks its template as the current unit and shows a copy in a preview container.
 * Turning casting on fires one ray: hitting a LayoutUnit marks it for removal, while hitting
 * anything else inside the spawn area instantiates the current unit there. In each physics step
 * while casting, FixedUpdate checks that the ray still hits the marked unit, adds time until the
 * removal delay is reached and then destroys it, and moves a fill indicator above it. A miss,
 * another unit, or casting off clears the mark.
 */
using MasterServerToolkit.Extensions;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using Random = UnityEngine.Random;

public class TargetSpawner : MonoBehaviour
{
    [SerializeField] private LayoutUnit _startUnit;
    [SerializeField] private LayerMask _mask;
    /// <summary>
    /// Ray length for both the placement cast and the per-step removal check.
    /// </summary>
    [SerializeField, SnapRange(1f, 50f, 0.25f)] private float _distance;
    /// <summary>
    /// Seconds the ray must stay on the same unit before it is destroyed; also the divisor of the
    /// indicator fill.
    /// </summary>
    [SerializeField, SnapRange(0f, 5f, 0.25f)] private float _timeToDestroy;
    [SerializeField] private SpawnAreaInfo _spawnAreaInfo;
    [SerializeField] private List<Collider> _colliders = new();
    [SerializeField] private LayoutUnitDestroyIndicator _destroyIndicator;
    [SerializeField] private float _indicatorYOffset;
    [SerializeField] private Transform _unitPreviewContainer;

    private const string _logStart = "[TargetSpawner]";
    private LayoutUnitView _targetUnitView;
    private LayoutUnit _targetUnit;
    private LayoutUnit _destroyingUnit;
    private float _passedTime;
    private bool _casting;
    private Vector3 _startPos;
    private Quaternion _startRot;
    private XRGrabInteractable _interactable;
    
    /// <summary>
    /// Setting the current unit again is a no-op, so the preview is not rebuilt. Otherwise the
    /// preview container is emptied and, for a non-null unit, a copy is made, Dispose is called on
    /// it, and it is placed at the container's origin with unit scale.
    /// </summary>
    private LayoutUnit TargetUnit
    {
        get => _targetUnit;
        set
        {
            if (value == _targetUnit)
            {
                return;
            }

            _targetUnit = value;

            var name = _targetUnit == null ? "null" : _targetUnit.gameObject.name;

            Logger.Log("[TargetSpawner] Target unit changed to " + name);

            _unitPreviewContainer.RemoveChildren();

            if (_targetUnit != null)
            {
                var unit = Instantiate(_targetUnit);
                unit.Dispose();

                unit.transform.SetParent(_unitPreviewContainer);
                unit.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                unit.transform.localScale = Vector3.one;
            }
        }
    }

    private void Awake()
    {
        _interactable = GetComponent<XRGrabInteractable>();

        // Goes through the setter so the start unit's preview exists from the start.
        TargetUnit = _startUnit;

        // World pose captured here is where GoToStart returns the tool.
        _startPos = transform.position;
        _startRot = transform.rotation;

        if (_destroyIndicator != null)
        {
            // The serialized reference is replaced by a scene instance, so later moves and fills
            // act on that instance rather than on the referenced object.
            _destroyIndicator = Instantiate(_destroyIndicator);
            _destroyIndicator.gameObject.SetActive(false);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.TryGetComponent(out LayoutUnitView unitView))
        {
            // The previous view is released before the new one is picked; the view returned by
            // Pick is tracked, and its Template becomes the current unit.
            if (_targetUnitView != null)
            {
                _targetUnitView.Unpick();
            }

            _targetUnitView = unitView.Pick();

            TargetUnit = _targetUnitView.Template;
        }
    }

    private void FixedUpdate()
    {
        if (_destroyingUnit != null && _casting)
        {
            // The ray starts 0.1 units ahead of the tool along its forward axis, as in Cast, and a
            // hit on a non-unit collider keeps the mark without adding time.
            if (Physics.Raycast(transform.position + transform.forward * 0.1f, transform.forward, out var hit, _distance, _mask))
            {
                if (hit.collider.TryGetComponent(out LayoutUnit unit))
                {
                    if (_destroyingUnit == unit)
                    {
                        // Example: with a 2 s delay and 0.02 s physics steps, about 100 steps on
                        // the same unit pass before it is destroyed.
                        if (_passedTime >= _timeToDestroy)
                        {
                            _passedTime = 0f;

                            // The unit sits on this same GameObject, since TryGetComponent found
                            // it on the hit collider.
                            Destroy(hit.collider.gameObject);

                            _destroyingUnit = null;

                            // Returning skips the indicator update for this step; the next step
                            // hides it because the mark is now null.
                            return;
                        }
                        else
                        {
                            _passedTime += Time.deltaTime;
                        }
                    }
                    else
                    {
                        _destroyingUnit = null;
                    }
                }
            }
            else
            {
                _destroyingUnit = null;
            }
        }
        else
        {
            // Casting off or nothing marked: the mark is cleared in every such step.
            _destroyingUnit = null;
        }

        if (_destroyIndicator != null)
        {
            UpdateDestroyIndicator();
        }
    }

    private void UpdateDestroyIndicator()
    {
        if (_destroyingUnit == null)
        {
            _destroyIndicator.Indicator.fillAmount = 0f;
            _destroyIndicator.gameObject.SetActive(false);

            return;
        }

        var pos = _destroyingUnit.transform.position;
        pos.y += _indicatorYOffset;

        _destroyIndicator.transform.position = pos;
        // Fill is elapsed time over the delay, e.g. 0.5 s of a 2 s delay gives 0.5.
        _destroyIndicator.Indicator.fillAmount = _passedTime / _timeToDestroy;
        _destroyIndicator.gameObject.SetActive(true);
    }

    public void UpdateColliders(bool state)
    {
        for (int i = 0; i < _colliders.Count; i++)
        {
            _colliders[i].enabled = state;
        }
    }

    /// <summary>
    /// Only switching on casts; switching off just stops FixedUpdate from advancing a removal.
    /// </summary>
    public void UpdateCastState(bool state)
    {
        _casting = state;
        if (_casting) Cast();
    }

    /// <summary>
    /// Placement needs a current unit and a hit point inside the spawn area; new units get identity
    /// world rotation and are parented to the area container when one is set.
    /// </summary>
    private void Cast()
    {
        if (Physics.Raycast(transform.position + transform.forward * 0.1f, transform.forward, out var hit, _distance, _mask))
        {
            if (hit.collider.TryGetComponent<LayoutUnit>(out var unit))
            {
                _destroyingUnit = unit;
                _passedTime = 0f;
            }
            else if (TargetUnit != null && _spawnAreaInfo.IsInside(hit.point))
            {
                var spawnedUnit = Instantiate(TargetUnit, hit.point, Quaternion.identity);

                if (_spawnAreaInfo.Container != null)
                {
                    spawnedUnit.transform.SetParent(_spawnAreaInfo.Container);
                }
            }
        }
    }

    public void GoToStart()
    {
        // When the object is grabbable, selection is cancelled first and the start pose is applied
        // inside the W2Frames callback rather than immediately.
        if (_interactable != null)
        {
            Utils.CancelSelection(_interactable);

            Utils.W2Frames(() => 
            {
                transform.SetPositionAndRotation(_startPos, _startRot);
            });
        }
        else
        {
            transform.SetPositionAndRotation(_startPos, _startRot);
        }
    }

    [Serializable]
    public struct SpawnAreaInfo
    {
        public Transform Container;
        public float SizeX;
        public float SizeZ;

        /// <summary>
        /// A zero size on either axis disables the bound. Otherwise the point is tested against a
        /// rectangle centred on the world origin, not on Container: with SizeX 4 and SizeZ 2, x
        /// must lie in (-2, 2) and z in (-1, 1), edges excluded.
        /// </summary>
        public bool IsInside(Vector3 point)
        {
            if (SizeX == 0f || SizeZ == 0f)
            {
                return true;
            }

            var x = Mathf.Abs(point.x);
            var z = Mathf.Abs(point.z);

            return x < SizeX * 0.5f && z < SizeZ * 0.5f;
        }
    }
}
