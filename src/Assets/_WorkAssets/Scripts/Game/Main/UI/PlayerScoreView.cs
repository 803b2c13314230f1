/*
 * Shows one player's row in a score list. Init caches the RectTransform and the Player, then fills
 * the row through UpdateInfo. UpdateInfo writes the nickname, the kdo vector as "x:y:z", the
 * score, and the alive or dead sprite and colour. It also reports through changed whether the
 * score differs from the previous call.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class PlayerScoreView : MonoBehaviour
{
	[Serializable]
	public struct AliveIndicator
	{
		public Image Image;

		public Sprite Alive;

		public Color AliveColor;

		public Sprite Dead;

		public Color DeadColor;

		public void SwitchTo(bool alive)
		{
			if (alive)
			{
				Image.sprite = Alive;
				Image.color = AliveColor;
			}
			else
			{
				Image.sprite = Dead;
				Image.color = DeadColor;
			}
		}
	}

	[SerializeField]
	private bool _showAlive;

	[SerializeField]
	private TMPro.TMP_Text _nickname;

	[SerializeField]
	private AliveIndicator _aliveIndicator;

	[SerializeField]
	private TMPro.TMP_Text _kdo;

	[SerializeField]
	private TMPro.TMP_Text _score;

	private int _lastScore;

	private int _scoreValue;

	private RectTransform _rectTransform;

	private Player _player;

	public int ScoreValue => _scoreValue;

	public RectTransform RectTransform => _rectTransform;

	public Player Player => _player;

	private void OnValidate()
	{
		// In edit mode only, toggling _showAlive previews the alive or dead look on the indicator
		// image.
		if (Application.isPlaying)
		{
			return;
		}
		if (_showAlive)
		{
			_aliveIndicator.SwitchTo(alive: true);
		}
		else
		{
			_aliveIndicator.SwitchTo(alive: false);
		}
	}

	public void Init(Player player)
	{
		if (_rectTransform == null)
		{
			_rectTransform = GetComponent<RectTransform>();
		}
		_player = player;
		UpdateInfo(player.Nickname, player.KDO, player.Score, player.AliveInRound, out var changed);
	}

	public void UpdateInfo(string nickname, Vector3Int kdo, int score, bool alive, out bool changed)
	{
		// The first comparison is against the default 0, so a player whose first score is 0
		// reports no change.
		changed = _lastScore != score;
		_lastScore = score;
		_scoreValue = score;
		_nickname.text = nickname;
		// For example, kdo (5, 2, 1) is shown as "5:2:1".
		_kdo.text = $"{kdo.x}:{kdo.y}:{kdo.z}";
		_score.text = $"{_scoreValue}";
		_aliveIndicator.SwitchTo(alive);
	}
}
