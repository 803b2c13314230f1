/*
 * Waits through Utils.WaitForSeconds(1f) after a SoccerBall leaves this trigger, then puts it back
 * at its start point with all motion cleared.
 */
using System.Collections;
using UnityEngine;

public class SoccerBoundary : MonoBehaviour
{
	void OnTriggerExit(Collider other)
	{
		if(other.TryGetComponent<SoccerBall>(out SoccerBall bol))
		{
			// The coroutine runs on the boundary, and each exit starts its own.
			StartCoroutine(ReturnBall(bol));
		}
    }

	IEnumerator ReturnBall(SoccerBall bol){
		yield return Utils.WaitForSeconds(1f);
		bol.transform.position = bol._startPos;
		bol.rb.velocity = Vector3.zero;
		bol.rb.angularVelocity = Vector3.zero;
	}
}
