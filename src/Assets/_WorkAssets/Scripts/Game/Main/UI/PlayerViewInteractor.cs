/*
 * Pairs this interactor with the score view at the same sibling index under _viewsRoot. If that
 * view is active and has a PlayerScoreView, Interact raises InteractionHappened with its Player,
 * so the two hierarchies must keep their children in the same order.
 */
using UnityEngine;
using UnityEngine.Events;

public class PlayerViewInteractor : MonoBehaviour
{
	[SerializeField]
	private Transform _viewsRoot;

	private const string _logStart = "[PlayerViewInteractor]";

	public event UnityAction<Player> InteractionHappened;

	public void Interact()
	{
		int siblingIndex = base.transform.GetSiblingIndex();
		Transform child = _viewsRoot.GetChild(siblingIndex);
		if (!child.gameObject.activeInHierarchy)
		{
			return;
		}
		if (child.TryGetComponent<PlayerScoreView>(out var component))
		{
			Logger.Log($"{_logStart} Interaction happened with id {siblingIndex}; Player name: {component.Player.Nickname}");
			this.InteractionHappened?.Invoke(component.Player);
		}
	}
}
