/*
 * Builds the MstProperties filter sets the client sends when looking for rooms: one for plain
 * browsing, one for custom rooms that used to be private, and one for a chosen RoomInfo. Each set
 * adds the party size when a party of more than one player exists. Each set marks the player as a
 * newbie when the Matches user attribute is missing or below _newbieMatchThreshold. The browsing
 * set and the RoomInfo set can also carry a rank group from _ratingInfo.
 */
using UnityEngine;

using MasterServerToolkit.MasterServer;

using Xsolla.Demo;

[CreateAssetMenu(fileName = "MatchmakingFilters", menuName = "SO/MatchmakingFilters", order = 51)]
public class MatchmakingFilters : ScriptableObject
{
    [SerializeField] private int _newbieMatchThreshold;
    [SerializeField] private RatingInfo _ratingInfo;

    private const string _logStart = "[MatchmakingFilters]";

    public MstProperties CreateForBrowsing()
    {
        var filters = new MstProperties();
        filters.Add("browsing");
        filters.Add("mst.roomIsPublic", true);

        if (PlayerParty.ExistsAndInitialized)
        {
            int partySize = PlayerParty.Instance.PlayersCount;
            if (partySize > 1)
                filters.Add("partySize", partySize);
        }

        filters.Add("ranked", "ANY");

        if (MonoSingleton<UserAttributes>.IsExist)
        {
            filters.Add("rankGroup", _ratingInfo.GetCurrentGroup().Name);

            var matchesAttribute = MonoSingleton<UserAttributes>.Instance.GetAttribute("Matches", out var _);
            if (matchesAttribute == null)
                filters.Add("newbie");
            else if (int.Parse(matchesAttribute.value) < _newbieMatchThreshold)
                filters.Add("newbie");
        }

        return filters;
    }

    public MstProperties CreateForCustom()
    {
        var filters = new MstProperties();
        filters.Add("mst.roomIsPublic", true);
        filters.Add("mst.roomWasPrivate");

        if (PlayerParty.ExistsAndInitialized)
        {
            int partySize = PlayerParty.Instance.PlayersCount;
            if (partySize > 1)
                filters.Add("partySize", partySize);
        }

        if (MonoSingleton<UserAttributes>.IsExist)
        {
            var matchesAttribute = MonoSingleton<UserAttributes>.Instance.GetAttribute("Matches", out var _);
            if (matchesAttribute == null)
                filters.Add("newbie");
            else if (int.Parse(matchesAttribute.value) < _newbieMatchThreshold)
                filters.Add("newbie");
        }

        return filters;
    }

    public MstProperties CreateFor(RoomInfo roomInfo, GamesToExclude gamesToExclude, bool onlyJoin)
    {
        var filters = new MstProperties();

        // Quick rooms get no roomMode or ranked filter, only the quick key added further down.
        if (!roomInfo.IsQuick)
            filters.Add("roomMode", roomInfo.ModeFilter());

        filters.Add("mst.roomIsPublic", roomInfo.IsPublic);

        // A private room is joined by exact name: mst.roomName is added, and the public flag
        // written just above is overwritten with false.
        if (!roomInfo.IsPublic && onlyJoin)
        {
            Logger.Log($"{_logStart} Adding {roomInfo.Name} name to filters!");
            filters.Add("mst.roomName", roomInfo.Name);
            filters.Set("mst.roomIsPublic", false);
        }

        if (PlayerParty.ExistsAndInitialized)
        {
            int partySize = PlayerParty.Instance.PlayersCount;
            if (partySize > 1)
                filters.Add("partySize", partySize);
        }

        if (!roomInfo.IsQuick && roomInfo.HasRanked())
        {
            // Several modes that include a ranked one ask for ranked "ANY"; a single ranked mode
            // adds the ranked key on its own.
            if (roomInfo.ModesInfo.Count > 1)
                filters.Add("ranked", "ANY");
            else
                filters.Add("ranked");

            filters.Add("rankGroup", _ratingInfo.GetCurrentGroup().Name);
        }

        if (roomInfo.IsQuick)
            filters.Add("quick");

        // Only public rooms get the newbie check here.
        if (roomInfo.IsPublic)
        {
            var matchesAttribute = MonoSingleton<UserAttributes>.Instance.GetAttribute("Matches", out var _);
            if (matchesAttribute == null)
                filters.Add("newbie");
            else if (int.Parse(matchesAttribute.value) < _newbieMatchThreshold)
                filters.Add("newbie");
        }

        string excludedGames = gamesToExclude.Addresses();
        // Excluded games are sent only when Addresses returns non-empty text.
        if (!string.IsNullOrEmpty(excludedGames))
            filters.Add("gamesToExclude", excludedGames);

        return filters;
    }
}
