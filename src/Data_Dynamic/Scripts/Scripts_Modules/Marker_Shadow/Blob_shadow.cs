/*
 * Each physics step places this object under source at the fixed height offset, following only its
 * X/Z position and its yaw.
 */
using UnityEngine;

public class Blob_shadow : MonoBehaviour
{
    public GameObject source;
    public float offset;

    Vector3 sourcePos;
    Quaternion sourceRot;

    private void FixedUpdate()
    {
        sourcePos.x = source.transform.position.x;
        sourcePos.y = offset;
        sourcePos.z = source.transform.position.z;

        gameObject.transform.position = sourcePos;
        gameObject.transform.rotation = Quaternion.Euler(0, source.transform.rotation.eulerAngles.y, 0);
    }
}
