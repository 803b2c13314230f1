using Pool.Ball;
using UnityEngine;

public class TimeScaleInteractable : MonoBehaviour
{   
   
}
