/*
 * Renders the attached camera by hand at most once per renderInterval seconds: Start disables
 * automatic rendering, and Update calls Render when the interval has elapsed.
 */
using UnityEngine;

public class Camera_Framerate : MonoBehaviour
{
    public float renderInterval = 0.5f;
    float _lastRenderTime;
    Camera _camera;

    private void Start()
    {
        _camera = GetComponent<Camera>();
        _camera.enabled = false;
        _lastRenderTime = Time.time;
    }

    private void Update()
    {
        if (Time.time - _lastRenderTime >= renderInterval)
        {
            _camera.Render();
            _lastRenderTime = Time.time;
        }
    }
}
