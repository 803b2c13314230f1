/*
 * Holds the rating settings: the K factor, the minimum and maximum rating, and ordered lists of
 * ranks and rank groups. It maps a rating to its rank, group and next rank, reads the current
 * user's "Rating" attribute, and resets that attribute to the minimum before pushing the change.
 * Both lookups expect non-empty lists sorted by ascending upper bound.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Xsolla.Demo;
using Xsolla.UserAccount;

[CreateAssetMenu(fileName = "NewRatingInfo", menuName = "SO/RatingInfo", order = 51)]
public class RatingInfo : ScriptableObject
{
    [System.Serializable]
    public class Rank
    {
        public string Name;
        public float RatingFrom;
        public float RatingTo;
        public Color Color;
    }

    [System.Serializable]
    public class RankGroup
    {
        public string Name;
        public float MaxRating;
    }

    [SerializeField] private float _kFactor;
    [SerializeField] private float _minRating;
    [SerializeField] private float _maxRating;
    [SerializeField] private float _startRating;
    [SerializeField] private float _rankRatingDiff;
    [SerializeField, SnapRange(1f, 50f, 1f)] private int _recentMatchesToSave;
    [SerializeField] private List<Rank> _ranks = new List<Rank>();
    [SerializeField] private List<RankGroup> _groups = new List<RankGroup>();

    private const string _logStart = "[RatingInfo]";
    private const string _key = "Rating";

    public float KFactor => _kFactor;
    public int RecentMatchesToSave => _recentMatchesToSave;

    public float Min => _minRating;

    /// <summary>
    /// This editor context-menu action fills each rank's range from _rankRatingDiff. With a diff of
    /// 100, rank 0 gets Clamp(1) to 100, rank 1 gets 101 to 200, and rank 2 gets 201 to 300.
    /// </summary>
    [ContextMenu("Setup")]
    private void Setup()
    {
        for (int i = 0; i < _ranks.Count; i++)
        {
            _ranks[i].RatingFrom = Clamp(i * _rankRatingDiff + 1);
            _ranks[i].RatingTo = (i + 1) * _rankRatingDiff;
        }
    }

    public Rank GetRankForRating(float rating)
    {
        // Ratings below every range fall into the first rank, and ratings above all ranges fall
        // into the last.
        if (rating <= _ranks[0].RatingTo)
        {
            return _ranks[0];
        }

        if (rating > _ranks[^1].RatingTo)
        {
            return _ranks[^1];
        }

        // The loop starts at 1 because index 0 was handled above, and the early returns ensure
        // some rank matches before the loop ends.
        int resultIndex = 0;
        for (int i = 1; i < _ranks.Count; i++)
        {
            if (rating <= _ranks[i].RatingTo)
            {
                resultIndex = i; 
                break;
            }
        }        
        return _ranks[resultIndex];
    }

    public RankGroup GetGroupForRating(float rating)
    {
        RankGroup result = null;
        // A rating at or below the first cap returns the first group and one above the last cap
        // returns the last group; otherwise the first group whose cap is at least the rating is
        // returned.
        if (rating <= _groups[0].MaxRating)
        {
            return _groups[0];
        }

        if (rating > _groups[^1].MaxRating)
        {
            return _groups[^1];
        }

        for (int i = 0; i < _groups.Count; i++)
        {
            if (rating <= _groups[i].MaxRating)
            {
                result = _groups[i]; 
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the upper bound of the rank just below the middle: 5 ranks give index 1, 4 ranks
    /// give index 1, and 1 rank gives index 0.
    /// </summary>
    public float GetMiddleRating()
    {
        int middle = _ranks.Count / 2;
        if (middle > 0)
        {
            middle--;
        }
        return _ranks[middle].RatingTo;
    }

    public float GetCurrentRating()
    {
        UserAttribute attribute = MonoSingleton<UserAttributes>.Instance.GetAttribute(_key, out UserAttributes.AttributesError error);
        float rating = 0;
        if (attribute != null)
        {
            Logger.Log($"{_logStart} [GetCurrentRating] rating attribute: {attribute.value}");
            // The value is parsed with the invariant culture. A missing attribute or an unparsable
            // value leaves 0, which Clamp raises to the minimum.
            float.TryParse(attribute.value, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out rating);
        }
        return Clamp(rating);
    }

    public Rank GetCurrentRank()
    {
        float rating = GetCurrentRating();
        return GetRankForRating(rating);
    }

    public Rank GetNextRank(Rank rank)
    {
        // A rank not in the list makes IndexOf return -1, so the first rank is returned, while the
        // last rank returns itself.
        int i = _ranks.IndexOf(rank);
        if (i + 1 < _ranks.Count)
        {
            i += 1;
        }
        return _ranks[i];
    }

    public RankGroup GetCurrentGroup()
    {
        float rating = GetCurrentRating();
        return GetGroupForRating(rating);
    }

    /// <summary>
    /// Acts only when the attribute already exists, and onSuccess is passed to Auth.PushChanges
    /// rather than being called here.
    /// </summary>
    public void ResetRating(System.Action onSuccess)
    {
        UserAttribute attribute = MonoSingleton<UserAttributes>.Instance.GetAttribute(_key, out UserAttributes.AttributesError getErError);
        if (attribute == null)
        {
            return;
        }

        bool error = false;
        MonoSingleton<UserAttributes>.Instance.ChangeValue(_key, _minRating.ToString(), out UserAttributes.AttributesError error1);
        if (error1 != UserAttributes.AttributesError.None)
        {
            error = true;
            Logger.LogError($"{_logStart} Error occured during ChangeValue process! ErrorType: {error1}");
        }

        if (error == false)
        {
            Auth.PushChanges(onSuccess, null, true);
        }
    }

    public float Clamp(float rating)
    {
        // NaN is mapped to the minimum because every comparison inside Mathf.Clamp is false for
        // NaN, so it would come back unchanged.
        if (float.IsNaN(rating))
        {
            return _minRating;
        }
        return UnityEngine.Mathf.Clamp(rating, _minRating, _maxRating);
    }
}
