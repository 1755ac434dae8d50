using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// This machine as one device: a new start of the app with the example host's scene and frame loop,
/// its frames run as fast as the network allows.
/// </summary>
public sealed class Device : IDisposable
{
    public Device(bool keepSavedChoices = false)
    {
        if (!keepSavedChoices) File.Delete(PlayerPrefs.path);
        foreach (Type type in typeof(GameManager).Assembly.GetTypes())
        {
            FieldInfo instance = type.GetField("instance", BindingFlags.Public | BindingFlags.Static);
            if (instance != null) instance.SetValue(null, null);
        }
        Host.sleepMs = 1;
        Scene.Build();
        Host.Frame();
    }

    /// <summary>Runs the host's commands, a frame after each; returns what they print.</summary>
    public string Do(params string[] commands)
    {
        StringBuilder output = new StringBuilder();
        foreach (string command in commands)
        {
            output.Append(Host.Run(command));
            Host.Frame();
        }
        return output.ToString();
    }

    /// <summary>Runs frames until the condition holds; fails after that many seconds of game time.</summary>
    public void Until(Func<bool> condition, float seconds = 90)
    {
        float end = Time.time + seconds;
        while (!condition())
        {
            Assert.True(Time.time < end, "timed out");
            Host.Frame();
        }
    }

    public T Get<T>(string path) where T : Component
    {
        return Host.Find(path).GetComponent<T>();
    }

    public string Text(string path)
    {
        return Get<UnityEngine.UI.Text>(path).text;
    }

    public string Alert()
    {
        UnityEngine.UI.Text shown = CanvasManager.instance.alertDialogText.enabled ? CanvasManager.instance.alertDialogText : CanvasManager.instance.alertDialogLongText;
        return CanvasManager.instance.alertgameDialog.enabled ? shown.text : null;
    }

    public static string Word(LocalizedText.word word)
    {
        return LocalizedText.instance.GetText(word);
    }

    /// <summary>English, the lobby, the intro read and the tutorial step closed.</summary>
    public void OpenLobby()
    {
        Do("pick DropdownLanguage 4", "click BtnStart", "scroll alertDialogScroll 0", "click btnOK", "click btnOK");
    }

    /// <summary>Creates a room of that size on situation 2; the device joins it when join is set.</summary>
    public void CreateRoom(int players, bool join = true)
    {
        OpenLobby();
        Do("pick DropdownLobbySize " + (players - 2), "click BtnStartServer", "click BtnNext", "click BtnCreate");
        if (join)
        {
            Do("click btnOK");
            Until(() => CharacterManager.instance.characterSelected > 0);
        }
    }

    /// <summary>A game of two with a peer, up to the first post on the device's turn to comment.</summary>
    public Peer StartGame()
    {
        CreateRoom(2);
        Peer peer = new Peer(this, "peer1");
        Until(() => Host.Find("CharacterDescription") != null);
        Do("click btnOK", "click BtnClose");
        peer.Send("CLIENT_READY,peer1,square");
        peer.Expect("START_GAME");
        Until(() => Alert() == LocalizedText.instance.GetTextByString("SituationDescription2"));
        Do("scroll alertDialogScroll 0", "click btnOK");
        peer.Send("CLIENT_READY,peer1,square");
        peer.Expect("SHOW_POST");
        MyTurn("BtnComment");
        peer.Forget();
        return peer;
    }

    /// <summary>Waits for this player's turn, when that button can be tapped, and closes the tip.</summary>
    public void MyTurn(string button)
    {
        Until(() => Get<UnityEngine.UI.Button>("player/" + button).interactable);
        Do("click btnOK");
    }

    public void Comment(int choice)
    {
        string path = "CommentCanvas/AlertGameDialog/" + choice;
        Do("click player/BtnComment", "click " + path, "click " + path + "/Button");
    }

    /// <summary>This player comments, then the peer does (CommentA1); on to this player's reaction.</summary>
    public void BothComment(Peer peer)
    {
        Comment(0);
        peer.Send("EMIT_COMMENT," + peer.id + ",square,CommentA1");
        MyTurn("BtnAction");
    }

    /// <summary>Looks at the other player's comment, then reacts to it.</summary>
    public void React(int action)
    {
        Do("click roomFor2/Player1");
        Until(() => GameManager.instance.post.transform.GetChild(4).gameObject.activeSelf);
        string path = "ActionCanvas/AlertGameDialog/Actions/" + action;
        Do("click player/BtnAction", "click " + path, "click " + path + "/Button");
    }

    public void Dispose()
    {
        // The room's listener is let finish first: Mono does not always survive aborting it
        // while it runs, which quitting does.
        ServerModule.Server server = ServerModule.Server.instance;
        Thread listener = (Thread)typeof(ServerModule.Server).GetField("tListenner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
        typeof(ServerModule.Server).GetField("stopServer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(server, true);
        if (listener != null) listener.Join();
        Application.Quit();
        Loop.Shutdown();
    }
}

/// <summary>Another player: a plain UDP socket that speaks the game's messages to the room.</summary>
public sealed class Peer : IDisposable
{
    readonly Device device;
    readonly UdpClient socket = new UdpClient(0);
    readonly IPEndPoint room;
    readonly List<string[]> received = new List<string[]>();
    public readonly string id;
    public int character;

    /// <summary>Joins the room on this device and keeps the character it is given.</summary>
    public Peer(Device device, string id)
    {
        this.device = device;
        this.id = id;
        IPAddress address = Dns.GetHostEntry(Dns.GetHostName()).AddressList.Last(a => a.ToString().StartsWith("192.168."));
        room = new IPEndPoint(address, 3310);
        Thread listener = new Thread(() =>
        {
            IPEndPoint from = null;
            try
            {
                while (true)
                {
                    string[] message = Encoding.ASCII.GetString(socket.Receive(ref from)).Split(',');
                    lock (received) received.Add(message);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        });
        listener.IsBackground = true;
        listener.Start();
        Send("JOIN_GAME," + id);
        character = int.Parse(Expect("CHARACTER_SELECTED")[2]);
    }

    public void Send(string message)
    {
        byte[] data = Encoding.ASCII.GetBytes(message);
        socket.Send(data, data.Length, room);
    }

    /// <summary>The first message not yet taken with one of these names, waiting frames for it.</summary>
    public string[] Expect(params string[] names)
    {
        string[] found = null;
        device.Until(() =>
        {
            lock (received) found = received.FirstOrDefault(m => names.Contains(m[0]));
            return found != null;
        });
        lock (received) received.Remove(found);
        return found;
    }

    /// <summary>Drops what has arrived so far.</summary>
    public void Forget()
    {
        lock (received) received.Clear();
    }

    public void Dispose()
    {
        socket.Close();
    }
}
