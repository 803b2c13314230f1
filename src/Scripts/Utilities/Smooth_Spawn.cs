/*
 * Grows the object from zero to unit scale over about one second of scaled time, then sets it to
 * exactly one, replacing any authored scale.
 */
using System.Collections;
using UnityEngine;

public class Smooth_Spawn : MonoBehaviour{

	private void Start () {
		
		transform.localScale = Vector3.zero;
		StartCoroutine(Scaleup());

	}
	
	IEnumerator Scaleup(){
		 
		
		float t = 0;
		
		while (t < 1){
			
			transform.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, t);
				
			t += Time.deltaTime;
			yield return null;
		}
		transform.localScale = Vector3.one;
	}
}
