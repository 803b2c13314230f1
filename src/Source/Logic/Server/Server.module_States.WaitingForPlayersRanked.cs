/*
 * Ranked variant of the waiting room; it keeps all of the base waiting behaviour unchanged.
 */
using UnityEngine;
using UnityEngine.Events;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/WaitingForPlayersRanked", order = 51)]
public class WaitingForPlayersRanked : WaitingForPlayers
{

}
