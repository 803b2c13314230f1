using UnityEngine;
using Logger = CyleniaCore.Utilities.Logger;

public class GameModeMIVOBEX : GameMode
{
 
}
