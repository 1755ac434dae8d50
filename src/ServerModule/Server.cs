/*
 * Hosts a turn-based multiplayer room over UDP on the local network and drives the game's rounds
 * from one Unity object. CreateServer finds a LAN address and StartServer launches a background
 * thread that receives comma-separated ASCII datagrams and dispatches on the first field to the
 * handlers. The handlers change shared room state and reply with comma-separated messages to the
 * sender or to every client. That state is the client dictionary, the seat-ordered
 * ConnectedOnlyClients and playersCharacters lists, and the post, turn and mode counters. A game
 * runs from join, to ready, to START_GAME, then to SHOW_POST and CHANGE_TURN cycles of comments
 * and actions, and ends with END_GAME once the post counter passes rounds. Update runs a per-turn
 * countdown on the main thread, and CloseServer resets the room and stops the listener.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Linq;
using UDPClientModule;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace ServerModule
{
    public class Server : MonoBehaviour
    {
        /// <summary>
        /// Singleton reference, set by the first instance's Start; later copies destroy themselves.
        /// </summary>
        public static Server instance;
        /// <summary>
        /// Taken from the same GameObject in Start.
        /// </summary>
        private UDPClientComponent udpClient;
        public int serverSocketPort;
        /// <summary>
        /// Created by the listener thread in OnListeningClients and used for every send, including
        /// emitTimerEnd, which runs from Update on the main thread; CloseServer closes it and sets
        /// it to null.
        /// </summary>
        private UdpClient udpServer;
        private readonly object udpServerLock = new object();
        /// <summary>
        /// Taken only around the join-time additions to the client collections.
        /// </summary>
        private readonly object connectedClientsLock = new object();
        /// <summary>
        /// Size in bytes (8192) of the State receive buffer.
        /// </summary>
        private const int bufSize = 1024 * 8;
        private State state = new State();
        private EndPoint epFrom = new IPEndPoint(IPAddress.Any, 0);
        private IPEndPoint endPoint;
        private AsyncCallback recv = null;
        /// <summary>
        /// Set to CONNECTED on every pass of the receive loop and back to DISCONNECTED by Awake and
        /// CloseServer; GetServerStatus turns it into text.
        /// </summary>
        public UDPServerState udpServerState = UDPServerState.DISCONNECTED;
        public enum UDPServerState
        {
            DISCONNECTED,
            CONNECTED,
            ERROR,
            SENDING_MESSAGE
        }
        /// <summary>
        /// Holds a receive buffer of bufSize bytes.
        /// </summary>
        public class State
        {
            public byte[] buffer = new byte[bufSize];
        }

        /// <summary>
        /// The last datagram split on commas; field 0 is the command and field 1 is usually the
        /// sender's client id. It is overwritten for every datagram, so handlers work on the array
        /// passed to them.
        /// </summary>
        public string[] pack;
        /// <summary>
        /// Background thread running OnListeningClients; StartServer creates it and CloseServer
        /// aborts it.
        /// </summary>
        private Thread tListenner;
        public string serverHostName = string.Empty;
        private string receivedMsg = string.Empty;
        /// <summary>
        /// Checked by the receive loop on each pass, which the 300 ms receive timeout guarantees
        /// happens even when no datagrams arrive.
        /// </summary>
        private bool stopServer;
        /// <summary>
        /// Port that CreateServer passes to StartServer.
        /// </summary>
        public int serverPort = 3310;
        public bool tryCreateServer;
        public bool waitingAnswer;
        public bool serverRunning;
        /// <summary>
        /// Mirrors the client count after each join.
        /// </summary>
        public int onlinePlayers;
        private static readonly char[] Delimiter = { ',' };
        /// <summary>
        /// Turn countdown: Update lowers currentTime while countDownActive is true, and resetTimer
        /// refills it from targetTime on each in-round turn change.
        /// </summary>
        public bool countDownActive;
        public float targetTime;
        public float currentTime;
        /// <summary>
        /// roomSize must lie between minRoomSize and maxRoomSize inclusive; it gates PONG replies
        /// and the start of the game.
        /// </summary>
        public int minRoomSize;
        public int maxRoomSize;
        public int roomSize;
        /// <summary>
        /// Number of posts in a game; once currentSituationPost exceeds it, a CHANGE_TURN is
        /// followed by END_GAME.
        /// </summary>
        public int rounds;
        /// <summary>
        /// 1-based situation number; selectedSituation - 1 selects the list used in both character
        /// tables.
        /// </summary>
        public int selectedSituation = 1;
        public bool specialsCards = true;
        /// <summary>
        /// 1-based post number; currentSituationPost - 1 indexes the per-post lists on each Client.
        /// lastSituationPost records the last post for which emitChangeTurn cleared a ready flag.
        /// </summary>
        public int currentSituationPost = 1;
        public int lastSituationPost = 1;
        public bool gameStarted;
        /// <summary>
        /// Seat index of the player whose turn it is, matching positions in ConnectedOnlyClients,
        /// playersCharacters and the enumeration order of connectedClients.
        /// </summary>
        public int currentPlayerTurn;
        /// <summary>
        /// 0 while players post comments and 1 once checkComments finds every comment count equal;
        /// checkActions sets it back to 0. It is sent in every CHANGE_TURN.
        /// </summary>
        public int mode;
        /// <summary>
        /// Clients keyed by the id field of their JOIN_GAME message.
        /// </summary>
        public Dictionary<string, Client> connectedClients = new Dictionary<string, Client>();
        /// <summary>
        /// The same Client objects in join order, indexed by seat to test the connected flag and to
        /// find the timeout target.
        /// </summary>
        private List<Client> ConnectedOnlyClients = new List<Client>();
        /// <summary>
        /// Character of each seat in join order; IndexOf(character) converts a character number
        /// back into a seat.
        /// </summary>
        private List<int> playersCharacters = new List<int>();
        /// <summary>
        /// One list of character numbers per situation. drawCharacter removes each entry it hands
        /// out, so a character goes to at most one player per room, and resetServer rebuilds the
        /// lists.
        /// </summary>
        private List<List<int>> prioritaryCharactersAvailable = new List<List<int>>
        {
            new List<int> { 2, 5, 8 },
            new List<int> { 1, 4, 5,7  },
            new List<int> { 3, 4,6,7 },
            new List<int> { 5, 6,7,8 },
            new List<int> { 1, 2, 3,4 },
            new List<int> { 1, 2, 5,7 },
            new List<int> { 1, 5, 6,7 },
            new List<int> { 1, 2, 3,6,8 },
            new List<int> { 3, 4, 7,8 },
            new List<int> { 2, 3, 4,8 }
        };

        /// <summary>
        /// Second pool per situation, drawn from only while more seats remain than the priority
        /// list for that situation holds.
        /// </summary>
        private List<List<int>> othersCharactersAvailable = new List<List<int>>
        {
            new List<int> { 1, 3, 4,6,7 },
            new List<int> { 2, 3,6,8 },
            new List<int> { 1, 2, 5,8 },
            new List<int> { 1, 2,3,4 },
            new List<int> { 5, 6,7,8 },
            new List<int> { 3,4,6,8 },
            new List<int> { 2,3,4,8 },
            new List<int> { 4,5,7 },
            new List<int> { 1,2,5,6 },
            new List<int> { 1, 5, 6,7 }
        };
        
        /// <summary>
        /// Special card numbers drawn without replacement by drawSpecialCard.
        /// </summary>
        private List<int> specialsCardsAvailable = new List<int> { 1, 2, 3, 4, 5, 6, 7 };

        /// <summary>
        /// Runs before any Start, so the status reads DISCONNECTED from the object's first frame.
        /// </summary>
        public void Awake()
        {
            udpServerState = UDPServerState.DISCONNECTED;
        }

        /// <summary>
        /// Keeps the first Server alive across scene loads and destroys any later copy, so instance
        /// always refers to one object.
        /// </summary>
        void Start()
        {
            if (instance == null)
            {
                DontDestroyOnLoad(gameObject);
                instance = this;
                udpClient = gameObject.GetComponent<UDPClientComponent>();
            }
            else
            {
                Destroy(gameObject);
            }

            currentTime = targetTime;
        }

        /// <summary>
        /// Runs on the main thread. When the countdown reaches zero it stops. If seat 0 holds the
        /// turn, it closes the application through NetworkManager. Otherwise it sends
        /// SERVER_DISCONNECT_USER to the seated player but does not move the turn itself.
        /// </summary>
        void Update()
        {
            if (countDownActive)
            {
                // For example, with targetTime 30 and frames of 0.02 s, the turn times out after
                // about 1500 frames.
                currentTime -= Time.deltaTime;

                if (currentTime <= 0)
                {
                    Debug.Log("TIME OUT!");
                    countDownActive = false;

                    if (currentPlayerTurn == 0)
                    {
                        NetworkManager.instance.CloseApplication();
                    }
                    else
                    {
                        emitTimerEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Called only from emitChangeTurn's in-round branch, so each announced turn starts a full
        /// countdown.
        /// </summary>
        private void resetTimer()
        {
            countDownActive = true;
            currentTime = targetTime;
        }

        /// <summary>
        /// Dropdown index 0 means two players, so index 3 gives a room of 5. The size is accepted
        /// only if it lies between minRoomSize and maxRoomSize inclusive; otherwise the localized
        /// error dialog appears and roomSize keeps its old value.
        /// </summary>
        public void setRoomSize(Dropdown dropdown)
        {
            int newRoomSize = dropdown.value + 2;
            if(newRoomSize >= minRoomSize && newRoomSize <= maxRoomSize)
            {
                roomSize = newRoomSize;
                Debug.Log("ROOM SIZE: " + roomSize);
                CanvasManager.instance.OpenScreen(3);
                
            }
            else
            {
                CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.ErrorRoomSize), false, true);
            }
        }

        /// <summary>
        /// Maps the state enum to its name; the default branch is reached only by values outside
        /// the four declared members.
        /// </summary>
        public string GetServerStatus()
        {
            switch (udpServerState)
            {
                case UDPServerState.DISCONNECTED:
                    {
                        return "DISCONNECTED";
                    }
                case UDPServerState.CONNECTED:
                    {
                        return "CONNECTED";
                    }
                case UDPServerState.SENDING_MESSAGE:
                    {
                        return "SENDING_MESSAGE";
                    }
                case UDPServerState.ERROR:
                    {
                        return "ERROR";
                    }
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Walks every address of the local host and keeps IPv4 ones whose text contains "192.168."
        /// and is not loopback. When several match, the last one wins. When none match, the method
        /// returns its initial value, which CreateServer treats as "not on Wi-Fi".
        /// </summary>
        public string GetServerIP()
        {
            string ip = string.Empty;
            string hostName = Dns.GetHostName();
            Debug.Log("SERVER HOST: " + hostName);
            foreach (var address in Dns.GetHostEntry(hostName).AddressList)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork && !address.ToString().Contains("127.0.0.1") && address.ToString().Contains("192.168."))
                {
                    ip = address.ToString();
                }
            }

            return ip;
        }

        public void CreateServer()
        {
            selectedSituation = SituationManager.instance.currentSituation;
            specialsCards = GameObject.Find("Toggle").transform.GetComponent<Toggle>().isOn;
            string ip = GetServerIP();
            if (ip != string.Empty)
            {
                if (!serverRunning)
                {
                    StartServer(serverPort);
                    serverRunning = true;

                    Debug.Log("UDP Server listening on IP " + ip + " and port " + serverPort);
                    Debug.Log("------- server is running -------");
                    CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.InfoRoom) + " " + ip.Split('.')[3] + ".\n\n" + LocalizedText.instance.GetText(LocalizedText.word.ShareRoom), false, true);
                    string[] ipSplit = ip.Split('.');
                    NetworkManager.instance.serverID.text = ipSplit[ipSplit.Length - 1];
                    CanvasManager.instance.closeAlertDialogAction = 1;
                }
                else
                {
                    CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.InfoRoom) + " " + ip.Split('.')[3] + ".\n\n" + LocalizedText.instance.GetText(LocalizedText.word.ShareRoom), false, true);
                    string[] ipSplit = ip.Split('.');
                    NetworkManager.instance.serverID.text = ipSplit[ipSplit.Length - 1];
                    CanvasManager.instance.closeAlertDialogAction = 1;
                }
            }
            else
            {
                CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.ConnectWifi), false, true);
            }
        }

        /// <summary>
        /// If a listener thread is still alive, CloseServer is called first, and the loop spins
        /// until that thread has ended, so two threads never bind the same port. Because
        /// CloseServer calls resetServer, this also clears any existing room.
        /// </summary>
        public void StartServer(int _serverPort)
        {
            if (tListenner != null && tListenner.IsAlive)
            {
                CloseServer();
                while (tListenner != null && tListenner.IsAlive) { }
            }
            serverSocketPort = _serverPort;
            stopServer = false;
            // The port is stored before the thread starts because OnListeningClients reads it from
            // the field to bind its socket.
            tListenner = new Thread(new ThreadStart(OnListeningClients));
            tListenner.IsBackground = true;
            tListenner.Start();
        }

        /// <summary>
        /// Runs on the background thread, so every handler below also runs there. A Receive timeout
        /// or any exception thrown inside a handler is swallowed by the catch, that datagram is
        /// dropped and the loop goes on. Commands not in the switch are ignored.
        /// </summary>
        public void OnListeningClients()
        {
            udpServer = new UdpClient(serverSocketPort);

            //Set timeout on the network socket. This is done to prevent the server waiting for an answer from a Client who never answers and to check whether or no the thread is alive
            udpServer.Client.ReceiveTimeout = 300;
            while (!stopServer) //Attempt to receive all UDP datagram packets which are being sent on the UDP port which we've specified above and store them in the UDP datagram buffer
            {
                try
                {
                    udpServerState = UDPServerState.CONNECTED;
                    IPEndPoint anyIP = new IPEndPoint(IPAddress.Any, 0);
                    // Receive blocks and fills anyIP with the sender's endpoint, which handlers
                    // use as the reply address.
                    byte[] data = udpServer.Receive(ref anyIP);
                    receivedMsg = Encoding.ASCII.GetString(data);
                    
                    // For example, "JOIN_GAME,ab12" splits into {"JOIN_GAME","ab12"}.
                    pack = receivedMsg.Split(Delimiter);

                    switch (pack[0])
                    {
                        case "PING":
                            OnReceivePing(pack, anyIP);
                            break;
                        case "JOIN_GAME":
                            OnReceiveJoinGame(pack, anyIP);
                            break;
                        case "CLIENT_READY":
                            OnClientReady(pack, anyIP);
                            break;
                        case "EMIT_COMMENT":
                            OnReceiveComment(pack, anyIP);
                            break;
                        case "REQUEST_COMMENT":
                            OnRequestComment(pack, anyIP);
                            break;
                        case "EMIT_ACTION":
                            OnReceiveAction(pack, anyIP);
                            break;
                        case "EMIT_SPECIALCARD":
                            OnReceiveSpecialCard(pack, anyIP);
                            break;
                        case "EMIT_END_GAME":
                            OnReceiveEndGame(pack, anyIP);
                            break;
                        case "disconnect":
                            OnReceiveDisconnect(pack, anyIP);
                            break;
                    }

                }
                catch (Exception ex)
                {
                    //Error receiving UDP server packet => ex.Message
                }
            }
        }

        #region COMUNICATIONS WITH CLIENT
        /// <summary>
        /// Returns a new GUID as 32 hex digits with no hyphens.
        /// </summary>
        public string generateID()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Changes no state. It answers PONG while fewer clients have joined than roomSize and
        /// ROOM_COMPLETE otherwise. For example, with roomSize 4 and four clients joined the reply
        /// is ROOM_COMPLETE, and while roomSize is 0 every ping gets ROOM_COMPLETE.
        /// </summary>
        private void OnReceivePing(string[] pack, IPEndPoint anyIP)
        {
            Debug.Log("receive ping");
            if (connectedClients.Count < roomSize)
            {
                var eventKeysDictionary = new Dictionary<string, string>();
                var eventString = string.Empty;
                byte[] eventBuffer = null;

                eventKeysDictionary["callback_name"] = "PONG";
                eventKeysDictionary["msg"] = "pong!!!!";
                eventString = eventKeysDictionary["callback_name"] + "," + eventKeysDictionary["msg"];
                eventBuffer = Encoding.ASCII.GetBytes(eventString);
                Debug.Log("send pong to " + anyIP);
                udpServer.Send(eventBuffer, eventBuffer.Length, anyIP);
            }
            else
            {
                var eventKeysDictionary = new Dictionary<string, string>();
                var eventString = string.Empty;
                byte[] eventBuffer = null;

                eventKeysDictionary["callback_name"] = "ROOM_COMPLETE";
                eventKeysDictionary["msg"] = "room complete!!!!";
                eventString = eventKeysDictionary["callback_name"] + "," + eventKeysDictionary["msg"];
                eventBuffer = Encoding.ASCII.GetBytes(eventString);
                Debug.Log("send room complete to " + anyIP);
                udpServer.Send(eventBuffer, eventBuffer.Length, anyIP);
            }
        }

        /// <summary>
        /// A JOIN_GAME carrying an id already present is ignored with no reply. A new client is
        /// added to all three seat collections in the same step so that its dictionary position,
        /// its ConnectedOnlyClients index and its playersCharacters index stay the same seat.
        /// </summary>
        private void OnReceiveJoinGame(string[] pack, IPEndPoint anyIP)
        {
            if (!connectedClients.ContainsKey(pack[1]))
            {
                string eventString = string.Empty;
                byte[] eventBuffer = null;

                Client newClient = new Client();
                newClient.id = pack[1];
                newClient.remoteEP = anyIP;
                // Both draws run before the client is added, so drawCharacter sees the count of
                // earlier joiners.
                newClient.character = drawCharacter();
                newClient.specialCard = drawSpecialCard();
                
                Debug.Log("[INFO] player " + newClient.id + ": logged with character number: " + newClient.character);

                lock (connectedClientsLock)
                {
                    connectedClients.Add(newClient.id.ToString(), newClient);
                    ConnectedOnlyClients.Add(newClient);
                    playersCharacters.Add(newClient.character);
                    onlinePlayers = connectedClients.Count;

                    Debug.Log("[INFO] Total players: " + connectedClients.Count);
                }

                var eventKeysDictionary = new Dictionary<string, string>();

                eventKeysDictionary["callback_name"] = "CHARACTER_SELECTED";
                eventKeysDictionary["msg"] = "character selected for 2 players connected!";
                eventKeysDictionary["character"] = newClient.character.ToString();
                // The reply is CHARACTER_SELECTED,msg,character and goes only to the joining
                // client.
                eventString = eventKeysDictionary["callback_name"] + "," + eventKeysDictionary["msg"] + "," + eventKeysDictionary["character"];
                eventBuffer = Encoding.ASCII.GetBytes(eventString);
                udpServer.Send(eventBuffer, eventBuffer.Length, newClient.remoteEP);
            }
        }

        /// <summary>
        /// Draws one character for the situation and removes it from its pool. When the seats still
        /// to fill (roomSize minus joined clients) are no more than the priority list's size, it
        /// draws only from that list. For example, with priority {2,5,8}, roomSize 5 and 2 joined,
        /// 3 &lt;= 3 holds. After that each draw lowers both numbers by one, so every later draw
        /// also comes from the priority list.
        /// </summary>
        private int drawCharacter()
        {
            //draw character
            int character = 0;
            System.Random rand = new System.Random();
            int characterNumber = 0;

            if (roomSize - connectedClients.Count <= prioritaryCharactersAvailable[selectedSituation - 1].Count)
            {
                characterNumber = rand.Next(0, prioritaryCharactersAvailable[selectedSituation - 1].Count);
                character = prioritaryCharactersAvailable[selectedSituation - 1][characterNumber];
                prioritaryCharactersAvailable[selectedSituation - 1].Remove(character);
            }
            else
            {
                //select next character
                int rand1 = rand.Next(0, 2);
                if (rand1 == 0 && othersCharactersAvailable[selectedSituation - 1].Count > 0)
                {
                    characterNumber = rand.Next(0, othersCharactersAvailable[selectedSituation - 1].Count);
                    character = othersCharactersAvailable[selectedSituation - 1][characterNumber];
                    othersCharactersAvailable[selectedSituation - 1].Remove(character);
                }
                else if (rand1 == 1 && prioritaryCharactersAvailable[selectedSituation - 1].Count > 0)
                {
                    characterNumber = rand.Next(0, prioritaryCharactersAvailable[selectedSituation - 1].Count);
                    character = prioritaryCharactersAvailable[selectedSituation - 1][characterNumber];
                    prioritaryCharactersAvailable[selectedSituation - 1].Remove(character);
                }
                else
                {
                    characterNumber = rand.Next(0, othersCharactersAvailable[selectedSituation - 1].Count);
                    character = othersCharactersAvailable[selectedSituation - 1][characterNumber];
                    othersCharactersAvailable[selectedSituation - 1].Remove(character);
                }
            }

            return character;

        }

        /// <summary>
        /// Draws a random card from the pool and removes it. Once the pool is empty it returns 1
        /// without removing anything, so that number can then be held by more than one player.
        /// </summary>
        public int drawSpecialCard()
        {
            int specialCard = 1;

            if (specialsCardsAvailable.Count > 0)
            {
                //draw special card
                System.Random rand = new System.Random();
                int specialCardNumber = 0;

                specialCardNumber = rand.Next(0, specialsCardsAvailable.Count);
                specialCard = specialsCardsAvailable[specialCardNumber];
                specialsCardsAvailable.Remove(specialCard);
            }           

            return specialCard;
        }

        /// <summary>
        /// Sets ready on the client whose id is pack[1]; an unknown id changes nothing, but
        /// checkClients still runs.
        /// </summary>
        public void OnClientReady(string[] pack, IPEndPoint anyIP)
        {
            Debug.Log("Receive READY from " + anyIP);

            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                if (client.Value.id.Equals(pack[1]))
                {
                    connectedClients[client.Value.id].ready = true;
                }
            }

            checkClients();
        }

        /// <summary>
        /// Acts only once exactly roomSize clients have joined. A client counts when it is ready or
        /// has disconnected. For example, with three seats, two ready and one disconnected give a
        /// count of 3. The first full count starts the game, and later ones show the next post
        /// while posts remain.
        /// </summary>
        private void checkClients()
        {
            if (connectedClients.Count == roomSize)
            {
                int count = 0;

                foreach (KeyValuePair<string, Client> client in connectedClients)
                {
                    if (client.Value.ready || !client.Value.connected)
                    {
                        count++;
                    }
                }

                if (count == roomSize)
                {
                    if (!gameStarted)
                    {
                        emitStartGame();
                    }
                    else
                    {
                        if (currentSituationPost <= rounds)
                        {
                            emitShowPost();
                        }
                    }

                }
            }
        }

        /// <summary>
        /// gameStarted is set first so that the next full ready count goes to emitShowPost instead
        /// of a second start. Each client gets its own message:
        /// START_GAME,msg,situation,specialsCards,one character per seat,playerPos,specialCard. Its
        /// ready flag is then cleared, so it must send CLIENT_READY again before the first post.
        /// </summary>
        private void emitStartGame()
        {
            gameStarted = true;

            string eventString = string.Empty;
            byte[] eventBuffer = null;

            var eventKeysDictionary = new Dictionary<string, string>();

            eventKeysDictionary["callback_name"] = "START_GAME";
            eventKeysDictionary["msg"] = "starting game for players connected!";
            eventKeysDictionary["situation"] = selectedSituation.ToString();

            if (specialsCards)
            {
                eventKeysDictionary["specialsCards"] = "1";
            }
            else
            {
                eventKeysDictionary["specialsCards"] = "0";
            }

            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                int playerPos = 0;
                int counter = 0;

                // The header is rebuilt for each recipient because the per-seat fields are
                // appended to eventString in the inner loop.
                eventString = eventKeysDictionary["callback_name"] + "," + eventKeysDictionary["msg"] + "," + eventKeysDictionary["situation"] + "," + eventKeysDictionary["specialsCards"];

                foreach (KeyValuePair<string, Client> allClients in connectedClients)
                {
                    eventKeysDictionary["character_" + allClients.Key] = allClients.Value.character.ToString();
                    eventString = eventString + "," + eventKeysDictionary["character_" + allClients.Key];

                    // The recipient's seat is found by endpoint. For example, with characters
                    // 5,2,8 and the recipient second, the tail is ",5,2,8,1,<card>".
                    if (allClients.Value.remoteEP.Equals(client.Value.remoteEP))
                    {
                        playerPos = counter;
                    }

                    counter++;
                }

                eventKeysDictionary["playerPos"] = playerPos.ToString();
                eventString = eventString + "," + eventKeysDictionary["playerPos"];

                eventKeysDictionary["specialCard"] = client.Value.specialCard.ToString();
                eventString = eventString + "," + eventKeysDictionary["specialCard"];

                eventBuffer = Encoding.ASCII.GetBytes(eventString);
                udpServer.Send(eventBuffer, eventBuffer.Length, client.Value.remoteEP);
                Debug.Log("Emit startGame to " + client.Value.remoteEP);
                connectedClients[client.Value.id].ready = false;
            }
        }

        /// <summary>
        /// Broadcasts SHOW_POST,msg,situation,post,followers. The followers field lists every
        /// client's totalFollowers in seat order with a trailing bar, so totals 10 and -5 give
        /// "10|-5|".
        /// </summary>
        private void emitShowPost()
        {
            string eventString = string.Empty;
            byte[] eventBuffer = null;

            var eventKeysDictionary = new Dictionary<string, string>();

            eventKeysDictionary["callback_name"] = "SHOW_POST";
            eventKeysDictionary["msg"] = "showinf post for players connected!";
            eventKeysDictionary["situation"] = selectedSituation.ToString();
            eventKeysDictionary["post"] = currentSituationPost.ToString();
            eventKeysDictionary["followers"] = "";

            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                eventKeysDictionary["followers"] = eventKeysDictionary["followers"] + client.Value.totalFollowers + "|";
            }

            eventString = eventKeysDictionary["callback_name"] + "," + eventKeysDictionary["msg"] + "," + eventKeysDictionary["situation"] + "," + eventKeysDictionary["post"] + "," + eventKeysDictionary["followers"];
            eventBuffer = Encoding.ASCII.GetBytes(eventString);

            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                udpServer.Send(eventBuffer, eventBuffer.Length, client.Value.remoteEP);
                Debug.Log("Emit showPost to " + client.Value.remoteEP);

                // Announces seat 0's character as next to play, with comment icon 0, no comment
                // text and playerCharacter -1.
                emitChangeTurn(playersCharacters[0], 0, null, -1);
            }
        }

        /// <summary>
        /// While the current post is within rounds, it restarts the countdown and broadcasts
        /// CHANGE_TURN,msg,nextPlayerCharacter,setCommentIcon,comment,mode,playerCharacter. A null
        /// comment joins as empty text, for example "CHANGE_TURN,notify change turn,5,0,,0,-1".
        /// Past the last round it sends the same message without a timer and then END_GAME with
        /// serverEndGame 0.
        /// </summary>
        private void emitChangeTurn(int nextPlayerCharacter, int setCommentIcon, string comment, int playerCharacter)
        {
            if (currentSituationPost <= rounds)
            {
                resetTimer();
                string eventString = string.Empty;
                byte[] eventBuffer = null;

                var eventKeysDictionary = new Dictionary<string, string>();

                eventKeysDictionary["callback_name"] = "CHANGE_TURN";
                eventKeysDictionary["msg"] = "notify change turn";
                eventKeysDictionary["nextPlayerCharacter"] = nextPlayerCharacter.ToString();
                eventKeysDictionary["setCommentIcon"] = setCommentIcon.ToString();
                eventKeysDictionary["comment"] = comment;
                eventKeysDictionary["mode"] = mode.ToString();
                eventKeysDictionary["playerCharacter"] = playerCharacter.ToString();

                eventString = eventKeysDictionary["callback_name"] + "," + eventKeysDictionary["msg"] + "," + eventKeysDictionary["nextPlayerCharacter"] + "," 
                    + eventKeysDictionary["setCommentIcon"] + "," + eventKeysDictionary["comment"] + "," + eventKeysDictionary["mode"] + "," + eventKeysDictionary["playerCharacter"];
                eventBuffer = Encoding.ASCII.GetBytes(eventString);

                foreach (KeyValuePair<string, Client> client in connectedClients)
                {
                    udpServer.Send(eventBuffer, eventBuffer.Length, client.Value.remoteEP);
                }

                // Runs once per post, on the first turn change after checkActions advances
                // currentSituationPost.
                if (currentSituationPost > lastSituationPost)
                {
                    lastSituationPost = currentSituationPost;

                    // The s counter limits the reset to the first client in enumeration order.
                    int s = 0;

                    foreach (KeyValuePair<string, Client> allClients in connectedClients)
                    {
                        if (s == 0)
                        {
                            s++;
                            connectedClients[allClients.Value.id].ready = false;
                        }
                    }
                }
            }
            else
            {
                string eventString = string.Empty;
                byte[] eventBuffer = null;

                var eventKeysDictionary = new Dictionary<string, string>();

                eventKeysDictionary["callback_name"] = "CHANGE_TURN";
                eventKeysDictionary["msg"] = "notify change turn";
                eventKeysDictionary["nextPlayerCharacter"] = nextPlayerCharacter.ToString();
                eventKeysDictionary["setCommentIcon"] = setCommentIcon.ToString();
                eventKeysDictionary["comment"] = comment;
                eventKeysDictionary["mode"] = mode.ToString();
                eventKeysDictionary["playerCharacter"] = playerCharacter.ToString();

                eventString = eventKeysDictionary["callback_name"] + "," + eventKeysDictionary["msg"] + "," + eventKeysDictionary["nextPlayerCharacter"] + ","
                    + eventKeysDictionary["setCommentIcon"] + "," + eventKeysDictionary["comment"] + "," + eventKeysDictionary["mode"] + "," + eventKeysDictionary["playerCharacter"];
                eventBuffer = Encoding.ASCII.GetBytes(eventString);

                foreach (KeyValuePair<string, Client> client in connectedClients)
                {
                    udpServer.Send(eventBuffer, eventBuffer.Length, client.Value.remoteEP);
                    Debug.Log("Emit change turn to " + client.Value.remoteEP);
                }

                emitEndGame(false);
            }
            
        }

        /// <summary>
        /// The comment in pack[3] is stored on the client in seat currentPlayerTurn, whatever
        /// endpoint sent it. The turn then moves to the next connected seat, wrapping to 0. For
        /// example, with three seats, turn 1 and seat 2 disconnected, count goes 2, then 3, then
        /// wraps to 0.
        /// </summary>
        private void OnReceiveComment(string[] pack, IPEndPoint anyIP)
        {
            //write comment
            Debug.Log("Receive comment" + pack[3] + " from " + anyIP);

            int count = 0;
            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                // count is incremented before the break so that it leaves the loop pointing at the
                // seat after the commenter.
                if (count == currentPlayerTurn)
                {
                    count++;
                    connectedClients[client.Value.id].comments.Add(pack[3]);
                    break;
                }
                count++;
            }

            while (count < connectedClients.Count && !ConnectedOnlyClients[count].connected)
            {
                count++;
            }
            
            if (count >= connectedClients.Count)
            {
                count = 0;
            }
            currentPlayerTurn = count;

            // Runs after the turn moves so that the new mode is the one broadcast by the
            // CHANGE_TURN below.
            checkComments();

            emitChangeTurn(playersCharacters[currentPlayerTurn], 1, pack[3], -1);
        }

        /// <summary>
        /// Compares every client's comment count with the first enumerated client's, and
        /// disconnected clients count as matching. With counts 2,2,1 only two of three match and
        /// the mode stays unchanged. With all equal, every player has commented on this post and
        /// the action phase (mode 1) begins.
        /// </summary>
        private void checkComments()
        {
            int count = 0;
            int commentSize = 0;
            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                if (count == 0)
                {
                    commentSize = client.Value.comments.Count;
                }

                if (client.Value.comments.Count == commentSize || !client.Value.connected)
                {
                    count++;
                }
            }

            if (count == connectedClients.Count)
            {
                mode = 1;
            }
        }

        /// <summary>
        /// pack[2] is a character number. The reply carries that character's comment for the
        /// current post, or empty text if no client holds the character. It is sent only to the
        /// requester. A non-numeric pack[2] makes int.Parse throw, and the receive loop drops the
        /// request.
        /// </summary>
        private void OnRequestComment(string[] pack, IPEndPoint anyIP)
        {
            Debug.Log("Received request for comment from player " + anyIP + " about playerCharacter " + pack[2]);

            string comment = "";

            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                if(client.Value.character == int.Parse(pack[2]))
                {
                    comment = client.Value.comments[currentSituationPost - 1];
                }
            }
            
            emitPlayerComment(anyIP, int.Parse(pack[2]), comment);
        }

        /// <summary>
        /// Sends PLAYER_COMMENT,msg,comment to a single endpoint; the msg field names the
        /// character.
        /// </summary>
        private void emitPlayerComment(IPEndPoint remoteEP, int playerCharacter, string comment)
        {
            string eventString = string.Empty;
            byte[] eventBuffer = null;

            var eventKeysDictionary = new Dictionary<string, string>();

            eventKeysDictionary["callback_name"] = "PLAYER_COMMENT";
            eventKeysDictionary["msg"] = "notify comment from characterPlayer " + playerCharacter;
            eventKeysDictionary["comment"] = comment;
            eventString = eventKeysDictionary["callback_name"] + "," + eventKeysDictionary["msg"] + "," + eventKeysDictionary["comment"];
            eventBuffer = Encoding.ASCII.GetBytes(eventString);
            udpServer.Send(eventBuffer, eventBuffer.Length, remoteEP);
        }

        /// <summary>
        /// pack[1] is the acting client's id, pack[2] the character acted on, pack[3] the action
        /// type, pack[4] whether the turn moves on (0 moves it) and pack[5] a report weight. The
        /// action is recorded on the target seat's per-post lists. The target's followers are
        /// recalculated, the acting seat's reaction count rises, and a CHANGE_TURN carries the
        /// target's comment and the action type.
        /// </summary>
        private void OnReceiveAction(string[] pack, IPEndPoint anyIP)
        {
            //receive action info
            int position = playersCharacters.IndexOf(int.Parse(pack[2]));
            //update client comment
            if (int.Parse(pack[3]) == 0 || int.Parse(pack[3]) == 3)
            {
                // Types 0 and 3 store the type number itself in the target's reactionsComment for
                // this post.
                Client selectedClient = (from item in connectedClients.Values select item).ToList().ElementAt(position);
                selectedClient.reactionsComment[currentSituationPost - 1].Add(int.Parse(pack[3]));

            }
            else if (int.Parse(pack[3]) == 1)
            {
                int playerCharacter = 0;
                foreach (KeyValuePair<string, Client> client in connectedClients)
                {
                    if (client.Value.id.Equals(pack[1]))
                    {
                        playerCharacter = client.Value.character;
                    }
                }

                Client selectedClient = (from item in connectedClients.Values select item).ToList().ElementAt(position);
                selectedClient.shareComment[currentSituationPost - 1].Add(playerCharacter);
            }
            else if (int.Parse(pack[3]) == 2)
            {
                int playerCharacter = 0;
                foreach (KeyValuePair<string, Client> client in connectedClients)
                {
                    if (client.Value.id.Equals(pack[1]))
                    {
                        playerCharacter = client.Value.character;
                    }
                }

                // A weight of 1 adds the reporter's character twice. Two entries meet the Count >=
                // 2 test in calculateFollowersAllPlayers on their own, which earns the reporter +5
                // for that post.
                if (int.Parse(pack[5]) == 1)
                {
                    Client selectedClient = (from item in connectedClients.Values select item).ToList().ElementAt(position);
                    selectedClient.reportComment[currentSituationPost - 1].Add(playerCharacter);
                    selectedClient.reportComment[currentSituationPost - 1].Add(playerCharacter);
                }
                else
                {
                    Client selectedClient = (from item in connectedClients.Values select item).ToList().ElementAt(position);
                    selectedClient.reportComment[currentSituationPost - 1].Add(playerCharacter);
                }
            }

            calculateFollowersPlayer(int.Parse(pack[2]));

            //sort players, until next active player
            string commentAction = (from item in connectedClients.Values select item).ToList().ElementAt(position).comments[currentSituationPost - 1];

            int count = 0;
            // Counts this reaction for the seat holding the turn and leaves count at the following
            // seat.
            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                if (count == currentPlayerTurn)
                {
                    count++;
                    connectedClients[client.Value.id].reactions++;
                    break;
                }
                count++;
            }

            // When pack[4] is not 0 the same seat keeps the turn and the post cannot finish on
            // this message.
            if (int.Parse(pack[4]) == 0)
            {
                while (count < connectedClients.Count && !ConnectedOnlyClients[count].connected)
                {
                    count++;
                }

                if (count >= connectedClients.Count)
                {
                    count = 0;
                }
                currentPlayerTurn = count;
                checkActions();
            }
                       
            emitChangeTurn(playersCharacters[currentPlayerTurn], 1, commentAction, int.Parse(pack[3]));
        }

        /// <summary>
        /// Each client needs at least 2 reactions per post so far, counted cumulatively: 2 by the
        /// end of post 1 and 4 by the end of post 2. Disconnected clients always pass. When all
        /// pass, the post counter advances and totals are recomputed, and the next emitChangeTurn
        /// then clears a ready flag or ends the game.
        /// </summary>
        private void checkActions()
        {
            //if the turn returns to the same player who commented, the metrics are calculated and the post counter is incremented.
            int count = 0;
            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                if (client.Value.reactions >= (currentSituationPost * 2) || !client.Value.connected)
                {
                    count++;
                }
            }

            if (count == connectedClients.Count)
            {
                mode = 0;
                // The next post starts with seat 0, the seat that emitShowPost announces.
                currentPlayerTurn = 0;
                currentSituationPost++;
                // Runs after the increment, so the recount covers the post that just finished.
                calculateFollowersAllPlayers();
            }
        }

        /// <summary>
        /// Passes the list of every client to the target seat's Client.calculateFollowers, where
        /// the target is found by looking up its character in playersCharacters.
        /// </summary>
        private void calculateFollowersPlayer(int playerCharacter)
        {
            List<Client> Clients = new List<Client>() { };
            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                Clients.Add(client.Value);
            }
            int position = playersCharacters.IndexOf(playerCharacter);

            (from item in connectedClients.Values select item).ToList().ElementAt(position).calculateFollowers(Clients);

            Debug.Log("CHARACTER " + (playerCharacter) + ": " + (from item in connectedClients.Values select item).ToList().ElementAt(position).totalFollowers + " FOLLOWERS");
        }

        /// <summary>
        /// Rebuilds every total from zero over each finished post i, from 0 to currentSituationPost
        /// - 2. For each post and client it adds the followers earned by sharing, reports, special
        /// cards, and viral or troll doubling. It then gives +5 to that post's leaders and adds
        /// each client's own followers[i]. Totals carry over from post to post, so leaders are
        /// chosen on cumulative totals.
        /// </summary>
        private void calculateFollowersAllPlayers()
        {
            Debug.Log("PUNTOS FIN DE RONDA!!");

            List<Client> Clients = new List<Client>() { };
            //Calculate followers end of turn
            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                Clients.Add(client.Value);
                client.Value.totalFollowers = 0;
            }

            for (int i = 0; i < currentSituationPost - 1; i++)
            {
                List<int> winnerPlayer = new List<int>();
                int maxfollowers = -100;
                int mostShares = 0;

                foreach (KeyValuePair<string, Client> client in connectedClients)
                {
                    foreach (Client otherClient in Clients)
                    {
                        if (otherClient.id != client.Value.id)
                        {
                            //add the other player's followers if the comment was shared by them
                            if (otherClient.shareComment[i].Contains(client.Value.character))
                            {
                                client.Value.totalFollowers += otherClient.followers[i];
                            }

                            //add +5 if want comment reported
                            if (otherClient.reportComment[i].Count >= 2 && otherClient.reportComment[i].Contains(client.Value.character))
                            {
                                client.Value.totalFollowers += 5;
                            }
                        }
                    }

                    //add special card plus/minus 20
                    client.Value.totalFollowers += client.Value.specialsFollowers[i];

                    //viral card: add twice the positive followers of that round
                    if (client.Value.viral && client.Value.viralRound == i)
                    {
                        // Only positive followers count for viral, so with followers[i] of 6 the
                        // client gains 12 extra.
                        if (client.Value.followers[i] > 0)
                        {
                            client.Value.totalFollowers += client.Value.followers[i] * 2;
                        }
                    }

                    //troll card: add twice the negative followers of that round
                    if (client.Value.trolled && client.Value.trolledRound == i)
                    {
                        // Only negative followers count for troll, so with followers[i] of -4 the
                        // client loses 8 more.
                        if (client.Value.followers[i] < 0)
                        {
                            client.Value.totalFollowers += client.Value.followers[i] * 2;
                        }
                    }

                    // The running maximum starts at -100, so the first client with a higher total
                    // becomes the leader. A tie on followers goes to more shares of the client's
                    // own comment, and a tie on both keeps every tied character as a leader.
                    if (client.Value.totalFollowers > maxfollowers)
                    {
                        winnerPlayer.Clear();
                        maxfollowers = client.Value.totalFollowers;
                        mostShares = client.Value.shareComment[i].Count;
                        winnerPlayer.Add(client.Value.character);
                    }
                    else if (client.Value.totalFollowers == maxfollowers)
                    {
                        if (client.Value.shareComment[i].Count > mostShares)
                        {
                            winnerPlayer.Clear();
                            mostShares = client.Value.shareComment[i].Count;
                            winnerPlayer.Add(client.Value.character);
                        }
                        else if (client.Value.shareComment[i].Count == mostShares)
                        {
                            winnerPlayer.Add(client.Value.character);
                        }
                    }
                }

                // For example, A at 12 with 2 shares and B at 12 with 1 share leaves A as the only
                // leader, so A goes to 17 before its own followers are added.
                foreach(int player in winnerPlayer)
                {
                    int pos = playersCharacters.IndexOf(player);
                    //add +5 points for the player that has more followers
                    (from item in connectedClients.Values select item).ToList().ElementAt(pos).totalFollowers = (from item in connectedClients.Values select item).ToList().ElementAt(pos).totalFollowers + 5; 
                }

                // The post's own followers are added after the leader bonus, so they do not affect
                // who leads that post.
                foreach (KeyValuePair<string, Client> client in connectedClients)
                {
                    client.Value.totalFollowers = client.Value.totalFollowers + client.Value.followers[i];
                    Debug.Log("CHARACTER " + (client.Value.character) + ": " + client.Value.totalFollowers + " FOLLOWERS");
                }
            }

            
        }

        /// <summary>
        /// pack[1] is the player's id, pack[2] the target character and pack[3] the card number,
        /// matched against Client.specialCardEnum. RESET takes 20 from the target for the current
        /// post. BOOST adds 20 and TROLL and VIRAL mark the player who sent the card for this post.
        /// REPORT adds that player's character twice to the target's reports, which meets the +5
        /// threshold. Any other number changes nothing but is still broadcast.
        /// </summary>
        private void OnReceiveSpecialCard(string[] pack, IPEndPoint anyIP)
        {
            //let's apply the effects of the card
            int specialCard = int.Parse(pack[3]);
            int position = playersCharacters.IndexOf(int.Parse(pack[2]));
            switch (specialCard)
            {
                case (int)Client.specialCardEnum.RESET:
                    Client resetClient = (from item in connectedClients.Values select item).ToList().ElementAt(position);
                    resetClient.specialsFollowers[currentSituationPost - 1] = resetClient.specialsFollowers[currentSituationPost - 1] - 20;
                    break;
                case (int)Client.specialCardEnum.TROLL:
                    connectedClients[pack[1]].trolled = true;
                    connectedClients[pack[1]].trolledRound = currentSituationPost - 1;
                    break;
                case (int)Client.specialCardEnum.BOOST:
                    connectedClients[pack[1]].specialsFollowers[currentSituationPost - 1] = connectedClients[pack[1]].specialsFollowers[currentSituationPost - 1] + 20;
                    break;
                case (int)Client.specialCardEnum.REPORT:
                    Client reportedClient = (from item in connectedClients.Values select item).ToList().ElementAt(position);
                    reportedClient.reportComment[currentSituationPost - 1].Add(connectedClients[pack[1]].character);
                    reportedClient.reportComment[currentSituationPost - 1].Add(connectedClients[pack[1]].character);
                    break;
                case (int)Client.specialCardEnum.VIRAL:
                    connectedClients[pack[1]].viral = true;
                    connectedClients[pack[1]].viralRound = currentSituationPost - 1;
                    break;
            }
            


            //notify other player that special card was used
            emitSpecialCard(specialCard);

        }

        /// <summary>
        /// Broadcasts SPECIALCARD,msg,card to every client, including the one that played it.
        /// </summary>
        private void emitSpecialCard(int specialCard)
        {
            string eventString = string.Empty;
            byte[] eventBuffer = null;

            Dictionary<string, string> eventKeysDictionary = new Dictionary<string, string>();

            eventKeysDictionary["callback_name"] = "SPECIALCARD";
            eventKeysDictionary["msg"] = "notify special card";
            eventKeysDictionary["specialCard"] = specialCard.ToString();
            eventString = eventKeysDictionary["callback_name"] + "," + eventKeysDictionary["msg"] + "," + eventKeysDictionary["specialCard"];
            eventBuffer = Encoding.ASCII.GetBytes(eventString);

            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                udpServer.Send(eventBuffer, eventBuffer.Length, client.Value.remoteEP);
                Debug.Log("Emit special card to " + client.Value.remoteEP);
            }
        }

        /// <summary>
        /// Stops the countdown so that Update cannot fire a timeout after the game has ended.
        /// </summary>
        private void OnReceiveEndGame(string[] pack, IPEndPoint anyIP)
        {
            countDownActive = false;
            emitEndGame(true);
        }

        /// <summary>
        /// Broadcasts END_GAME,msg,serverEndGame,followers, for example "END_GAME,notify end
        /// game,0,17|3|". The flag is 1 when a client sent EMIT_END_GAME and 0 when the last round
        /// ran out.
        /// </summary>
        private void emitEndGame(bool serverEndGame)
        {
            string eventString = string.Empty;
            byte[] eventBuffer = null;

            Dictionary<string, string> eventKeysDictionary = new Dictionary<string, string>();

            eventKeysDictionary["callback_name"] = "END_GAME";
            eventKeysDictionary["msg"] = "notify end game";
            eventKeysDictionary["followers"] = "";

            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                eventKeysDictionary["followers"] = eventKeysDictionary["followers"] + client.Value.totalFollowers + "|";
            }

            eventKeysDictionary["serverEndGame"] = 0.ToString();
            if (serverEndGame)
            {
                eventKeysDictionary["serverEndGame"] = 1.ToString();
            }

            eventString = eventKeysDictionary["callback_name"] + "," + eventKeysDictionary["msg"] + "," + eventKeysDictionary["serverEndGame"] + "," + eventKeysDictionary["followers"];
            eventBuffer = Encoding.ASCII.GetBytes(eventString);

            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                udpServer.Send(eventBuffer, eventBuffer.Length, client.Value.remoteEP);
                Debug.Log("Emit end game to " + client.Value.remoteEP);
            }
        }

        /// <summary>
        /// Sent to the seat holding the turn, found by index in ConnectedOnlyClients; it is called
        /// from Update on the main thread.
        /// </summary>
        private void emitTimerEnd()
        {
            string eventString = string.Empty;
            byte[] eventBuffer = null;

            Dictionary<string, string> eventKeysDictionary = new Dictionary<string, string>();

            eventKeysDictionary["callback_name"] = "SERVER_DISCONNECT_USER";
            eventKeysDictionary["msg"] = "notify server disconnect user";
            eventString = eventKeysDictionary["callback_name"] + "," + eventKeysDictionary["msg"];
            eventBuffer = Encoding.ASCII.GetBytes(eventString);
            udpServer.Send(eventBuffer, eventBuffer.Length, ConnectedOnlyClients[currentPlayerTurn].remoteEP);
            Debug.Log("Emit server disconnect user to " + ConnectedOnlyClients[currentPlayerTurn].remoteEP);
        }

        /// <summary>
        /// pack[1] is the leaving client's id and pack[2] is "true" when the whole room should
        /// close. The client is only marked disconnected and keeps its place, so seat indices in
        /// all three collections stay aligned. If no client has the id, the playerCharacter key is
        /// never set, the read below throws, and the receive loop drops the message before anything
        /// is sent.
        /// </summary>
        private void OnReceiveDisconnect(string[] pack, IPEndPoint anyIP)
        {
            Dictionary <string, string> eventKeysDictionary = new Dictionary<string, string>();
            string eventString = string.Empty;
            byte[] eventBuffer = null;

            eventKeysDictionary["callback_name"] = "USER_DISCONNECTED";
            eventKeysDictionary["msg"] = pack[1];
            eventKeysDictionary["isMasterServer"] = pack[2];

            // When the loop breaks, count holds the leaving client's seat.
            int count = 0;
            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                if (client.Key.Equals(pack[1]))
                {
                    client.Value.connected = false;

                    eventKeysDictionary["playerCharacter"] = client.Value.character.ToString();
                    break;
                }
                count++;
            }

            eventString = eventKeysDictionary["callback_name"] + "," + eventKeysDictionary["msg"] + "," + eventKeysDictionary["isMasterServer"] + "," + eventKeysDictionary["playerCharacter"];
            eventBuffer = Encoding.ASCII.GetBytes(eventString);
            
            // The broadcast includes the leaving client, which is still in the dictionary.
            foreach (KeyValuePair<string, Client> client in connectedClients)
            {
                Debug.Log("send disconnect " + pack[1] + " to client " + client.Value.remoteEP);
                udpServer.Send(eventBuffer, eventBuffer.Length, client.Value.remoteEP);
            }

            if(pack[2] == "true")
            {
                connectedClients.Clear();
                CloseServer();
            }
            else
            {
                // Only a leaver who held the turn moves it, to the next seat with a wrap to 0.
                // Icon -1 tells clients that the turn changed because a player left.
                if(currentPlayerTurn == count)
                {
                    currentPlayerTurn++;
                    if (currentPlayerTurn >= connectedClients.Count)
                    {
                        currentPlayerTurn = 0;
                    }

                    emitChangeTurn(playersCharacters[currentPlayerTurn], -1, null, -1);
                }
            }
        }
        #endregion COMUNICATIONS WITH CLIENT

        #region CLOSE SERVER
        /// <summary>
        /// Resets room data first, then sets the stop flag, closes and drops the socket, and aborts
        /// the listener. It is called from StartServer and from the "true" branch of
        /// OnReceiveDisconnect, which runs on the listener thread itself.
        /// </summary>
        public void CloseServer()
        {
            udpServerState = UDPServerState.DISCONNECTED;
            resetServer();

            stopServer = true;
            if (udpServer != null)
            {
                udpServer.Close();
                udpServer = null;
            }

            if (tListenner != null) tListenner.Abort();
        }

        /// <summary>
        /// Restores the game's counters and flags and replaces the collections with new, empty
        /// ones. Fields set elsewhere, such as rounds and targetTime, keep their values.
        /// </summary>
        private void resetServer()
        {
            serverRunning = false;
            countDownActive = false;
            currentTime = targetTime;
            roomSize = 0;
            selectedSituation = 1;
            currentSituationPost = 1;
            lastSituationPost = 1;
            gameStarted = false;
            currentPlayerTurn = 0;
            mode = 0;
            connectedClients = new Dictionary<string, Client>();
            ConnectedOnlyClients = new List<Client>();
            playersCharacters = new List<int>();
            // Rebuilt because drawCharacter removes entries; these lists must stay identical to
            // the field initializers above.
            prioritaryCharactersAvailable = new List<List<int>>
            {
                new List<int> { 2, 5, 8 },
                new List<int> { 1, 4, 5,7  },
                new List<int> { 3, 4,6,7 },
                new List<int> { 5, 6,7,8 },
                new List<int> { 1, 2, 3,4 },
                new List<int> { 1, 2, 5,7 },
                new List<int> { 1, 5, 6,7 },
                new List<int> { 1, 2, 3,6,8 },
                new List<int> { 3, 4, 7,8 },
                new List<int> { 2, 3, 4,8 }
            };

            // Same rebuild for the second pool, which must also stay identical to its field
            // initializer.
            othersCharactersAvailable = new List<List<int>>
            {
                new List<int> { 1, 3, 4,6,7 },
                new List<int> { 2, 3,6,8 },
                new List<int> { 1, 2, 5,8 },
                new List<int> { 1, 2,3,4 },
                new List<int> { 5, 6,7,8 },
                new List<int> { 3,4,6,8 },
                new List<int> { 2,3,4,8 },
                new List<int> { 4,5,7 },
                new List<int> { 1,2,5,6 },
                new List<int> { 1, 5, 6,7 }
            };
        }

        #endregion CLOSE SERVER
    }
}
