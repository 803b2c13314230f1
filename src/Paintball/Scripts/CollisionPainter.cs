using NaughtyAttributes;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The CollisionPainter class is responsible for generating random paint splatters on 3D objects with a Paintable component, when a collision is detected.
/// The class has a Paint method, which takes a Collision object as input, and generates a random paint
/// splatter on the object that was collided with.
/// </summary>
public class CollisionPainter : MonoBehaviour
{
    // Reference to the Paintball component which contains the paint color of the paintball
    [SerializeField] private Paintball _paintball;

    // List of brush textures used for painting
    [SerializeField] private List<Texture2D> _brushes = new List<Texture2D>();

    // Radius range for each paint splatter
    [MinMaxSlider(0.001f, 2)]
    [SerializeField] private Vector2 _minMaxRadius = new Vector2(1f, 1.25f);

    [SerializeField] private float _alphaStrength = 1f;
    [SerializeField] private float _colorStrength = 1f;

    [SerializeField] private float _hardness = 1f;

    /// <summary>
    /// Generates a random paint splatter on the object at the point of collision.
    /// </summary>
    /// <param name="other">The Collision object containing information about the impact.</param>
    public void Paint(Collision other)
    {
        // Check if the object that was collided with has a Paintable component
        if (other.collider.TryGetComponent(out Paintable paintable))
        {
            // GetContact(0) needs at least one contact point. The offset from the nearest pivot is
            // passed as well as the pivot itself, so the painter gets both the anchor and where
            // the hit lies relative to it.
            Vector3 pos = other.GetContact(0).point;
            Vector3 pivotPos = paintable.FindClosestPivot(pos);
            Vector3 localPos = pos - pivotPos;

            // Random radius within the set range
            float radius = Random.Range(_minMaxRadius.x, _minMaxRadius.y);

            // Random brush from the list
            Texture2D brush = _brushes[Random.Range(0, _brushes.Count)];

            // Apply the paint splatter on the object
            if (Painter.Instance != null)
            {
                // If no Painter exists, the hit is dropped without painting. _brushes must hold at
                // least one texture, because the int Random.Range picks an index from 0 to Count -
                // 1.
                Painter.Instance.Paint(paintable, brush, pivotPos, localPos, radius, _hardness, _alphaStrength, _colorStrength, _paintball.PaintColor);
            }
        }
    }
}
