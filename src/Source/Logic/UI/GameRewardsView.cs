/*
 * Shows the end-of-game reward panel. On start it attaches itself to a follow target with a hide
 * point. Show fills in the XP and coin amounts, sets the level bar from current XP plus the
 * reward, and plays both particle effects and the reward sound.
 */
using TMPro;
using UnityEngine;

public class GameRewardsView : FollowContainer
{
    [SerializeField] private LevelsInfo _levelsInfo;
    [SerializeField] private Smooth_Follow _follow;
    [SerializeField] private Transform _hidePoint;

    [SerializeField] private GameObject _visuals;

    [SerializeField] private ParticleSystem _xp;
    [SerializeField] private ParticleSystem _coins;

    [SerializeField] private TMP_Text _xpReward;
    [SerializeField] private TMP_Text _coinsReward;

    [SerializeField] private LevelBar _levelBar;

    [SerializeField] AudioSource audioSource;
    [SerializeField] AudioClip _rewardSound;

    void Start()
    {
        Init(_follow, _follow.to, _hidePoint, true);
    }

    /// <summary>
    /// Showing or hiding only toggles the visuals object, so this component stays active.
    /// </summary>
    public override void UpdateVisualState(bool state)
    {
        _visuals.SetActive(state);
    }

    public void Show(int xpReward, int coinsReward)
    {
        Show();
        int xp = _levelsInfo.GetCurrentXP();
        // The bar is set to the total after the reward: 450 current XP and a 100 reward gives 550.
        _levelBar.Init(xp + xpReward);
        _xpReward.text = "+ " + xpReward;
        _coinsReward.text = "+ " + coinsReward;

        _xp.Play();
        _coins.Play();
        audioSource.PlayOneShot(_rewardSound);
    }
}
