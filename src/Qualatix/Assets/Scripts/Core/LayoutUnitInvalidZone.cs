/*
 * Empty marker; LayoutUnit destroys an unheld piece whose trigger touches an object with this
 * component.
 */
using UnityEngine;

public class LayoutUnitInvalidZone : MonoBehaviour
{
}
