/*
 * Asset holding a marker's firing values and the two random rolls applied on a shot. Chances are
 * percentages rolled with Random.Range(1, 101), an integer from 1 to 100, so a chance of 0 never
 * triggers and 100 always does.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewMarkerStats", menuName = "SO/Marker Stats", order = 51)]
public class MarkerStats : ScriptableObject
{
    [Tooltip("Vertical = Spread; Horizontal = Player speed")]
    public AnimationCurve SpreadCurve;
    public float pronePullSpreadMultiplier;
    public float proneRecoverySpeed;
    public float TwoHandsSpreadMultiplier;

    [Tooltip("Shoot delay = 1 / Fire Rate")]
    public float FireRate;
    public int LoaderCapacity;
    public float MuzzleEnergy;
    [SnapRange(0, 50, 1)]
    public float MuzzleEnergySpread;
    [SnapRange(0, 100, 1)]
    public int WickedMuzzleEnergyChance;
    [SnapRange(0, 100, 1)]
    public float WickedMuzzleEnergySpread;

    [SnapRange(0, 100, 1)]
    public int BigSpreadChance;
    [SnapRange(0, 50, 1)]
    public float BigSpreadRange;

    /// <summary>
    /// For example, with MuzzleEnergy 100, MuzzleEnergySpread 5 and a wicked modifier of -12, the
    /// result falls between 83 and 93.
    /// </summary>
    public float CalculateMuzzleEnergy()
    {
        RollForWickedMuzzleEnergy(out var modifier);

        return MuzzleEnergy + modifier + Random.Range(-MuzzleEnergySpread, MuzzleEnergySpread);
    }

    public bool RollForBigSpread(out float spread)
    {
        spread = 0;

        // On a hit, spread is drawn symmetrically in [-BigSpreadRange, BigSpreadRange]. On a miss,
        // it stays 0 and false is returned.
        if (Random.Range(1, 101) <= BigSpreadChance)
        {
            spread = Random.Range(-BigSpreadRange, BigSpreadRange);

            Logger.Log($"[{"MarkerStats"}] Applying big spread! Spread: {spread}");

            return true;
        }

        return false;
    }

    private bool RollForWickedMuzzleEnergy(out float energy)
    {
        energy = 0;

        if (Random.Range(1, 101) <= WickedMuzzleEnergyChance)
        {
            // The wicked modifier only ever lowers energy, since it is drawn from
            // [-WickedMuzzleEnergySpread, 0].
            energy = Random.Range(-WickedMuzzleEnergySpread, 0);

            Logger.Log($"[{"MarkerStats"}] Applying wicked muzzle energy! Modifier: {energy}");

            return true;
        }

        return false;
    }
}
