/// <summary>
/// A perk whose apply and cancel do nothing. GetMarkerFrom casts the perkable to Paintball_Marker,
/// and otherwise logs an error and returns null.
/// </summary>
public class WeaponPerk : Perk
{
    public override void ApplyTo(IPerkable perkable)
    { 
        
    }

    public override void CancelFrom(IPerkable perkable)
    { 
        
    }

    public Paintball_Marker GetMarkerFrom(IPerkable perkable)
    {
        if (perkable is Paintball_Marker marker)
            return marker;
        
        Logger.LogError($"Perk {Name} is not suitable for this perkable!");
        return null;
    }
}
