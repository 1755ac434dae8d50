/*
 * A Unity component that sends comma-joined UDP messages to a server and hands received ones to
 * registered handlers on the main thread. connect starts a short-lived thread that binds a
 * UdpClient to clientPort and starts an asynchronous receive. Each received datagram is decoded as
 * UTF-8, named by its text before the first comma, and queued under eventQueueLock. Update drains
 * that queue into the handlers registered with On. Emit sends "callbackID,payload" to
 * serverURL:serverPort from the same socket. Update also recomputes the local 192.168 address and
 * serverIP every frame.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UDPClientModule
{
    public class UDPClientComponent : MonoBehaviour
    {
        /// <summary>
        /// Guards udpClient across the listener thread, the receive callbacks and disconnect.
        /// </summary>
        private readonly object udpClientLock = new object();

        private string serverURL;
        private int serverPort;
        private int clientPort;

        public enum UDPSocketState
        {
           DISCONNECTED,
           CONNECTED,
           ERROR,
           SENDING_MESSAGE
        }

        private UdpClient udpClient;
        /// <summary>
        /// Maps an event name to its callbacks. On fills it and InvokEvent reads it, both on the
        /// main thread.
        /// </summary>
        private Dictionary<string, List<Action<SocketUDPEvent>>> handlers;
        /// <summary>
        /// Filled by the receive callback on a pool thread and drained in Update, both under
        /// eventQueueLock.
        /// </summary>
        private Queue<SocketUDPEvent> eventQueue;
        private object eventQueueLock;
        private string receivedMsg = string.Empty;
        /// <summary>
        /// EndReceive sets this to the sender of the latest datagram.
        /// </summary>
        private IPEndPoint endPoint;
        private string listenerInput = string.Empty;
        public string serverIP = string.Empty;

        public UDPSocketState udpSocketState;

        private Thread tListenner;

        public bool noNetwork;
        public string localNetworkIP;

        /// <summary>
        /// Splits the event name from the rest of a received message; Emit joins its parts with the
        /// same comma.
        /// </summary>
        private static readonly char[] Delimiter = new char[] { ',' };

        /// <summary>
        /// Creates the handler map and the queue before any On or Update call can use them.
        /// </summary>
        public void Awake()
        {
            handlers = new Dictionary<string, List<Action<SocketUDPEvent>>>();

            eventQueueLock = new object();
            eventQueue = new Queue<SocketUDPEvent>();
            udpSocketState = UDPSocketState.DISCONNECTED;
        }

        private void Start()
        {
            getLocalIp();
        }

        /// <summary>
        /// If several addresses match, the last one is kept. With no match, localNetworkIP and the
        /// label stay unchanged. A match needs a scene object named "ip" that has a Text component.
        /// </summary>
        private void getLocalIp()
        {
            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && !ip.ToString().Contains("127.0.0.1") && ip.ToString().Contains("192.168."))
                {
                    localNetworkIP = ip.ToString();
                    GameObject.Find("ip").GetComponent<Text>().text = "IP: " + localNetworkIP;
                }
            }
        }

        public void connect(string _serverURL, int _serverPort, int _clientPort)
        {
            // The socket of an earlier connect is closed and a running listener stopped first, so
            // the new one can bind clientPort again.
            if (tListenner != null)
            {
                disconnect();
                if (tListenner.IsAlive)
                {
                    // Spins on the calling thread until the old listener thread has ended.
                    while (tListenner != null)
                    {
                        if (tListenner.IsAlive) { }
                        else { break; }
                    }
                }
            }

            serverURL = _serverURL;
            serverPort = _serverPort;
            clientPort = _clientPort;

            // The thread only binds the socket and starts the first receive, then ends; later
            // receives run on callbacks.
            tListenner = new Thread(OnListeningServer);
            tListenner.IsBackground = true;
            tListenner.Start();
        }

        /// <summary>
        /// Setting CONNECTED here is what lets Emit send.
        /// </summary>
        public void OnListeningServer()
        {
            try
            {
                lock (udpClientLock)
                {
                    udpClient = new UdpClient();
                    udpClient.ExclusiveAddressUse = false;
                    // ReuseAddress, together with ExclusiveAddressUse set to false, lets
                    // clientPort be bound while another socket still holds it.
                    udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                    IPEndPoint localEp = new IPEndPoint(IPAddress.Any, clientPort);
                    udpClient.Client.Bind(localEp);

                    udpSocketState = UDPSocketState.CONNECTED;

                    udpClient.BeginReceive(OnWaitPacketsCallback, null);
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Runs on a thread-pool thread for each completed receive and ends by starting the next
        /// one, so one receive is pending at a time. Once disconnect has nulled udpClient, a late
        /// callback does nothing.
        /// </summary>
        public void OnWaitPacketsCallback(IAsyncResult res)
        {
            lock (udpClientLock)
            {
                if (udpClient != null)
                {
                    byte[] recv = null;
                    try
                    {
                        recv = udpClient.EndReceive(res, ref endPoint);

                        MessageReceived(recv, endPoint.Address.ToString(), endPoint.Port);
                    }
                    catch (SocketException)
                    {
                        // A failed receive, such as a connection reset, loses only that datagram.
                    }
                    catch (ObjectDisposedException)
                    {
                        // The receive of a socket that disconnect closed; the one connect opened
                        // since has its own.
                        return;
                    }

                    if (recv != null)
                    {
                        if (recv.Length > 0)
                        {
                            lock (eventQueueLock)
                            {
                                receivedMsg = Encoding.UTF8.GetString(recv);

                                // For "chat,hello,2" the event is named "chat" and carries the
                                // whole string. A message with no comma is named by its full text.
                                string[] recvArray = receivedMsg.Split(Delimiter);
                                eventQueue.Enqueue(new SocketUDPEvent(recvArray[0], receivedMsg));

                                receivedMsg = string.Empty;
                            }
                        }
                    }
                    // Starts the next receive, also after a failed one.
                    udpClient.BeginReceive(OnWaitPacketsCallback, null);
                }
            }
        }

        /// <summary>
        /// Events that no handler is registered for are dropped. A handler's exception is logged so
        /// that the handlers after it still run.
        /// </summary>
        private void InvokEvent(SocketUDPEvent ev)
        {
            if (!handlers.ContainsKey(ev.name))
            {
                return;
            }

            foreach (Action<SocketUDPEvent> action in handlers[ev.name])
            {
                try
                {
                    action(ev);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

        }

        public void MessageReceived(byte[] data, string ipHost, int portHost)
        {
        }

        // REGISTRA UN HANDLER EN LA LISTA DE EVENTOS
        public void On(string ev, Action<SocketUDPEvent> callback)
        {
            // Handlers for the same event run in the order they were registered; a handler the
            // event already has is not added again, so it runs once per message.
            if (!handlers.ContainsKey(ev))
            {
                handlers[ev] = new List<Action<SocketUDPEvent>>();
            }

            if (!handlers[ev].Contains(callback))
            {
                handlers[ev].Add(callback);
            }
        }

        // ENVIA UN PAQUETE AL SERVIDOR (INVOCAR OPERACIÓN EN EL SERVIDOR)
        public void Emit(string callbackID, string _pack)
        {
            try
            {
                if (udpSocketState == UDPSocketState.CONNECTED)
                {

                    // If the socket is gone, a new one is bound to clientPort for sending only; no
                    // receive is started on it.
                    if (udpClient == null)
                    {
                        udpClient = new UdpClient();
                        udpClient.ExclusiveAddressUse = false;

                        udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        IPEndPoint localEp = new IPEndPoint(IPAddress.Any, clientPort);

                        udpClient.Client.Bind(localEp);
                    }

                    // Marks the send in progress; the state returns to CONNECTED after the send or
                    // in the catch.
                    udpSocketState = UDPSocketState.SENDING_MESSAGE;
                    var united = callbackID + "," + _pack;
                    byte[] data = Encoding.UTF8.GetBytes(united);

                    IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(serverURL), serverPort);
                    Debug.Log("Emit data to " + endPoint + ": " + callbackID);
                    CanvasManager.instance.writeLog("Emit data to " + endPoint + ": " + callbackID);

                    udpClient.Send(data, data.Length, endPoint);
                    udpSocketState = UDPSocketState.CONNECTED;
                }
            }
            catch (Exception ex)
            {
                // A failed send loses only this message; later ones are still sent.
                udpSocketState = UDPSocketState.CONNECTED;
                listenerInput = ex.Message;
                Debug.Log(ex.Message);
                CanvasManager.instance.writeLog(ex.Message);

                // Only this exact message text leads to the server-not-found handling.
                if (ex.Message == "No route to host")
                {
                    pingErrorNoRouteToHost();
                }
            }
        }

        /// <summary>
        /// Closes the loading image and shows an alert naming serverID, then resets to DISCONNECTED
        /// with an empty serverIP. It stops NetworkManager's coroutines, sets waitingSearch and
        /// disconnects NetworkManager's udpClient.
        /// </summary>
        public void pingErrorNoRouteToHost()
        {
            CanvasManager.instance.CloseLoadingImg();
            CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.ServerDisconnected1) + NetworkManager.instance.serverID.text + LocalizedText.instance.GetText(LocalizedText.word.ServerDisconnected2), false, true);
            CanvasManager.instance.writeLog("Server " + NetworkManager.instance.serverID.text + " is not start");
            udpSocketState = UDPSocketState.DISCONNECTED;
            serverIP = string.Empty;
            
            NetworkManager.instance.StopAllCoroutines();
            NetworkManager.instance.waitingSearch = true;
            NetworkManager.instance.udpClient.disconnect();
        }

        /// <summary>
        /// Runs the same reset as pingErrorNoRouteToHost, but shows the ServerComplete text and
        /// writes no log line.
        /// </summary>
        public void pingRoomComplete()
        {
            CanvasManager.instance.CloseLoadingImg();
            CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.ServerDisconnected1) + NetworkManager.instance.serverID.text + LocalizedText.instance.GetText(LocalizedText.word.ServerComplete), false, true);
            udpSocketState = UDPSocketState.DISCONNECTED;
            serverIP = string.Empty;

            NetworkManager.instance.StopAllCoroutines();
            NetworkManager.instance.waitingSearch = true;
            NetworkManager.instance.udpClient.disconnect();
        }

        public string GetServerIP()
        {
            serverIP = string.Empty;
            string myIP = string.Empty;
            string networkPrefix = string.Empty;
            string strHostName = Dns.GetHostName();

            Debug.Log("CLIENT HOST: " + strHostName);

            foreach (IPAddress ip in Dns.GetHostEntry(strHostName).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && !ip.ToString().Contains("127.0.0.1") && ip.ToString().Contains("192.168."))
                {
                    myIP = ip.ToString();
                }
            }

            if (myIP == string.Empty)
            {
                noNetwork = true;
                return string.Empty;
            }
            noNetwork = false;
            networkPrefix = myIP.Remove(myIP.LastIndexOf('.'));
            serverIP = networkPrefix + "." + NetworkManager.instance.serverID.text;
            return (networkPrefix + "." + NetworkManager.instance.serverID.text);
        }

        private void OnDestroy()
        {
            disconnect();
        }

        /// <summary>
        /// Handlers run here on the main thread, so they can touch Unity objects. The queue lock is
        /// held while they run, so the receive callback waits to enqueue until the drain ends. Both
        /// address lookups repeat DNS queries every frame.
        /// </summary>
        public void Update()
        {
            lock (eventQueueLock)
            {
                while (eventQueue.Count > 0)
                {
                    InvokEvent(eventQueue.Dequeue());
                }
            }
            getLocalIp();
            GetServerIP();
        }

        // PARA UN CIERRE LIMPIO
        private void OnApplicationQuit()
        {
            disconnect();
        }

        // PARA UN CIERRE LIMPIO
        public void disconnect()
        {
            lock (udpClientLock)
            {
                if (udpClient != null)
                {
                    udpSocketState = UDPSocketState.DISCONNECTED;
                    udpClient.Close();
                    udpClient = null;
                }
            }

            if (tListenner != null)
            {
                tListenner.Abort();
            }
        }
    }
}
