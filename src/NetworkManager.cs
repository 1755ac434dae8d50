using System;
using UDPClientModule;
using System.Net.Sockets;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Collections;

// Handles data received from the server

public class NetworkManager : MonoBehaviour
{
    public UDPClientComponent udpClient;
    public static NetworkManager instance;
    public bool onLogged = false;

    public GameObject myPlayer;
    public string local_player_id;
    public string myId = string.Empty;
    public InputField serverID;

    public int serverPort = 3310;
    public int clientPort = 3000;

    public bool waitingAnswer = false;

    public bool serverFound = false;
    public bool waitingSearch = false;

    public int pingAttempts = 0;
    public int maxPingAttempts = 20;

    private static readonly char[] Delimiter = new char[] { ',' };

    public enum PlayerType
    {
        SQUARE,
        X
    }

    public PlayerType playerType;

    public bool myTurn = false;

    public List<string> _localAddresses { get; private set; }

    /// <summary>
    /// Keeps one instance across scenes. A copy created later is destroyed, and udpClient is
    /// fetched only on the kept one.
    /// </summary>
    void Start()
    {
        if (instance == null)
        {
            DontDestroyOnLoad(gameObject); // persist between scenes

            instance = this; // assign his game manager

            udpClient = gameObject.GetComponent<UDPClientComponent>();
        }
        else
            Destroy(gameObject);
    }

    /// < summary >
    /// Connection to the server. Try to send a PING message to the selected room. 
    /// < / summary >
    public void ConnectToUDPServer()
    {
        // An empty room field only shows an alert; nothing connects or starts pinging.
        if (serverID.text != string.Empty)
        {
            CanvasManager.instance.ShowLoadingImg();

            // Reset so Update starts pinging again and the attempt count restarts at zero for this
            // room.
            serverFound = false;
            waitingSearch = false;

            pingAttempts = 0;

            string host = udpClient.GetServerIP();

            // An empty host means the room was not resolved, and it is reported as a server that
            // has not started.
            if (host != string.Empty)
            {

                Debug.Log("Start connection to " + host);
                CanvasManager.instance.writeLog("Start connection to " + host);
                udpClient.connect(host, serverPort, clientPort);


                // Handlers are registered right after connect; On keeps one of each, however often
                // this branch is reached.
                udpClient.On("PONG", OnPrintPongMsg);
                udpClient.On("ROOM_COMPLETE", OnRoomComplete);
                udpClient.On("CHARACTER_SELECTED", OnCharacterSelected);
                udpClient.On("START_GAME", OnStartGame);
                udpClient.On("SHOW_POST", OnShowPost);
                udpClient.On("CHANGE_TURN", OnChangeTurn);
                udpClient.On("PLAYER_COMMENT", OnPlayerComment);
                udpClient.On("SPECIALCARD", OnSpecialCard);
                udpClient.On("END_GAME", OnEndGame);
                udpClient.On("SERVER_DISCONNECT_USER", OnServerDisconnectUser);
                udpClient.On("USER_DISCONNECTED", OnUserDisconnected);
            }
            else
            {
                CanvasManager.instance.CloseLoadingImg();
                CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.ServerDisconnected1) + instance.serverID.text + LocalizedText.instance.GetText(LocalizedText.word.ServerDisconnected2), false, true);
                CanvasManager.instance.writeLog("Server " + instance.serverID.text + " is not start");
            }
        }
        else
        {
            CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.ServerEmpty), false, true);
            CanvasManager.instance.writeLog("No room indicated");
        }
    }

    /// < summary >
    /// This Update is sent by an interval to look for server and test the connection to send a request to join the game.
    /// < / summary >
    void Update()
    {
        // Runs every frame. BtnStartServer and BtnJoin must be active in the loaded scene, because
        // GameObject.Find returns null otherwise and the property access throws.
        if (udpClient.noNetwork)
        {
            CanvasManager.instance.txtSearchServerStatus.text = LocalizedText.instance.GetText(LocalizedText.word.ConnectWifi);
            serverFound = false;
            CanvasManager.instance.ShowLoadingImg();
            GameObject.Find("BtnStartServer").transform.GetComponent<Button>().interactable = false;
            GameObject.Find("BtnJoin").transform.GetComponent<Button>().interactable = false;
        }
        else
        {
            // Read before the buttons are re-enabled below. A start button that is still disabled
            // shows the no-network branch ran on an earlier frame, so its loading image is closed
            // when network returns, unless a server was already found.
            if (serverFound == false && GameObject.Find("BtnStartServer").transform.GetComponent<Button>().interactable == false)
            {
                CanvasManager.instance.CloseLoadingImg();
            }
            GameObject.Find("BtnStartServer").transform.GetComponent<Button>().interactable = true;
            GameObject.Find("BtnJoin").transform.GetComponent<Button>().interactable = true;
        }
        if (!serverFound)
        {
            CanvasManager.instance.txtSearchServerStatus.text = string.Empty;
            if (!udpClient.noNetwork)
            {
                CanvasManager.instance.txtSearchServerStatus.text = LocalizedText.instance.GetText(LocalizedText.word.CreateRoomOrEnterRoomNumber);
            }
            else
            {
                CanvasManager.instance.txtSearchServerStatus.text = LocalizedText.instance.GetText(LocalizedText.word.ConnectWifi);
            }
            StartCoroutine("PingPong");
        }
    }
    /// < summary >
    /// Search the server (if not found before) and connect to join in the game in others case.
    /// < / summary >
    IEnumerator PingPong()
    {
        // Update starts this coroutine every frame while no server is found. The flag makes all
        // but one return at once, so only one ping goes out per second.
        if (waitingSearch) yield break;
        waitingSearch = true;


        EmitPing();
        pingAttempts++;
        yield return new WaitForSeconds(1);

        // Cleared only after the one-second wait, so the next ping can start on a later frame.
        waitingSearch = false;
        // Equality, not >=, so the no-route error fires once, when the count reaches
        // maxPingAttempts (20 by default, about 20 s at one ping per second). Pinging goes on
        // after that until a PONG arrives or ConnectToUDPServer resets the count.
        if (pingAttempts == maxPingAttempts)
        {
            udpClient.pingErrorNoRouteToHost();
        }
    }

    /// < summary >
    /// Generates a random ID that will be player ID
    /// < / summary >
    /// < returns > A Random ID < / returns >
    public string generateID()
    {
        Guid guid = Guid.NewGuid();
        string id = guid.ToString("N");
        // "N" gives 32 hex digits without hyphens. Removing the last 15 leaves a 17-character ID.
        return id.Remove(id.Length - 15);
    }

    /// < summary >
    /// Emit a message ro server to join in the game
    /// < / summary >
    /// < param name="data"> SocketUDPEvent with the server message < / param >
    public void OnPrintPongMsg(SocketUDPEvent data)
    {
        Debug.Log("receive pong");
        CanvasManager.instance.writeLog("receive pong");
        // Set before joining so Update stops pinging. Every PONG received sends another JOIN_GAME.
        serverFound = true;

        CanvasManager.instance.CloseLoadingImg();
        EmitJoinGame();

    }

    /// < summary >
    /// Message sended by the server when the room is complete and joining in the room is not permited
    /// </summary>
    /// <param name="data">Server Data Response</param>
    void OnRoomComplete(SocketUDPEvent data)
    {
        udpClient.pingRoomComplete();
    }

    /// < summary >
    /// Emit a ping message to the server
    /// < / summary >
    public void EmitPing()
    {
        Debug.Log("Emit Ping to server: " + serverID.text);
        CanvasManager.instance.writeLog("Emit Ping to server: " + serverID.text);
        Dictionary<string, string> pingMSG = new Dictionary<string, string>();
        pingMSG["callback_name"] = "PING";
        pingMSG["msg"] = "ping!!!!";

        // Only the "msg" text is sent; the dictionary keys never go on the wire.
        udpClient.Emit(pingMSG["callback_name"], pingMSG["msg"]);
    }

    /// < summary >
    /// Emit a request to server to join the game
    /// < / summary >
    public void EmitJoinGame()
    {
        if (!udpClient.noNetwork)
        {
            if (serverFound)
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                data["callback_name"] = "JOIN_GAME";
                // The ID is made on the first join only and reused afterwards. This object
                // survives scene loads, so a rejoin sends the same player ID.
                if(myId.Equals(string.Empty))
                { 
                    myId = generateID();
                    data["player_id"] = myId;
                }else
                {
                    data["player_id"] = myId;
                }


                
                var playerId = data["player_id"];

                // The payload is the bare ID, with no commas.
                udpClient.Emit(data["callback_name"], playerId);
            }
            else
            {
                CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.ServerDisconnected1) + instance.serverID.text + LocalizedText.instance.GetText(LocalizedText.word.ServerDisconnected2), false, true);

            }
        }
        else
        {
            CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.ConnectWifi), false, true);
        }
    }

    /// < summary >
    /// Message sended by the server when other player try to select a character
    /// < / summary >
    void OnCharacterSelected(SocketUDPEvent data)
    {
        // Only Player One will receive this message
        if (!GameObject.Find("CharacterCanvas").GetComponent<Canvas>().enabled)
        {
            Debug.Log("Receive character " + data.pack[2]);
            // Field 2 carries the character number and must parse as an integer, or Int32.Parse
            // throws.
            CharacterManager.instance.characterSelected = Int32.Parse(data.pack[2]);
            CanvasManager.instance.OpenScreen(2);
        }
    }

    /// < summary >
    /// Message to server to notifi that the client instance is ready and player can play.
    /// < / summary >
    public void EmitClientReady()
    {
        Dictionary<string, string> data = new Dictionary<string, string>();
        data["callback_name"] = "CLIENT_READY";
        data["player_id"] = myId;
        data["player_type"] = GetPlayerType();

        // Payload is "id,type": the player ID, a comma, then "square" or "x".
        var joinedData = data["player_id"] + "," +
                            data["player_type"];

        udpClient.Emit(data["callback_name"], joinedData);
    }

    /// < summary >
    /// Message sended by the server when the room have the amount of players to play a new game.
    /// < / summary >
    void OnStartGame(SocketUDPEvent data)
    {
        // The whole split payload is stored before StartGame runs, so it is in place for that
        // call.
        GameManager.instance.gameInfo = data.pack;
        // Start Game

        CharacterManager.instance.StartGame();

        Debug.Log("game is runing...");
    }

    /// < summary >
    /// Message sended by the server to show the public post of an update from a player.
    /// </summary>
    /// <param name="data"> Received server data</param>
    public void OnShowPost(SocketUDPEvent data)
    {
        Debug.Log("Show post " + data.pack[3] + " for situation " + data.pack[2]);
        // Field 2 is the situation, field 3 the post, and field 4 the followers text passed on as
        // is.
        StartCoroutine(GameManager.instance.showPost(Int32.Parse(data.pack[2]), Int32.Parse(data.pack[3])));
        GameManager.instance.updateFollowers(data.pack[4], false);
    }

    /// < summary >
    /// Message sended by the server to change turn.
    /// < / summary >
    public void OnChangeTurn(SocketUDPEvent data)
    {
        Debug.Log("Change turn!!!");

        // Field 5 of -1 means this message changes nothing here. Field 5 of 0 or 1 with field 6 of
        // -1 is the all-agree case: comment icon, then a turn change after 5 s. Any other pair
        // shows the action in field 6. After that, field 5 of 1 changes turn after 2.5 s, and
        // field 5 of 0 waits and then reports ready.
        if (Int32.Parse(data.pack[5]) != -1)
        {
            // new turn
            if (Int32.Parse(data.pack[5]) == 0 && Int32.Parse(data.pack[6]) == -1
                ||
                Int32.Parse(data.pack[5]) == 1 && Int32.Parse(data.pack[6]) == -1) // All agree case
            {
                StartCoroutine(GameManager.instance.setCommentIconPlayer(Int32.Parse(data.pack[2]), Int32.Parse(data.pack[3]), data.pack[4]));

                StartCoroutine(GameManager.instance.changeTurn(Int32.Parse(data.pack[2]), Int32.Parse(data.pack[5]), 5f));
            }
            else
            {

                StartCoroutine(GameManager.instance.showActionPlayer(Int32.Parse(data.pack[2]), data.pack[4], Int32.Parse(data.pack[6])));

                // start new round case
                if (Int32.Parse(data.pack[5]) == 1 && Int32.Parse(data.pack[6]) != -1)
                {
                    StartCoroutine(GameManager.instance.changeTurn(Int32.Parse(data.pack[2]), Int32.Parse(data.pack[5]), 2.5f));
                }

                // change user case
                if (Int32.Parse(data.pack[5]) == 0)
                {
                    StartCoroutine(waitForContinue());
                }
            }
        }
    }

    /// <summary>
    /// Clears the glow 2.5 s after the turn message and sends CLIENT_READY 2.5 s later, 5 s in all.
    /// GameManager.player needs a "Radiance" child with an Image.
    /// </summary>
    IEnumerator waitForContinue()
    {
        yield return new WaitForSeconds(2.5f);
        // false radiance
        GameManager.instance.player.transform.Find("Radiance").GetComponent<Image>().enabled = false;
        GameManager.instance.cleanRadiancePlayers();
        yield return new WaitForSeconds(2.5f);
        EmitClientReady();
    }

    /// < summary >
    /// Emit a message to server the comment (action) choose by the player
    /// </summary>
    /// <param name="comment">narrative tag selected by the player</param>
    public void EmitComment(string comment)
    {
        Debug.Log("Emit comment!");

        Dictionary<string, string> data = new Dictionary<string, string>();
        data["callback_name"] = "EMIT_COMMENT";
        data["player_id"] = myId;
        data["player_type"] = GetPlayerType();
        data["comment"] = comment;

        // Joined with commas in the order id, type, comment. Only the values are sent, not the
        // keys.
        var joinedData = data["player_id"] + "," +
                            data["player_type"] + "," +
                            data["comment"];

        udpClient.Emit(data["callback_name"], joinedData);
    }

    /// < summary >
    /// Emit a message to server to request a comment from other player
    /// </summary>
    /// <param name="playerCharacter">Character of the player to request a comment</param>
    public void RequestComment(int playerCharacter)
    {
        Debug.Log("Request comment from character " + playerCharacter);
        Dictionary<string, string> data = new Dictionary<string, string>();
        data["callback_name"] = "REQUEST_COMMENT";
        data["player_id"] = myId;
        data["playerCharacter"] = playerCharacter.ToString();

        // Fields are the id, then the character number.
        var joinedData = data["player_id"] + "," +
                            data["playerCharacter"];

        udpClient.Emit(data["callback_name"], joinedData);
    }

    /// < summary >
    /// Message sended by the server to show the content of a comment eneble by player
    /// </summary>
    /// <param name="data">Received server data</param>
    public void OnPlayerComment(SocketUDPEvent data)
    {
        GameManager.instance.showPlayerComment(data.pack[2]);
    }

    /// < summary >
    /// Message to server with the selection of player action
    /// </summary>
    /// <param name="action">Action choose by the player</param>
    public void EmitAction(int playerCharacter, int action, int influencer, int superCenser)
    {
        Debug.Log("Emit action!");

        Dictionary<string, string> data = new Dictionary<string, string>();
        data["callback_name"] = "EMIT_ACTION";
        data["player_id"] = myId;
        data["playerCharacter"] = playerCharacter.ToString();
        data["action"] = action.ToString();
        data["influencer"] = influencer.ToString();
        data["superCenser"] = superCenser.ToString();

        // Fields are sent in the order id, character, action, influencer, superCenser.
        var joinedData = data["player_id"] + "," +
                            data["playerCharacter"] + "," +
                            data["action"] + "," +
                            data["influencer"] + "," +
                            data["superCenser"];

        udpClient.Emit(data["callback_name"], joinedData);
    }

    /// < summary >
    /// Message to server with the selection of player to use a special card
    /// </summary>
    /// <param name="playerCharacter">Player character</param>
    /// <param name="specialCard">Special card selected</param>
    public void EmitSpecialCard(int playerCharacter, int specialCard)
    {
        Debug.Log("Emit special card!");

        Dictionary<string, string> data = new Dictionary<string, string>();
        data["callback_name"] = "EMIT_SPECIALCARD";
        data["player_id"] = myId;
        data["playerCharacter"] = playerCharacter.ToString();
        data["specialCard"] = specialCard.ToString();

        var joinedData = data["player_id"] + "," +
                            data["playerCharacter"] + "," +
                            data["specialCard"];

        udpClient.Emit(data["callback_name"], joinedData);
    }
    /// < summary >
    /// Message sended from server with a special card used by other player
    /// </summary>
    /// <param name="data">Received server data</param>
    public void OnSpecialCard(SocketUDPEvent data)
    {
        StartCoroutine(GameManager.instance.showSpecialCardUsed(Int32.Parse(data.pack[2])));
    }

    /// < summary >
    /// Message to server to finish the game
    /// </summary>
    public void EmitEndGame()
    {
        Debug.Log("Emit end game!");

        Dictionary<string, string> data = new Dictionary<string, string>();
        data["callback_name"] = "EMIT_END_GAME";
        data["player_id"] = myId;

        var joinedData = data["player_id"];

        udpClient.Emit(data["callback_name"], joinedData);
    }

    /// < summary >
    /// Message sended by the server with the end game quote
    /// </summary>
    /// <param name="data">Endgame quote</param>
    void OnEndGame(SocketUDPEvent data)
    {
        // Field 2 equal to 1 passes false to endGame. Any other value, including 0, passes true.
        // Field 3 is the quote.
        if (Int32.Parse(data.pack[2]) == 1)
        {
            StartCoroutine(GameManager.instance.endGame(false, data.pack[3]));
        }
        else
        {
            StartCoroutine(GameManager.instance.endGame(true, data.pack[3]));
        }
    }

    /// < summary >
    /// Message sended by the server with the signal to disconnect this client
    /// </summary>
    /// <param name="data">Received server data</param>
    public void OnServerDisconnectUser(SocketUDPEvent data)
    {
        CloseApplication();
    }

    /// < summary >
    /// Emit a message to server to notify the disconnection of this player
    /// </summary>
    public void EmitDisconnect()
    {
        Dictionary<string, string> data = new Dictionary<string, string>();
        data["callback_name"] = "disconnect";
        data["local_player_id"] = myId;
        data["isMasterServer"] = "false";

        // When this device also runs the room, EMIT_END_GAME goes out before the disconnect
        // notice, and the notice is flagged "true".
        if (ServerModule.Server.instance.serverRunning)
        {
            data["isMasterServer"] = "true";
            EmitEndGame();
        }
        // Payload is "id,isMasterServer", for example the player ID and then "false".
        var joinedData = data["local_player_id"] + "," + data["isMasterServer"];
        Debug.Log("emit disconnect");
        udpClient.Emit(data["callback_name"], joinedData);

        if (udpClient != null)
        {
            udpClient.disconnect();
        }
    }

    /// < summary >
    /// Message sended by the server with the information about the disconnection of player
    /// </summary>
    /// <param name="data">Received server data</param>
    void OnUserDisconnected(SocketUDPEvent data)
    {
        Debug.Log("disconnect!");
        // Field 3 is read as the disconnected player's number; a value that is not an integer
        // throws.
        GameManager.instance.playerDisconnected(int.Parse(data.pack[3]));
    }

    /// < summary >
    /// Close all connections and sockets
    /// < / summary >
    public void CloseApplication()
    {
        // Reached on quit and on a server-ordered disconnect. Screen 0 opens even when there is no
        // client.
        if (udpClient != null)
        {
            EmitDisconnect();
            udpClient.disconnect();
        }
        CanvasManager.instance.OpenScreen(0);
    }

    private void OnApplicationQuit()
    {
        Debug.Log("Application ending after " + Time.time + " seconds");
        CloseApplication();
    }

    /// <summary>
    /// "square" and "x" are the strings sent in payloads, and SetPlayerType maps them back.
    /// </summary>
    public string GetPlayerType()
    {
        switch (this.playerType)
        {
            case PlayerType.SQUARE:
                return "square";
            case PlayerType.X:
                return "x";
            default:
                return string.Empty;
        }
    }

    public void SetPlayerType(string _playerType)
    {

        // Matching is case-sensitive; any other string leaves playerType unchanged.
        switch (_playerType)
        {
            case "square": this.playerType = PlayerType.SQUARE; return;
            case "x": this.playerType = PlayerType.X; return;
            default: return;
        }
    }
}
