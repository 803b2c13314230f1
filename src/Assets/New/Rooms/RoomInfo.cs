/*
 * Describes a room: its name, its public, quick and custom flags, and the game modes it may run.
 * Helpers pick a random mode, build a ';'-joined mode filter and check for any ranked mode.
 */
using MasterServerToolkit.MasterServer;
using System.Collections.Generic;
using UnityEngine;

public class RoomInfo
{
    public string Name;
    public bool IsPublic;
    public bool IsQuick;
    public bool IsCustom;
    public List<GameModeInfo> ModesInfo = new List<GameModeInfo>();

    public RoomInfo(string name, GameModeInfo modeInfo, bool isPublic = true, bool isQuick = false, bool isCustom = false)
    {
        Name = name;
        IsQuick = isQuick;
        IsPublic = isPublic;
        IsCustom = isCustom;
        // A null mode leaves ModesInfo null rather than empty.
        if (modeInfo != null)
            ModesInfo.Add(modeInfo);
        else
            ModesInfo = null;
    }
    public RoomInfo(string name, List<GameModeInfo> modesInfo, bool isPublic = true, bool isQuick = false)
    {
        Name = name;
        IsQuick = isQuick;
        IsPublic = isPublic;
        // Keeps the caller's list itself, and IsCustom stays false.
        ModesInfo = modesInfo;
    }

    public GameModeInfo RandomMode()
    {
        return ModesInfo[Random.Range(0, ModesInfo.Count)];
    }

    public string ModeFilter() 
    {
        string value = string.Empty;
        for (int i = 0; i < ModesInfo.Count; i++)
        {
            value += $"{ModesInfo[i].Mode};";
        }
        string value1 = value;
        // Drops the trailing ';', so modes A and B give "A;B".
        return value1.Substring(0, value1.Length - 1 - 0);
    }

    public bool HasRanked() 
    {
        for (int i = 0; i < ModesInfo.Count; i++)
        {
            if(ModesInfo[i].Ranked) 
            {
                return true;
            }
        }
        return false;
    }
}
