/*
 * Shows "count | max" text and keeps turning the object toward the local player's camera.
 */
using TMPro;
using UnityEngine;

public class CountIndicator : MonoBehaviour
{
    [SerializeField]
    private TMP_Text _countView;

    private int _count;
    private int _maxAmount;
    private Player _playerToLookAt;

    public void ChangeCount(int amount)
    {
        _count = amount;
        _countView.text = _count.ToString() + " | " +  _maxAmount.ToString();
    }

    public void ChangeMaxAmount(int amount)
    {
        _maxAmount = amount;
        _countView.text = _count.ToString() + " | " + _maxAmount.ToString();
    }

    private void Update()
    {
        if(_playerToLookAt != null)
        {
            transform.LookAt(_playerToLookAt.Camera.transform);
            // LookAt aims the forward axis at the camera; negating forward flips it so the forward
            // axis points away from the camera.
            transform.forward *= -1;
        }
        else
        {
            // Retries every frame on clients until a local player exists.
            if(Utils.IsClient)
            {
                _playerToLookAt = PlayerUtils.LocalPlayer;
            }
        }
    }
}
