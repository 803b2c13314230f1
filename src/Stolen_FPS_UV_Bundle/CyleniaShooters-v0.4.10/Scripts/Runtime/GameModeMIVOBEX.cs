/*
 * Declares a game mode that adds nothing to the inherited GameMode.
 */
using UnityEngine;

public class GameModeMIVOBEX : GameMode
{
 
}
