using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;

/// <summary>
/// Displays a list of legacy and new save files available to load.<br />
/// Allows sending save files to the recycle bin.
/// </summary>
public class UILoadGameWindowContents : UIWindowContents {
	/// <summary>
	/// Set through SetMenu. LoadGame and OnDisable use it without checking for null, so it must be
	/// set before the window is shown.
	/// </summary>
	private UIMenuScene menu;

	/// <summary>
	/// Represents a game save in terms of the save name, number, extension, filename, and date modified.
	/// </summary>
	private struct SaveGame {
		public string name;
		/// <summary>
		/// Only set for four-part filenames. Otherwise it stays null and the number label shows
		/// nothing.
		/// </summary>
		public string number;
		public string extension;
		public string filename;
		public DateTime date;
	}
	private UILabelBehavior header;
	private UIVerticalScrollList gamesScroll;
    private List<SaveGame> games = new List<SaveGame>();
    public const int GamesPerPage = 8;
    private UILayoutBehavior[] gamesRow = new UILayoutBehavior[GamesPerPage];
	private UILabelBehavior[] gameNameLabel = new UILabelBehavior[GamesPerPage];
	private UILabelBehavior[] gameNumberLabel = new UILabelBehavior[GamesPerPage];
	private UILabelBehavior[] gameDateLabel = new UILabelBehavior[GamesPerPage];
	// Warning label for game versioning.
	private UILabelBehavior[] gameIncompatible = new UILabelBehavior[GamesPerPage];
	private UIButtonBehavior[] gameLoadButton = new UIButtonBehavior[GamesPerPage];
	private UIButtonBehavior[] gameDeleteButton = new UIButtonBehavior[GamesPerPage];

	public void SetMenu(UIMenuScene menu) {
		this.menu = menu;
	}

	/// <summary>
	/// Updates the UI for a UIRow displaying a UISaveGameRow.
	/// </summary>
	/// <param name="disp">The index of the UIRow</param>
	/// <param name="entry">The index of the SaveGame</param>
	public void DispGame(int disp, int entry) {
		gameNameLabel[disp].SetText(games[entry].name);														// Display file game name
		gameNumberLabel[disp].SetText(games[entry].number);													// Display file game number
		gameDateLabel[disp].SetText(games[entry].date.ToShortDateString() + " " + games[entry].date.ToShortTimeString());	// Display file last modified date
		gameDeleteButton[disp].SetHidden(false).SetIndex(entry);											// Show file delete button
		// Compatibility is checked again each time the row is drawn. An incompatible save keeps a
		// visible but unusable Load button, plus the warning label.
		bool isCompatible = Manager<OctSaveManager>.Instance.IsCompatible(games[entry].filename, null);
		gameLoadButton[disp].SetHidden(false).SetUsable(isCompatible).SetIndex(entry);						// Show file load button
		gameIncompatible[disp].SetActive(!isCompatible);
		// Row and button indices are positions in games, which is sorted newest first. They are
		// only valid until the next EnumerateGames.
		gamesRow[disp].SetIndex(entry);
	}

	/// <summary>
	/// Updates the UI for a UIRow displaying nothing.
	/// </summary>
	/// <param name="disp">The index of the UIRow</param>
	public void DispBlankGame(int disp) {
		// Null text empties the labels of rows past the end of the list.
		gameNameLabel[disp].SetText(null);
		gameNumberLabel[disp].SetText(null);
		gameDateLabel[disp].SetText(null);
		gameDeleteButton[disp].SetHidden(true);
		gameLoadButton[disp].SetHidden(true);
		gameIncompatible[disp].SetActive(false);
	}

	/// <summary>
	/// Attempts to load the save information provided from the parent UIWindowBehavior.
	/// </summary>
	private void LoadGame() {
		// SaveGame is a struct, so this is a copy. The load that runs after confirmation uses it
		// even if games is enumerated again in the meantime.
		SaveGame toLoad = games[UIElementBehavior.current.index];					// Collect the information from the file description
		menu.ConfirmProgressThen(()=> {
			window.Close();
			menu.LoadGame(toLoad.filename);											// Load the space game
		});
	}

	/// <summary>
	/// Attempts to delete the save file the player selected to delete.
	/// </summary>
	private void DeleteGame(SaveGame game) {
		// The path is the persistent data folder plus the bare filename. Refresh then reads the
		// folder again, so the row disappears.
		RecycleBin.Send(Application.persistentDataPath+"/"+game.filename);			// Send the file to the recycle bin
		Refresh();
	}

	/// <summary>
	/// Open a confirm popup allowing the player to confirm file deletion.
	/// </summary>
	private void ConfirmDelete() {
        // Copied when the popup opens, so the title and the file to delete stay fixed while the
        // popup is up.
        SaveGame game = games[UIElementBehavior.current.index];
		UIWindowBehavior popup = Manager<UIManager>.Instance.AddPopupWindow(
			new Vector3(Screen.width*0.5f, Screen.height * 0.6f), 
			false);
		UIYesNoPopupWindowContents yesno = popup.InstanceContents<UIYesNoPopupWindowContents>();
		yesno.SetTitle("Delete "+game.name+"?");
		yesno.SetText("The file will be sent to the recycle bin.");
		yesno.SetYesButton("Yes", ()=>{
			DeleteGame(game);
		});
		yesno.SetNoButton("No", popup.Close);
	}

	/// <summary>
	/// Enumerates the currently visible saves, ignoring unknown formats and 
	/// sorting by date time with the most recently modified files first.
	/// </summary>
	private void EnumerateGames() {
		games.Clear();
		DirectoryInfo dir = new DirectoryInfo(Application.persistentDataPath+"/");
		// The wildcard also returns names the split below rejects. Only three shapes are kept.
		// "a.octsav" gives name "a" and extension "octsav". "a.octsav.c" gives extension
		// "octsavc". "a.b.octsav.c" gives name "a", number "b" and extension "octsavc". Something
		// like "a.b.octsav" is skipped, because its second part is not "octsav".
		FileInfo[] info = dir.GetFiles("*.octsav*");
		foreach(FileInfo f in info) {
			string[] parts = f.Name.Split('.');
			if(parts.Length == 2)
            {
				if(parts[1] == "octsav")
				{
					SaveGame game = new SaveGame();
					game.name = parts[0];
					game.extension = parts[1];
					game.date = f.LastWriteTime;
					game.filename = f.Name;
					games.Add(game);
				}
			}
			else if(parts.Length == 3)
			{
				if(parts[1] == "octsav")
				{
					SaveGame game = new SaveGame();
					game.name = parts[0];
					game.extension = parts[1] + parts[2];
					game.date = f.LastWriteTime;
					game.filename = f.Name;
					games.Add(game);
				}
			}
			else if(parts.Length == 4 && parts[2] == "octsav")
			{
				SaveGame game = new SaveGame();
				game.name = parts[0];
				game.number = parts[1];
				game.extension = parts[2]+parts[3];
				game.date = f.LastWriteTime;
				game.filename = f.Name;
				games.Add(game);
			}
		}
		// Arguments are reversed (b before a) so the most recently written file comes first.
		games.Sort((a, b)=>{ return b.date.CompareTo(a.date); });
	}

	private void Back() {
		window.Close();
	}

	protected override void Awake() {
		base.Awake();
		// The scene background is cleared only outside the main menu.
		if(!ManagerBehavior.Instance.isMainMenu) window.scene.SetBackgroundColor(Color.clear);
		window.scene.layout.SetSpacing(6);
		header = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(window.scene.layout, "Load Game", false).SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps).SetFont(ManagerBehavior.Instance.texturina).SetMaterial(ManagerBehavior.Instance.texturinaSemiBold).SetFontColor(Color.white).SetFontSize(30).SetAlignment(TextAlignmentOptions.Center).SizeWidthToContent().SizeHeightToContent();
		// Moves the header to the first child of the scene layout, above the window.
		header.SetAsFirst();
		window.SetChildAlignment(TextAnchor.MiddleLeft);
		window.SetColor(Color.white);
		window.SetSprite(ToolsUIAssets.Instance.window);
		window.SetPadding(new RectOffset(32, 32, 24, 24));
		gamesScroll = Manager<UIManager>.Instance.AddVerticalScrollList(window, GamesPerPage, DispGame, DispBlankGame, null, false, UIVerticalScrollList.Direction.TopToBottom, 1);
		// Game row
		for(int i = 0; i < GamesPerPage; i++) {
			gamesRow[i] = Manager<UIManager>.Instance.AddVerticalGroup(gamesScroll);
			// Name/option row
			UILayoutBehavior subRow0 = Manager<UIManager>.Instance.AddHorizontalGroup(gamesRow[i]).SetChildAlignment(TextAnchor.MiddleLeft);
			gameNameLabel[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(subRow0, null, false).SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps).SetAlignment(TextAlignmentOptions.BottomLeft).SetFont(ManagerBehavior.Instance.texturina).SetMaterial(ManagerBehavior.Instance.texturinaSemiBold).SetFontColor(Color.white).SetFontSize(20).SetAlignment(TextAlignmentOptions.Left).SetWidth(300).SizeHeightToContent();
			// Version number
			gameNumberLabel[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(subRow0, null, false).SetAlignment(TextAlignmentOptions.BottomRight).SetWidth(150).SizeHeightToContent();
			gameLoadButton[i] = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(subRow0, "Load", LoadGame).SetHidden(true).SetWidth(50);
			// Date/delete row
			UILayoutBehavior subRow1 = Manager<UIManager>.Instance.AddHorizontalGroup(gamesRow[i]).SetChildAlignment(TextAnchor.MiddleLeft);
			gameDeleteButton[i] = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(subRow1, "Delete", ConfirmDelete).SetHidden(true).SetWidth(50);
			gameDateLabel[i] = Manager<UIManager>.Instance.AddLabel(subRow1, null, false);
			// Placed by anchor at the right edge of the date row rather than laid out in flow.
			gameIncompatible[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(subRow1, "Incompatible", false).SetFontColor(ManagerBehavior.Instance.badUIColor).SizeWidthToContent().SetAnchoredPositionWithAnchors(new Vector3(245, 0, 0), new Vector2(1, 0.5f), new Vector2(1, 0.5f)).SetActive(false);
			// Separators go only between rows, not after the last one.
			if(i < GamesPerPage-1) {
				Manager<UIManager>.Instance.AddPadding(gamesRow[i]).SetHeight(4);
				Manager<UIManager>.Instance.AddSprite(gamesRow[i], Manager<UIManager>.Instance.sharedAssets.spacer).SetColor(Manager<UIManager>.Instance.sharedAssets.defaultColor).SetWidth(500).SetHeight(4);
				Manager<UIManager>.Instance.AddPadding(gamesRow[i]).SetHeight(4);
			}
		}
		// Added to the scene layout after the window, so it sits below the list.
		closeButton = Manager<UIManager>.Instance.AddButton(window.scene.layout, "Back", Back);
		Refresh();
	}
	private UIButtonBehavior closeButton;

	protected override void OnDisable() {
		base.OnDisable();
		// If the player has hit continue, we close ourselves after the animations end, which does not occur when we're orphaned from the menu.
		// Hide animation OnEnable can then occur, but it'll "restart". Make it bring us all the way back to the (submenu) buttons.
		if(!menu.anims.hasAnimations) {
			menu.BackFromLoad();
		}
	}

	public override void Refresh() {
		base.Refresh();
		EnumerateGames();
		// Each Refresh reads the save folder again from disk.
		gamesScroll.Refresh(games.Count);
	}
}
