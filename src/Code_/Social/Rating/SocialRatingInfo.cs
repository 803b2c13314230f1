/*
 * Holds the social rating settings, turns the local user's stored rating into a clamped number,
 * and maps a rating to a rank. RatingKey and DislikesKey hold the same attribute names that
 * SocialRating uses.
 */
using UnityEngine;
using MasterServerToolkit.MasterServer;
using System.Collections.Generic;
using System;
using Xsolla.Demo;
using System.Globalization;

[CreateAssetMenu(fileName = "NewSocialRatingInfo", menuName = "SO/SocialRatingInfo", order = 51)]
public class SocialRatingInfo : ScriptableObject
{
    public int FreeDislikesPerDay => _freeDislikesPerDay;
    public int DefaultRating => _defaultRating;

    [SerializeField] private int _freeDislikesPerDay;
    [SerializeField] private int _minRating;
    [SerializeField] private int _maxRating;
    [SerializeField] private int _defaultRating;
    [SerializeField] private List<SocialRank> _ranks = new List<SocialRank>();

    private const string _logStart = "[SocialRatingInfo]";

    public const string RatingKey = "SocialRating";
    public const string DislikesKey = "DislikesUsed";

    public int GetCurrentRating()
    {
        var ratingAttribute = UserAttributes.Instance.GetAttribute(RatingKey, out var _);
        int rating = _defaultRating;
        if (ratingAttribute != null)
        {
            Logger.Log($"{_logStart} [{nameof(GetCurrentRating)}] rating attribute: {ratingAttribute.value}");
            // Only reached when the attribute exists. If its text does not parse, TryParse sets
            // rating to 0, replacing the default, before clamping.
            int.TryParse(ratingAttribute.value, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out rating);
        }
        return Clamp(rating);
    }

    /// <summary>
    /// Expects _ranks to be non-empty and ordered by rising RatingTo; RatingFrom is not read. A
    /// rating at or below the first bound gets the first rank, above the last bound the last rank,
    /// and otherwise the first rank whose RatingTo is not below it. Example with bounds 10, 20 and
    /// 30: 15 gives the second rank.
    /// </summary>
    public SocialRank GetRankForRating(int rating)
    {
        if(rating <= _ranks[0].RatingTo)
        {
            return _ranks[0];
        }

        if(rating > _ranks[_ranks.Count - 1].RatingTo)
        {
            return _ranks[_ranks.Count - 1];
        }

        int index = 0;
        for (int i = 1; i < _ranks.Count; i++)
        {
            if(rating <= _ranks[i].RatingTo)
            {
                index = i;
                break;
            }
        }

        return _ranks[index];
    }

    public int Clamp(int rating)
    {
        return Mathf.Clamp(rating, _minRating, _maxRating);
    }

    [Serializable]
    public class SocialRank
    {
        public int RatingFrom;
        public int RatingTo;
        public Sprite Sprite;
    }
}
