/*
 * Perk asset that, while applied to a Player, fills the loader of each marker that player spawns.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewAdditionalPodSlotPerk", menuName = "SO/Perks/Additional Pod Slot Perk", order = 51)]
public class AdditionalPodSlotPerk : PlayerPerk
{
    public override void ApplyTo(IPerkable perkable)
    {
        Player player = GetPlayerFrom(perkable);

        // Subscribes the asset's own method, so every player it is applied to shares the same
        // handler. Unsubscribing needs CancelFrom with that same player.
        if (player != null)
            player.MarkerSpawned += OnMarkerSpawned;
    }

    public override void CancelFrom(IPerkable perkable)
    {
        Player player = GetPlayerFrom(perkable);

        if (player != null)
            player.MarkerSpawned -= OnMarkerSpawned;
    }

    private void OnMarkerSpawned(Paintball_Marker marker)
    {
        marker.Loader.Fill();
    }
}
