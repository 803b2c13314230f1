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
			
			transform.localScale = Vector3.Lerp(transform.localScale, Vector3.one, Time.deltaTime);
				
			t += Time.deltaTime;
			yield return null;
		}
	}
}
