/// <summary>
/// Perk base for Player targets. Apply and cancel do nothing here, and GetPlayerFrom casts the
/// target to Player, logging an error and returning null when it is not one.
/// </summary>
public class PlayerPerk : Perk
{
    public override void ApplyTo(IPerkable perkable)
    {

    }

    public override void CancelFrom(IPerkable perkable)
    {

    }

    public Player GetPlayerFrom(IPerkable perkable)
    {
        Player player = perkable as Player;

        if (player != null)
        {
            return player;
        }
        else
        {
            Logger.LogError($"Perk {Name} is not suitable for this perkable!");
        }

        return null;
    }
}
