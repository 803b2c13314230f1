/*
 * Stores an on/off flag that callers set through the overridable ShusheraState.
 */
using UnityEngine;

public class Shushera : MonoBehaviour
{
	[SerializeField] public bool shuseraEnabled;

	public virtual void ShusheraState(bool state)
	{
		shuseraEnabled = state;
	}
}
