/*
 * Ranked variant that keeps the inherited button-based round scoring unchanged.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/EndOfRoundMIVOBEXRanked", order = 51)]
public class EndOfRoundMIVOBEXRanked : EndOfRoundMIVOBEX
{
    
}
