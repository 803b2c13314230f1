/*
 * Empty abstract MonoBehaviour base; SkinInfo derives from it.
 */
using UnityEngine;

public abstract class VisualsInfo : MonoBehaviour
{

}
