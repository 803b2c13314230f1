/*
 * Asset listing kill-streak entries, each with a streak count, XP, clip and two flags. All three
 * lookups clamp the streak down to MaxStreak and return the first entry with that count, so with
 * MaxStreak 5 a streak of 8 resolves to the entry for 5. Only TryGetStreak also filters on the
 * global flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewKillstreakInfo", menuName = "SO/KillstreakInfo", order = 51)]
public class KillstreakInfo : ScriptableObject
{
    public List<Info> All = new List<Info>();

    public int MinStreak;
    public int MaxStreak;

    #region Public Methods

    public int GetXPForStreak(int streak)
    {
        if (streak > MaxStreak)
            streak = MaxStreak;

        for (int i = 0; i < All.Count; i++)
        {
            if (All[i].Streak == streak)
                return All[i].XPReward;
        }

        // With no matching entry, the reward is zero XP.
        return 0;
    }

    public AudioClip GetClipForStreak(int streak)
    {
        if (streak > MaxStreak)
            streak = MaxStreak;

        for (int i = 0; i < All.Count; i++)
        {
            if (All[i].Streak == streak)
                return All[i].Clip;
        }

        return null;
    }

    public bool TryGetStreak(int streak, bool global, out Info info)
    {
        info = null;

        if (streak > MaxStreak)
            streak = MaxStreak;

        for (int i = 0; i < All.Count; i++)
        {
            // Entries of the other kind are skipped, so one count can have separate local and
            // global entries.
            if (global != All[i].GlobalStreak)
                continue;

            if (All[i].Streak == streak)
            {
                info = All[i];
                return true;
            }
        }

        return false;
    }

    #endregion

    [Serializable]
    public class Info
    {
        public int Streak;
        public int XPReward;
        public AudioClip Clip;
        public bool GlobalStreak;
        public bool GlobalSound;
    }
}
