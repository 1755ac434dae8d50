/*
 * Creates, in code, every object the game's scripts look up, then fills their inspector fields and
 * button listeners. Creation order matters. GameObject.Find returns the first active object with a
 * name, and child order fixes the numeric paths Host accepts, so names repeated under different
 * canvases, such as AlertGameDialog, BtnClose and BtnInfo, resolve by which one is active.
 * Loop.Reset leaves the loop not running, and activeSelf is written directly, so no Awake or Start
 * runs during building. Those messages begin on the host's first Frame, which must come after
 * Build. Each Canvas's enabled flag and each object's activeSelf set here decide what Show and
 * click see at start.
 */
using System.Linq;
using ServerModule;
using UDPClientModule;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Builds in code the objects that the scripts look up (shared/scene.md), as the engine does when
/// it loads the scene: names, child order, inspector values and the buttons' wiring.
/// </summary>
public static class Scene
{
    public static void Build()
    {
        // Clears the objects of any previous build so that Build can run again as a fresh start.
        Loop.Reset();
        // Host's "screen" command can change this later.
        Screen.SetResolution(1920, 1080, true);
        // Eight blank sprites named "Textures/Characters/character1" to
        // "Textures/Characters/character8", shared by both character managers.
        Sprite[] characters = Sprites("Textures/Characters/character", 8);

        GameObject canvasManagerObj = Obj("CanvasManager");
        CanvasManager canvasManager = canvasManagerObj.AddComponent<CanvasManager>();
        // The AudioSource sits on the same object as CanvasManager, and the clips below are blank
        // objects known only by name.
        canvasManagerObj.AddComponent<AudioSource>();
        canvasManager.buttonSound = new AudioClip { name = "buttonSound" };
        canvasManager.fallSound = new AudioClip { name = "fallSound" };
        canvasManager.victorySound = new AudioClip { name = "victorySound" };
        GameManager gameManager = Obj("GameManager").AddComponent<GameManager>();
        CharacterManager characterManager = Obj("CharacterManager").AddComponent<CharacterManager>();
        CommentManager commentManager = Obj("CommentManager").AddComponent<CommentManager>();
        ActionManager actionManager = Obj("ActionManager").AddComponent<ActionManager>();
        GameObject networkObj = Obj("NetworkManager");
        NetworkManager networkManager = networkObj.AddComponent<NetworkManager>();
        networkObj.AddComponent<UDPClientComponent>();
        Server server = Obj("Server").AddComponent<Server>();
        // Server settings as set in the inspector: 3 rounds and a room size from 2 to 8.
        server.rounds = 3;
        server.minRoomSize = 2;
        server.maxRoomSize = 8;
        server.targetTime = 60;
        LocalizedManager localizedManager = Obj("LocalizedManager").AddComponent<LocalizedManager>();
        localizedManager.currentLanguage = LocalizedManager.language.English;
        GameObject camera = Obj("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<CameraResolution>();

        // Language panel
        GameObject language = CanvasObj("PanelLanguage", null, true);
        canvasManager.panelLanguage = language.GetComponent<Canvas>();
        // Five options with empty text.
        Dropdown dropdownLanguage = Choice(language, "DropdownLanguage", 5);
        // The listener ignores the new value and passes the dropdown itself.
        dropdownLanguage.onValueChanged.AddListener(v => localizedManager.OnLanguagechange(dropdownLanguage));
        GameObject logo = Obj("Logo", language);
        logo.AddComponent<Image>();
        logo.AddComponent<LocalizedImage>().images = Sprites("Textures/Logo/logo", 5);
        // The button's label is a localized child Text named "Text", so its path is BtnStart/Text.
        Localized(Btn(language, "BtnStart", () => canvasManager.OpenScreen(0)).gameObject, "Text", LocalizedText.word.Start);

        // Lobby
        GameObject lobby = CanvasObj("PanelLobby", null, false);
        canvasManager.panelLobby = lobby.GetComponent<Canvas>();
        canvasManager.txtSearchServerStatus = Add<Text>(lobby, "txtSearchServerStatus");
        Add<Text>(lobby, "ip");
        // Seven options with empty text. setRoomSize receives the dropdown itself, not its value.
        Dropdown dropdownLobbySize = Choice(lobby, "DropdownLobbySize", 7);
        Btn(lobby, "BtnStartServer", () => server.setRoomSize(dropdownLobbySize));
        InputField roomNumber = Add<InputField>(lobby, "RoomNumber");
        // The placeholder is a localized Text child named Placeholder under the input field.
        roomNumber.placeholder = Localized(roomNumber.gameObject, "Placeholder", LocalizedText.word.EnterRoomNumber);
        networkManager.serverID = roomNumber;
        Btn(lobby, "BtnJoin", networkManager.ConnectToUDPServer);
        localizedManager.dropdowns = new System.Collections.Generic.List<Dropdown> { dropdownLanguage, dropdownLobbySize };

        // Situation choice
        GameObject situation = CanvasObj("SituationCanvas", null, false);
        canvasManager.situationCanvas = situation.GetComponent<Canvas>();
        // Situation is built twice, here and inside GameCanvas, with the same child names. A bare
        // name such as "situationName" therefore finds whichever copy is active first in creation
        // order.
        SituationManager situationManager = Situation(situation);
        Btn(situation, "BtnNext", situationManager.nextSituation);
        Btn(situation, "BtnPrevious", situationManager.previousSituation);
        Btn(situation, "BtnInfo", situationManager.showSituationInGame);
        // The toggle starts on.
        Add<Toggle>(situation, "Toggle").isOn = true;
        Btn(situation, "BtnCreate", server.CreateServer);

        // Character draw
        GameObject draw = CanvasObj("CharacterCanvas", null, false);
        canvasManager.characterCanvas = draw.GetComponent<Canvas>();
        characterManager.characters = characters;
        characterManager.imgCharacter = Add<Image>(draw, "imgCharacter");
        characterManager.waitText = Localized(draw, "waitText", LocalizedText.word.WaitingPlayers);
        // The wait message starts hidden.
        characterManager.waitText.enabled = false;

        // Character description
        GameObject description = CanvasObj("CharacterDescription", null, true);
        // The panel's canvas is enabled but the object is inactive. It appears only through
        // SetActive(true), which also lets its CharacterManager get Awake once the loop is
        // running.
        description.activeSelf = false;
        CharacterManager characterManager2 = description.AddComponent<CharacterManager>();
        characterManager2.characters = characters;
        characterManager2.imgCharacterDescription = Add<Image>(description, "imgCharacterDescription");
        characterManager2.nameBackground = Add<Image>(description, "nameBackground");
        characterManager2.characterName = Localized(description, "characterName", LocalizedText.word.Character1Name);
        characterManager2.characterDescription = Localized(description, "characterDescription", LocalizedText.word.Character1Description);
        // Closes through the manager first, then hides the panel.
        Btn(description, "BtnClose", () => { characterManager2.closeCharacterDescription(); description.SetActive(false); });
        // The draw-screen manager gets the same image and text objects as the description manager,
        // so both write to one set of widgets.
        characterManager.CharacterCanvas2 = description;
        characterManager.characterManager2 = characterManager2;
        characterManager.imgCharacterDescription = characterManager2.imgCharacterDescription;
        characterManager.nameBackground = characterManager2.nameBackground;
        characterManager.characterName = characterManager2.characterName;
        characterManager.characterDescription = characterManager2.characterDescription;
        gameManager.CharacterCanvas = description;
        gameManager.characterManager = characterManager2;

        // Game
        GameObject game = CanvasObj("GameCanvas", null, false);
        canvasManager.gameCanvas = game.GetComponent<Canvas>();
        // A nested canvas. Its children are visible only when both this canvas and GameCanvas are
        // enabled.
        GameObject postCanvas = CanvasObj("PostCanvas", game, false);
        gameManager.PostCanvas = postCanvas.GetComponent<Canvas>();
        GameObject post = Obj("post", postCanvas);
        gameManager.post = post;
        Add<Image>(post, "PostImage");
        Add<Image>(post, "UserImage");
        Add<Text>(post, "User");
        Add<TextMeshProUGUI>(post, "PostText");
        GameObject bubble = Obj("Bubble", post, false);
        Add<TextMeshProUGUI>(bubble, "Comment");
        Add<Image>(bubble, "Action");
        Add<Image>(post, "Special").gameObject.activeSelf = false;

        // A root object, not under GameCanvas. Its canvas is enabled but the object starts
        // inactive until BtnComment activates it.
        GameObject commentCanvas = CanvasObj("CommentCanvas", null, true);
        commentCanvas.activeSelf = false;
        GameObject player = Obj("player", game);
        gameManager.player = player;
        // The Button is added to the "Image" child, so "click GameCanvas/player/Image" calls
        // showCharacterDescription.
        Add<Image>(player, "Image").gameObject.AddComponent<Button>().onClick.AddListener(gameManager.showCharacterDescription);
        Add<Image>(player, "Radiance");
        Btn(player, "BtnComment", () => commentCanvas.SetActive(true));
        Btn(player, "BtnAction", actionManager.printActions);
        Add<Image>(player, "CommentImg");
        Add<Text>(player, "Text");
        // The arrays have 9 slots so that the index equals the room size. Slots 0 and 1 stay null.
        GameObject[] rooms = new GameObject[9];
        GameObject[][] seats = new GameObject[9][];
        for (int size = 2; size <= 8; size++)
        {
            GameObject room = rooms[size] = Obj("roomFor" + size, game, false);
            // A room for a given size has one fewer seat button than the size. For example, size 4
            // gets Player1 to Player3 at seat indexes 0 to 2.
            seats[size] = new GameObject[size - 1];
            for (int k = 0; k < size - 1; k++)
            {
                // Each lambda needs its own copy. Capturing k would give every button of a room
                // the value k has after the loop, which is size - 1.
                int seat = k;
                Button button = Btn(room, "Player" + (k + 1), () => gameManager.requestPlayerComment(seat));
                // Seats start disabled, so click answers "cannot tap" and Show prints [button off]
                // until a script enables them.
                button.enabled = false;
                Add<Image>(button.gameObject, "Image");
                Add<Image>(button.gameObject, "Radiance");
                Add<Image>(button.gameObject, "CommentImg");
                Add<Text>(button.gameObject, "Text");
                seats[size][k] = button.gameObject;
            }
        }
        gameManager.roomFor2 = rooms[2];
        gameManager.roomFor3 = rooms[3];
        gameManager.roomFor4 = rooms[4];
        gameManager.roomFor5 = rooms[5];
        gameManager.roomFor6 = rooms[6];
        gameManager.roomFor7 = rooms[7];
        gameManager.roomFor8 = rooms[8];
        gameManager.playersRoomFor2 = seats[2];
        gameManager.playersRoomFor3 = seats[3];
        gameManager.playersRoomFor4 = seats[4];
        gameManager.playersRoomFor5 = seats[5];
        gameManager.playersRoomFor6 = seats[6];
        gameManager.playersRoomFor7 = seats[7];
        gameManager.playersRoomFor8 = seats[8];
        gameManager.playersObj = new GameObject[0];
        // btnDisconnect exists from the start but is inactive, so it is hidden from Find and Show.
        gameManager.btnDisconnect = Btn(game, "btnDisconnect", gameManager.confirmEndGame).gameObject;
        gameManager.btnDisconnect.activeSelf = false;
        Btn(game, "BtnQuit", gameManager.confirmCloseApplication);
        Btn(game, "BtnSituation", gameManager.showSituationInGame);
        GameObject gameSituation = CanvasObj("GameSituationCanvas", game, false);
        gameManager.situationCanvas = gameSituation.GetComponent<Canvas>();
        gameManager.situationManager = Situation(gameSituation);
        // GameOverCanvas has an enabled canvas and an inactive object, so it appears only through
        // SetActive(true).
        gameManager.GameOverCanvas = CanvasObj("GameOverCanvas", game, true);
        gameManager.GameOverCanvas.activeSelf = false;

        // Comments
        gameManager.CommentCanvas = commentManager.CommentCanvas = commentCanvas.GetComponent<Canvas>();
        // Named like the dialog under ActionCanvas. Only one of the two is usually active, which
        // decides where a bare Find lands.
        GameObject commentDialog = Obj("AlertGameDialog", commentCanvas);
        // ToArray runs the lambda at once, so the four "Comment" buttons are created here in order
        // A, B1, C, B2, before ReloadButton. They are reached by index, for example
        // CommentCanvas/AlertGameDialog/1 for B1. The first tap shows that choice's hidden child
        // "Button", and a tap on that child sends the type.
        commentManager.Comments = new[] { "A", "B1", "C", "B2" }.Select(type =>
        {
            Button choice = Btn(commentDialog, "Comment", null);
            TextMeshProUGUI text = Add<TextMeshProUGUI>(choice.gameObject, "Text");
            GameObject confirm = Btn(choice.gameObject, "Button", () => commentManager.sendComment(type)).gameObject;
            confirm.activeSelf = false;
            choice.onClick.AddListener(() => confirm.SetActive(true));
            return text;
        }).ToArray();
        // ReloadButton is the canvas's second child, after AlertGameDialog.
        commentManager.ReloadButton = Btn(commentCanvas, "ReloadButton", commentManager.reDrawComments);

        // Actions
        GameObject actionCanvas = CanvasObj("ActionCanvas", null, true);
        actionCanvas.activeSelf = false;
        gameManager.ActionCanvas = actionManager.ActionCanvas = actionCanvas.GetComponent<Canvas>();
        GameObject actionDialog = Obj("AlertGameDialog", actionCanvas);
        Add<Text>(actionDialog, "Title");
        // The tab lambdas below are created before these objects exist. They capture the
        // variables, not their values, so they see the objects assigned further down by the time
        // they are tapped.
        GameObject actions = null, specials = null;
        Btn(actionDialog, "BtnActions", () => { actions.SetActive(true); specials.SetActive(false); });
        actionManager.btnSpecials = Btn(actionDialog, "BtnSpecials", () => { actions.SetActive(false); specials.SetActive(true); });
        Btn(actionDialog, "BtnClose", actionManager.hideActionCanvas);
        actions = Obj("Actions", actionDialog);
        // Four choices all named "Action", at Actions/0 to Actions/3. Each sends its own index
        // through the copied loop variable.
        for (int k = 0; k < 4; k++)
        {
            int action = k;
            Choose(actions, "Action", () => actionManager.sendAction(action));
        }
        // Specials starts inactive, and the two tab buttons switch which of Actions and Specials
        // is shown.
        specials = Obj("Specials", actionDialog, false);
        actionManager.specialCardObj = Choose(specials, "Special", actionManager.useSpecialCard);
        // BtnInfo comes after the Text and Button that Choose already created, so it is the card's
        // third child.
        Btn(actionManager.specialCardObj, "BtnInfo", actionManager.showDescriptionSpecialCard);

        // Dialogs
        GameObject alert = CanvasObj("alertgameDialog", null, true);
        canvasManager.alertgameDialog = alert.GetComponent<Canvas>();
        canvasManager.alertDialogText = Add<Text>(alert, "alertDialogText");
        canvasManager.alertDialogScroll = Add<ScrollRect>(alert, "alertDialogScroll").gameObject;
        canvasManager.alertDialogLongText = Add<Text>(canvasManager.alertDialogScroll, "alertDialogLongText");
        // OK and Accept both call CloseAlertDialog, and Cancel calls
        // CloseAlertDialogWithoutAction.
        canvasManager.btnOK = Btn(alert, "btnOK", canvasManager.CloseAlertDialog).gameObject;
        canvasManager.btnAccept = Btn(alert, "btnAccept", canvasManager.CloseAlertDialog).gameObject;
        canvasManager.btnCancel = Btn(alert, "btnCancel", canvasManager.CloseAlertDialogWithoutAction).gameObject;
        canvasManager.loadingImg = CanvasObj("loadingImg", null, true).GetComponent<Canvas>();
        // transitionImg is a disabled canvas carrying an Image.
        canvasManager.transitionImg = CanvasObj("transitionImg", null, false);
        canvasManager.transitionImg.AddComponent<Image>();
    }

    /// <summary>
    /// The parent is set before activeSelf, and activeSelf is written directly rather than through
    /// SetActive, so building never triggers Awake.
    /// </summary>
    static GameObject Obj(string name, GameObject parent = null, bool active = true)
    {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform);
        go.activeSelf = active;
        return go;
    }

    /// <summary>
    /// Creates a child object named name that holds a Transform and one new T, and returns the T.
    /// </summary>
    static T Add<T>(GameObject parent, string name) where T : Component, new()
    {
        return Obj(name, parent).AddComponent<T>();
    }

    static GameObject CanvasObj(string name, GameObject parent, bool enabled)
    {
        GameObject go = Obj(name, parent);
        go.AddComponent<Canvas>().enabled = enabled;
        return go;
    }

    /// <summary>
    /// With a null onClick the button has no listener, and the caller adds its own.
    /// </summary>
    static Button Btn(GameObject parent, string name, UnityAction onClick)
    {
        Button button = Add<Button>(parent, name);
        if (onClick != null) button.onClick.AddListener(onClick);
        return button;
    }

    /// <summary>An Image and Button that shows its child "Button" (off), which does the action.</summary>
    static GameObject Choose(GameObject parent, string name, UnityAction action)
    {
        GameObject choice = Btn(parent, name, null).gameObject;
        choice.AddComponent<Image>();
        // Only the special card gets a Text child, and it comes before its Button.
        if (name == "Special") Add<Text>(choice, "Text");
        GameObject confirm = Btn(choice, "Button", action).gameObject;
        confirm.activeSelf = false;
        choice.GetComponent<Button>().onClick.AddListener(() => confirm.SetActive(true));
        return choice;
    }

    static Text Localized(GameObject parent, string name, LocalizedText.word word)
    {
        Text text = Add<Text>(parent, name);
        text.gameObject.AddComponent<LocalizedText>().selectedWord = word;
        return text;
    }

    static Dropdown Choice(GameObject parent, string name, int options)
    {
        Dropdown dropdown = Add<Dropdown>(parent, name);
        // Host's pick command writes the chosen option's text into this Label.
        dropdown.captionText = Add<Text>(dropdown.gameObject, "Label");
        for (int i = 0; i < options; i++) dropdown.options.Add(new Dropdown.OptionData());
        return dropdown;
    }

    static SituationManager Situation(GameObject canvas)
    {
        SituationManager situationManager = canvas.AddComponent<SituationManager>();
        situationManager.situationBackground = Add<Image>(canvas, "situationBackground");
        situationManager.situationNumber = Add<Text>(canvas, "situationNumber");
        situationManager.situationName = Localized(canvas, "situationName", LocalizedText.word.Situation1);
        situationManager.situationDescription = Add<Text>(canvas, "situationDescription");
        return situationManager;
    }

    /// <summary>
    /// Names run from 1 to count. For example, Sprites("Textures/Logo/logo", 5) gives logo1 to
    /// logo5.
    /// </summary>
    static Sprite[] Sprites(string path, int count)
    {
        return Enumerable.Range(1, count).Select(i => new Sprite { name = path + i }).ToArray();
    }
}
