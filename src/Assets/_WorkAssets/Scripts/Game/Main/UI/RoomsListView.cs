/*
 * Lists game rooms from the master server's matchmaker and lets the user join one as a spectator.
 * The view shows and hides on the showGamesListView and hideGamesListView events. While it is
 * visible, Update re-queries every refreshDelay seconds. Each query clears the list, disables
 * interaction, waits 0.2 s and then asks the matchmaker for games. DrawGamesList writes five
 * header cells and then five cells for each room with at least one online player, filling the ping
 * cell asynchronously.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class RoomsListView : MasterServerToolkit.UI.UIView
{
	[SnapRange(3f, 10f, 0.5f)]
	[SerializeField]
	[Header("Components")]
	private float refreshDelay;

	[SerializeField]
	private MasterServerToolkit.UI.UILable uiLablePrefab;

	[SerializeField]
	private MasterServerToolkit.UI.UILable uiColLablePrefab;

	[SerializeField]
	private MasterServerToolkit.UI.UIButton uiButtonPrefab;

	[SerializeField]
	private RectTransform listContainer;

	[SerializeField]
	private TMP_Text statusInfoText;

	[SerializeField]
	private string targetLayer;

	private float passedTime;

	private Vector3 _startPos;

	private const string _logStart = "[RoomsListView]";

	protected override void Awake()
	{
		// The position is captured before base.Awake and restored in Start after base.Start,
		// keeping the view where the scene placed it.
		_startPos = transform.position;
		base.Awake();
		Mst.Events.AddEventListener(MstEventKeys.showGamesListView, OnShowGamesListEventHandler, true);
		Mst.Events.AddEventListener(MstEventKeys.hideGamesListView, OnHideGamesListEventHandler, true);
	}

	protected override void Start()
	{
		base.Start();
		ClearGamesList();
		transform.position = _startPos;
	}

	private void Update()
	{
		if (base.IsVisible)
		{
			// The counter advances only while the view is visible. With refreshDelay 5, the list
			// is re-fetched about every 5 seconds, and the counter pauses while the view is
			// hidden.
			if (passedTime >= refreshDelay)
			{
				passedTime = 0f;
				FindGames();
			}
			else
			{
				passedTime += Time.deltaTime;
			}
		}
	}

	private void OnShowGamesListEventHandler(EventMessage message)
	{
		Show(false);
	}

	private void OnHideGamesListEventHandler(EventMessage message)
	{
		Hide(false);
	}

	protected override void OnShow()
	{
		FindGames();
	}

	public void FindGames()
	{
		ClearGamesList();
		// Interaction stays off until the matchmaker answers; the callback turns it back on
		// whether or not games were found.
		canvasGroup.interactable = false;
		if ((bool)statusInfoText)
		{
			statusInfoText.text = "Finding games... Please wait!";
			statusInfoText.gameObject.SetActive(true);
		}
		MstTimer.WaitForSeconds(0.2f, delegate
		{
			Mst.Client.Matchmaker.FindGames(delegate(List<GameInfoPacket> games)
			{
				canvasGroup.interactable = true;
				if (games.Count == 0)
				{
					// With no rooms, the status text stays visible and now shows this message
					// instead of the searching one.
					statusInfoText.text = "No games found!";
				}
				else
				{
					statusInfoText.gameObject.SetActive(false);
					DrawGamesList(games);
				}
			});
		});
	}

	private void DrawGamesList(IEnumerable<GameInfoPacket> games)
	{
		if ((bool)listContainer)
		{
			int num = 0;
			// Each room below also adds exactly five cells, in the same order as these five
			// headers.
			Object.Instantiate(uiColLablePrefab, listContainer, false).Text = "Name";
			Object.Instantiate(uiColLablePrefab, listContainer, false).Text = "Game Mode";
			Object.Instantiate(uiColLablePrefab, listContainer, false).Text = "Ping";
			Object.Instantiate(uiColLablePrefab, listContainer, false).Text = "Players";
			Object.Instantiate(uiColLablePrefab, listContainer, false).Text = "#";
			using IEnumerator<GameInfoPacket> enumerator = games.GetEnumerator();
			while (enumerator.MoveNext())
			{
				GameInfoPacket gameInfo = enumerator.Current;
				// Rooms with no online players are skipped without incrementing num, so the cell
				// names stay numbered consecutively.
				if (gameInfo.OnlinePlayers < 1)
				{
					continue; 
				}
				// The room name gets a yellow "[Password]" suffix when the room is password
				// protected.
				MasterServerToolkit.UI.UILable uILable = Object.Instantiate(uiLablePrefab, listContainer, false);
				uILable.Text = (gameInfo.IsPasswordProtected ? (gameInfo.Name + " <color=yellow>[Password]</color>") : gameInfo.Name);
				uILable.name = $"gameNameLable_{num}";
				MasterServerToolkit.UI.UILable uILable2 = Object.Instantiate(uiLablePrefab, listContainer, false);
				uILable2.Text = gameInfo.Properties.AsString("roomMode");
				uILable2.name = $"gameModeLable_{num}";
				MasterServerToolkit.UI.UILable pingRegionLable = Object.Instantiate(uiLablePrefab, listContainer, false);
	
				string fullAddress = gameInfo.Address.Trim();
				// The regex strips every ":digits" run, such as a port, so "host:7777" becomes
				// "host" before it is pinged.
				string cleanAddress = new System.Text.RegularExpressions.Regex(":\\d+").Replace(fullAddress, "");

				pingRegionLable.Text = "...";
				// The cell shows "..." until WaitPing reports a time, then shows something like
				// "42 ms.".
				MstTimer.WaitPing(cleanAddress, delegate(int time)
				{
					pingRegionLable.Text = $"{time} ms.";
				});
				pingRegionLable.name = $"pingRegionLable_{num}";
				MasterServerToolkit.UI.UILable uILable3 = Object.Instantiate(uiLablePrefab, listContainer, false);
				uILable3.Text = $"{gameInfo.OnlinePlayers} / {gameInfo.MaxPlayers}";
				uILable3.name = $"gamePlayersLable_{num}";
				MasterServerToolkit.UI.UIButton uIButton = Object.Instantiate(uiButtonPrefab, listContainer, false);
				// Join buttons are placed on the layer named by targetLayer.
				uIButton.gameObject.layer = LayerMask.NameToLayer(targetLayer);
				uIButton.SetLable("Join");
				uIButton.AddOnClickListener(delegate
				{
					// gameInfo is declared inside the loop, so each button's handler reads its own
					// room. The inTransition flag is checked when the button is clicked, and rooms
					// marked with it ignore the click.
					if (!gameInfo.Properties.AsBool("inTransition"))
					{
						ClientMasterInteractor.Instance.ConnectTo(gameInfo, PlayerPrefabType.Spectator);
					}
				});
				uIButton.name = $"gameConnectBtn_{num}";
				num++;
				Logger.Log($"{_logStart} {gameInfo}");
			}
			return;
		}
		Logger.LogError("[RoomsListView] Not all components are setup");
	}

	private void ClearGamesList()
	{
		if ((bool)listContainer)
		{
			foreach (Transform item in listContainer)
			{
				// Destroy takes effect at the end of the frame, so removing children while
				// enumerating the container doesn't disturb the loop.
				Object.Destroy(item.gameObject);
			}
		}
	}
}
