/*
 * Marker property attribute with no data of its own, placed on serialized fields.
 */
using UnityEngine;

public class SkuRewardSelectorAttribute : PropertyAttribute
{
}
