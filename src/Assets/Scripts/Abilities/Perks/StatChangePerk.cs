/*
 * A perk asset that raises or lowers the player's maximum stamina by a configured amount. ApplyTo
 * and CancelFrom do inverse arithmetic, so a cancel undoes the matching apply, and both log the
 * before and after values.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewStatChangePerk", menuName = "SO/Perks/Stat Change Perk", order = 51)]
public class StatChangePerk : PlayerPerk
{
    [SerializeField] private Stats _stat;
    [SerializeField] private Operation _operation;
    [SerializeField] private float _value;

    public Stats Stat => _stat;
    public Operation Operation => _operation;
    public float Value => _value;

    /// <summary>
    /// Addition adds Value to the current max, and Multiplication scales it. Any other operation
    /// leaves the max unchanged but still logs. Example: a max of 100 with Multiplication 1.5
    /// becomes 150.
    /// </summary>
    public override void ApplyTo(IPerkable perkable)
    {
        Player player = GetPlayerFrom(perkable);
        if (player != null)
        {
            float prevMax = player.Data.Stamina.MaxValue;
            float newMax = prevMax;
            
            if (Operation == Operation.Addition)
            {
                newMax = player.Data.Stamina.MaxValue + Value;
            }
            else if (Operation == Operation.Multiplication)
                newMax = player.Data.Stamina.MaxValue * Value;

            player.Data.Stamina.UpdateMaxValue(newMax);
            Logger.Log($"Max stamina changed from {prevMax} to {player.Data.Stamina.MaxValue}");
        }
    }

    /// <summary>
    /// Reverses ApplyTo against the current max, so 150 divided by 1.5 returns to 100. The result
    /// equals the pre-apply value only if nothing else changed the max in between.
    /// </summary>
    public override void CancelFrom(IPerkable perkable)
    {
        Player player = GetPlayerFrom(perkable);
        if (player != null)
        {
            float prevMax = player.Data.Stamina.MaxValue;
            float newMax = prevMax;
            
            if (Operation == Operation.Addition)
            {
                newMax = player.Data.Stamina.MaxValue - Value;
            }
            else if (Operation == Operation.Multiplication)
                newMax = player.Data.Stamina.MaxValue / Value;

            player.Data.Stamina.UpdateMaxValue(newMax);
            Logger.Log($"Max stamina changed from {prevMax} to {player.Data.Stamina.MaxValue}");
        }
    }
}
