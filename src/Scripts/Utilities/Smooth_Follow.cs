using UnityEngine;

public class Smooth_Follow : MonoBehaviour{

	public Transform to;
	public float LerpSpeed;
	public bool TrackPosition;
	public bool TrackRotation;
	public bool TrackScale;
	public bool FixedMode;

	/// <summary>
	/// Runs in LateUpdate so it reads the target after the target's own Update has moved it.
	/// </summary>
	private void LateUpdate(){
		// FixedMode snaps position and rotation, but scale still eases.
		if (FixedMode) {
			if (TrackPosition) {
				transform.position = to.position;
			}
			
			if(TrackRotation){
				transform.rotation = to.rotation;
			}
			
			if(TrackScale){
				FollowScale();
			}
		} else {
			if(TrackPosition)
				FollowPosition();
			
			if(TrackRotation)
				FollowRotation();
			
			if(TrackScale)
				FollowScale();
		}
	}
	
	private void FollowPosition(){
		// Moves deltaTime × LerpSpeed of the remaining gap each frame, e.g. 5 × 0.016 = 0.08. At t
		// of 1 or more Lerp clamps and snaps.
		transform.position = Vector3.Lerp(transform.position, to.position, Time.deltaTime * LerpSpeed);
	}
	
	private void FollowRotation(){
		transform.rotation = Quaternion.Lerp(transform.rotation, to.rotation, Time.deltaTime * LerpSpeed);
	}
	
	private void FollowScale(){
		transform.localScale = Vector3.Lerp(transform.localScale, to.localScale, Time.deltaTime * LerpSpeed);
	}

	/// <summary>
	/// Snaps every tracked channel, including scale, straight to the target.
	/// </summary>
	public void ResetTransform() {
		if(TrackPosition)
			transform.position = to.position;
			
		if(TrackRotation)
			transform.rotation = to.rotation;

		if (TrackScale)
			transform.localScale = to.localScale;

	}
}
