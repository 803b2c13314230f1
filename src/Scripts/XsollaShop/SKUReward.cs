/*
 * Serializable config row pairing a reward id with a SKU, amount and reward template.
 */
using System;

[Serializable]
public class SKUReward
{
    public string Id;
    public string SKU;
    public int Amount;
    public RewardBag Template;
}
