/*
 * Declares an empty MonoBehaviour component with no fields, events or behaviour.
 */
using UnityEngine;

public class CTFEnterTrigger : MonoBehaviour
{
}
