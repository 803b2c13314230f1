/*
 * Declares an empty component; attaching it adds no data or behavior.
 */
using UnityEngine;

public class VisualsInteractable : MonoBehaviour
{

}
