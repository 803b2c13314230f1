/*
 * Counts paintball hits by adding one to a displayed number for each collision from the
 * "PaintBall" layer. The score lives only in the text.
 */
using System;
using TMPro;
using UnityEngine;

public class PPCollector : MonoBehaviour
{
    [SerializeField]
    private TMP_Text _text;

    void Start()
    {
        _text.text = "0";
    }

    private void OnCollisionEnter(Collision collision)
    {
        int paintBallLayer = LayerMask.NameToLayer("PaintBall");

        if (collision.gameObject.layer == paintBallLayer)
        {
            // Each hit parses the current text, which holds a number because Start writes "0".
            int newScore = Convert.ToInt32(_text.text) + 1;
            _text.text = newScore.ToString();
        }
    }
}
