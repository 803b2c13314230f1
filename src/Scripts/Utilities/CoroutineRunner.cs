/*
 * Empty component that Utils adds to a persistent object to run coroutines.
 */
using UnityEngine;

public class CoroutineRunner : MonoBehaviour
{
}
