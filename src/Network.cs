/*
 * Runs the client side of a LiteNetLib connection to one game server and turns incoming packets
 * into game actions. Connect builds a NetManager, dials the server and starts a coroutine that
 * polls it every 50 ms. The connect, receive and disconnect callbacks set or clear the peer and
 * queue their follow-up work through Game.AddThreadAction, so that work runs in Game.Update. Each
 * client request is a NetworkMessage whose writer starts with the type byte and is sent through
 * the single stored peer. NetworkMessageHandler.Resolve dispatches server replies by type, reading
 * payload fields in a fixed order, and many handlers complete a WaitingScreen key that the
 * matching request showed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

public class Network : MonoBehaviour
{
    /// <summary>
    /// Starts as none and becomes connection in Connect. After that only OnNetworkConnectionChange
    /// sets it, to connected or disconnected.
    /// </summary>
    public enum ConnectionState
    {
        none,
        connection,
        connected,
        disconnected
    }

    private static Network instance;

    private NetManager serverConnection;
    /// <summary>
    /// Null until the server peer connects and again after it disconnects. SendMessage drops
    /// messages while it is null.
    /// </summary>
    private NetPeer serverNetPeer;
    /// <summary>
    /// Handle of the polling coroutine, kept so a disconnect or quit can stop it.
    /// </summary>
    private Coroutine networkUpdate;
    private int serverTime;

    private ConnectionState connectionState;

    /// <summary>
    /// 1024 * 10 = 10240 bytes.
    /// </summary>
    public static int downloadDataChunkSize = 1024 * 10;

    public string serverAddress = "203.0.113.10";

    // Use this for initialization
    void Awake()
    {
        // A duplicate component destroys its own object, so the first instance stays the one all
        // static calls use.
        if (instance != null)
        {
            DestroyImmediate(this.gameObject);
            return;
        }
        instance = this;
    }

    /// <summary>
    /// Each call creates a new listener and NetManager. The port and the connection key string must
    /// be ones the server accepts.
    /// </summary>
    public static void Connect()
    {
        Debug.Log("Connecting...");
        instance.connectionState = ConnectionState.connection;
        EventBasedNetListener listener = new EventBasedNetListener();
        instance.serverConnection = new NetManager(listener);
        // UpdateTime is in milliseconds, and the coroutine polls at the same 50 ms pace.
        instance.serverConnection.UpdateTime = 50;
        instance.serverConnection.Start();
        instance.serverConnection.Connect(instance.serverAddress, 5555, "musicStarConnection");
        listener.NetworkReceiveEvent += instance.OnNetworkReceiveEvent;
        listener.PeerConnectedEvent += instance.OnPeerConnectedEvent;
        listener.PeerDisconnectedEvent += instance.OnPeerDisconnectedEvent;
        instance.networkUpdate = instance.StartCoroutine("NetworkUpdate");
    }

    /// <summary>
    /// Sends nothing and reports nothing while no peer is connected.
    /// </summary>
    public static void SendMessage(NetDataWriter data, DeliveryMethod option)
    {
        if (instance.serverNetPeer == null)
            return;
        instance.serverNetPeer.Send(data, option);
    }

    /// <summary>
    /// Acts only after a disconnect. It redials with the existing NetManager and restarts the
    /// polling that OnPeerDisconnectedEvent stopped.
    /// </summary>
    public static void ReconnectToServer()
    {
        if (GetConnectionState() != ConnectionState.disconnected)
            return;

        instance.serverConnection.Connect(instance.serverAddress, 5555, "musicStarConnection");
        instance.networkUpdate = instance.StartCoroutine("NetworkUpdate");
    }

    public static ConnectionState GetConnectionState()
    {
        return instance.connectionState;
    }

    #region Unity Methods

    /// <summary>
    /// Loops until StopCoroutine is called. PollEvents delivers the listener callbacks, and while
    /// the manager is not running the loop only waits.
    /// </summary>
    IEnumerator NetworkUpdate()
    {
        while (true)
        {
            if (serverConnection.IsRunning)
            {
                serverConnection.PollEvents();
            }
            yield return new WaitForSeconds(0.05f);
        }
    }

    #endregion

    #region Network Events

    void OnNetworkReceiveEvent(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
    {
        // Wraps the remaining bytes in a new reader that the queued action reads later.
        NetDataReader data = new NetDataReader(reader.GetRemainingBytes());
        // An empty packet is dropped before any header read.
        if (data == null || data.RawData == null || data.RawData.Length == 0)
        {
            return;
        }
        // The header is a short and a byte that are not used further, then the type byte. These
        // reads leave the reader at the payload that Resolve consumes.
        short time = data.GetShort();
        byte ownerType = data.GetByte();
        NetworkMessage.Type messageType = (NetworkMessage.Type)data.GetByte();
        // Resolve runs from the queue in Game.Update, not inside this callback.
        Game.AddThreadAction(() => {
            NetworkMessageHandler.Resolve(messageType, data);
        });
    }

    /// <summary>
    /// If a user id is already stored, the client asks to connect with it. Otherwise it first
    /// requests an id, and the server_answerUID handler stores that id and then asks to connect.
    /// </summary>
    void OnPeerConnectedEvent(NetPeer peer)
    {
        serverNetPeer = peer;
        if (PlayerPrefs.HasKey("MusicStarUserId"))
        {
            NetworkMessageHandler.Network_RequestConnection();
        }
        else
        {
            NetworkMessageHandler.Network_RequestUID();
        }
        // The state changes on the main thread through the queue, after the request above has been
        // sent.
        Game.AddThreadAction(() => {
            OnNetworkConnectionChange(ConnectionState.connected);
        });
    }

    /// <summary>
    /// Stops polling here, and ReconnectToServer restarts it.
    /// </summary>
    void OnPeerDisconnectedEvent(NetPeer peer, DisconnectInfo disconnectInfo)
    {
        serverNetPeer = null;
        serverConnection.DisconnectPeer(peer);
        if (networkUpdate != null)
        {
            StopCoroutine(networkUpdate);
        }
        Game.AddThreadAction(() => {
            OnNetworkConnectionChange(ConnectionState.disconnected);
        });
    }

    /// <summary>
    /// Stops the NetManager and the polling coroutine when the application quits.
    /// </summary>
    void OnApplicationQuit()
    {
        if (serverConnection != null)
        {
            serverConnection.Stop();
        }
        if (networkUpdate != null)
        {
            StopCoroutine(networkUpdate);
        }
    }

    /// <summary>
    /// For connected it only logs. For any other state it clears the network options in both music
    /// lists and hides the waiting and progress UI. If a music list exists, it also shows a warning
    /// whose accept hides the list and reloads it.
    /// </summary>
    void OnNetworkConnectionChange(ConnectionState state)
    {
        connectionState = state;
        MainMenu.SetNetworkConnectionState(state == ConnectionState.connected);
        if (connectionState == ConnectionState.connected)
        {
            Debug.Log("Connected to Server");
        }
        else
        {
            WaitingScreen.Interrupt("Network");
            ProgressBar.Hide();

            MusicEditorList.ClearAllNetworkOptions();

            MusicList.ClearAllNetworkOptions();

            Debug.Log("Disconnect from Server");
            if (MusicList.instance != null)
            {
                Game.ShowWarning("There is no connection to server. Game will now run in limited offline mode!", () => {
                    MainMenu.HideMusicList();
                    MusicList.GetMusicList();
                });
            }
        }
    }
    #endregion
}

public class NetworkMessage
{
    /// <summary>
    /// Each value is sent as one byte taken from declaration order, e.g. client_requestUID = 0 and
    /// server_answerUID = 1. Inserting or reordering members changes every later code, and the
    /// codes must match the server's.
    /// </summary>
    public enum Type
    {
        //FromClientAtStartUp
        client_requestUID,
        server_answerUID,

        //FromClientAtMainMenu
        client_connectingToServer,
        server_connectingAnswer,
        client_registerRequest,
        server_registerAnswer,
        client_requestShowMusic,
        server_answerShowMusic,

        //FromClientAtMusicList
        client_requestShowMusicSizes,
        client_answerShowMusicSizes,
        client_requestMusicDownload,
        server_answerMusicDownload,
        client_requestUserMusicRate,
        client_requestUserMusicHighscore,
        client_requestHighscore,
        server_answerHighscore,

        //FromClientAtMusicEditor
        client_requestPublishMusicKey,
        server_answerPublishMusicKey,
        client_requestPublishMusic,
        server_answerPublishMusic,
        client_requestPublishMusicData,
        server_answerPublishMusicData
    }

    /// <summary>
    /// Each message has its own writer. The request methods put the type byte first and then their
    /// fields.
    /// </summary>
    public NetDataWriter data = new NetDataWriter();

    /// <summary>
    /// Uses reliable ordered delivery unless the caller picks another method.
    /// </summary>
    public void Send(DeliveryMethod sendOptions = DeliveryMethod.ReliableOrdered)
    {
        Network.SendMessage(data, sendOptions);
    }
}

public class NetworkMessageHandler
{
    /// <summary>
    /// Runs on the main thread from Game.Update. Each case reads fields in exactly the order the
    /// server writes them, so one missed or extra read shifts every following field. Types not
    /// listed are ignored.
    /// </summary>
    public static void Resolve(NetworkMessage.Type messageType, NetDataReader data)
    {

        switch (messageType)
        {
            case NetworkMessage.Type.server_answerUID:
                // The new id is saved in PlayerPrefs, so later launches go straight to the
                // connection request.
                PlayerPrefs.SetInt("MusicStarUserId", data.GetInt());
                NetworkMessageHandler.Network_RequestConnection();
                break;

            case NetworkMessage.Type.server_connectingAnswer:
                // Closes the waiting screen that Game.Start showed.
                WaitingScreen.Complete("Network_InitialConnection");
                bool isRegistered = data.GetBool();
                if (isRegistered)
                {
                    // The name's length arrives as a byte in front of the string.
                    Game.SetUserName(data.GetString(data.GetByte()));
                    MusicList.GetMusicList();
                }
                else
                {
                    MainMenu.ShowUserNameRequest();
                }
                break;

            case NetworkMessage.Type.server_registerAnswer:
                WaitingScreen.Complete("Network_RequestRegister");
                bool isAccepted = data.GetBool();
                if (isAccepted)
                {
                    MainMenu.HideUserNameRequest();
                    Game.ShowWarning("Registration successfull", null);
                    MusicList.GetMusicList();
                }
                else
                {
                    Game.ShowWarning("Username is already taken!", null);
                }

                break;

            case NetworkMessage.Type.server_answerShowMusic:
                int count = data.GetByte();
                for (int i = 0; i < count;i++)
                {
                    // C# evaluates arguments left to right, so the reads happen in the listed
                    // order: int, string, int, float, int, string, a string whose length is a
                    // short, and a string.
                    MusicList.EnsureMusicData(data.GetInt(), data.GetString(data.GetByte()), data.GetInt(), data.GetFloat(), data.GetInt(), data.GetString(data.GetByte()), data.GetString(data.GetShort()), data.GetString(data.GetByte()));
                }
                // This is queued again, so the buttons are built on a later Update pass. The
                // argument is the list count minus the records just received, e.g. 14 entries
                // after 4 received gives 10.
                Game.AddThreadAction(() => {
                    MusicList.CreateMusicButtons(MusicList.GetMusicListCount() - count);
                    WaitingScreen.Complete("Network_RequestShowMusic");
                });
                break;

            case NetworkMessage.Type.client_answerShowMusicSizes:
                long musicFileSize = data.GetLong();
                long trackFileSize = data.GetLong();
                int musicPacketCount = data.GetInt();
                int trackPacketCount = data.GetInt();
                // Both paths close the sizes waiting screen. When the check fails, earlier
                // downloads are cleared, the packet counts are set, and then the download is
                // requested.
                Game.AddThreadAction(() => {
                    if (MusicList.IsMusicApproved(musicFileSize, trackFileSize))
                    {
                        MusicList.GetSelectedMusic().isApproved = true;
                        MusicList.instance.ClickOnMusicPlayButton();
                    }
                    else
                    {
                        MusicList.ClearDownloads();
                        MusicList.SetDownloadPacketsCount(musicPacketCount, trackPacketCount);
                        NetworkMessageHandler.Network_RequestMusicDownload();
                    }

                    WaitingScreen.Complete("Network_RequestShowMusicSizes");
                });
                break;

            case NetworkMessage.Type.server_answerMusicDownload:
                // The chunk payload is every byte after the file type and the chunk id.
                MusicList.FileDownload.FileType fileType = (MusicList.FileDownload.FileType)data.GetByte();
                int chunkId = data.GetInt();
                byte[] fileData = data.GetRemainingBytes();

                MusicList.AddDownloadData(new MusicList.FileDownload(fileType, chunkId, fileData));

                break;

            case NetworkMessage.Type.server_answerHighscore:
                int highscoreCount = data.GetByte();
                int selfRank = -1;
                int selfScore = -1;
                List<string> names = new List<string>();
                List<int> scores = new List<int>();

                // Both branches read a name and two ints, so the stream stays aligned. For the
                // player's own entry the name is dropped and the ints are score then rank. For
                // other entries the second int is dropped.
                for (int i = 0; i < highscoreCount; i++)
                {
                    int userId = data.GetInt();
                    if (userId == PlayerPrefs.GetInt("MusicStarUserId"))
                    {
                        string userName = data.GetString(data.GetByte());
                        selfScore = data.GetInt();
                        selfRank = data.GetInt();
                    }
                    else
                    {
                        names.Add(data.GetString(data.GetByte()));
                        scores.Add(data.GetInt());
                        int clicks = data.GetInt();
                    }
                }

                // selfRank and selfScore stay -1 when the player is not among the entries.
                MusicList.ShowHighscore(names, scores, selfRank, selfScore);
                break;

            case NetworkMessage.Type.server_answerPublishMusicKey:
                bool isAllowed = data.GetBool();
                // The waiting screen closes straight away. The follow-up request runs on a later
                // Update and shows its own waiting screen.
                Game.AddThreadAction(()=> {
                    if (isAllowed)
                    {
                        NetworkMessageHandler.Network_RequestPublishMusic(MusicEditorList.publishInfo);
                    }
                    else
                    {
                        Game.ShowWarning("Music with this name is already published!\nYou need to change your music name.", null);
                    }
                });
                
                WaitingScreen.Complete("Network_RequestPublishMusicKey");
                break;

            case NetworkMessage.Type.server_answerPublishMusic:
                MusicEditorList.UploadPublishedMusic();
                WaitingScreen.Complete("Network_RequestPublishMusic");
                break;
            case NetworkMessage.Type.server_answerPublishMusicData:
                // True hands over to the editor list. False closes the upload waiting screen and
                // warns.
                bool isUploaded = data.GetBool();
                if (isUploaded)
                    MusicEditorList.CompletePublishedMusic();
                else
                {
                    WaitingScreen.Complete("Network_RequestUploadWaitingToAnsewrFromServer");
                    Game.ShowWarning("Your track could not be uploaded to server!", null);
                }
                break;
        }
    }

    public static void Network_RequestUID()
    {
        NetworkMessage message = new NetworkMessage();
        // The body is only the type byte, and the reply is server_answerUID.
        message.data.Put((byte)NetworkMessage.Type.client_requestUID);
        message.Send();
    }

    public static void Network_RequestConnection()
    {
        NetworkMessage message = new NetworkMessage();
        message.data.Put((byte)NetworkMessage.Type.client_connectingToServer);
        // PlayerPrefs.GetInt returns 0 when no id is stored.
        message.data.Put(PlayerPrefs.GetInt("MusicStarUserId"));
        message.Send();
    }

    public static void Network_RequestRegister(string username)
    {
        WaitingScreen.Show("Network_RequestRegister");
        NetworkMessage message = new NetworkMessage();
        message.data.Put((byte)NetworkMessage.Type.client_registerRequest);
        // The length is cast to a byte, so only 0 to 255 fit in this field.
        message.data.Put((byte)username.Length);
        message.data.Put(username);
        message.Send();
    }

    public static void Network_RequestShowMusic(MusicList.SortType type)
    {
        WaitingScreen.Show("Network_RequestShowMusic");
        NetworkMessage message = new NetworkMessage();
        message.data.Put((byte)NetworkMessage.Type.client_requestShowMusic);
        message.data.Put((byte)type);
        message.Send();
    }

    public static void Network_RequestShowMusicSizes()
    {
        WaitingScreen.Show("Network_RequestShowMusicSizes");
        NetworkMessage message = new NetworkMessage();
        message.data.Put((byte)NetworkMessage.Type.client_requestShowMusicSizes);
        // Reads the selected music's id, so a selection must exist before this is called.
        message.data.Put(MusicList.GetSelectedMusic().id);
        message.Send();
    }
    
    public static void Network_RequestMusicDownload()
    {
        // Shows a placeholder bar until download chunks arrive.
        ProgressBar.ShowDummy("- Waiting for server -");
        NetworkMessage message = new NetworkMessage();
        message.data.Put((byte)NetworkMessage.Type.client_requestMusicDownload);
        message.data.Put(MusicList.GetSelectedMusic().id);
        message.Send();
    }

    public static void Network_RequestUserMusicRate(int musicId, float score)
    {
        NetworkMessage message = new NetworkMessage();
        message.data.Put((byte)NetworkMessage.Type.client_requestUserMusicRate);
        message.data.Put(musicId);
        message.data.Put(score);
        message.Send();
    }

    public static void Network_RequestUserMusicHighscore(int musicId, int highscore)
    {
        NetworkMessage message = new NetworkMessage();
        message.data.Put((byte)NetworkMessage.Type.client_requestUserMusicHighscore);
        message.data.Put(musicId);
        message.data.Put(highscore);
        message.Send();
    }

    public static void Network_RequestHighscore(int musicId)
    {
        WaitingScreen.Show("Network_RequestHighscore");

        NetworkMessage message = new NetworkMessage();
        message.data.Put((byte)NetworkMessage.Type.client_requestHighscore);
        message.data.Put(musicId);
        message.Send();
    }

    public static void Network_RequestPublishMusicKey(string musicName)
    {
        WaitingScreen.Show("Network_RequestPublishMusicKey");
        NetworkMessage message = new NetworkMessage();
        message.data.Put((byte)NetworkMessage.Type.client_requestPublishMusicKey);
        message.data.Put((byte)musicName.Length);
        message.data.Put(musicName);
        message.Send();
    }

    public static void Network_RequestPublishMusic(MusicEditorList.PublishInfo info)
    {
        WaitingScreen.Show("Network_RequestPublishMusic");

        NetworkMessage message = new NetworkMessage();
        message.data.Put((byte)NetworkMessage.Type.client_requestPublishMusic);
        message.data.Put((byte)info.musicName.Length);
        message.data.Put(info.musicName);
        // The description length is sent as a short, unlike the byte lengths of the name and url.
        message.data.Put((short)info.description.Length);
        message.data.Put(info.description);
        message.data.Put((byte)info.url.Length);
        message.data.Put(info.url);
        message.data.Put(info.musicFileChunks);
        message.data.Put(info.trackFileChunks);

        message.Send();
    }

    public static void Network_RequestPublishMusicData(MusicEditorList.UploadMusicType type, MusicEditorList.UploadMusicData data, int maxSize)
    {
        if(type == MusicEditorList.UploadMusicType.track)
        {
            ProgressBar.ShowDummy("Uploading track file");
            // The float cast avoids integer division: chunk 3 of 12 gives 0.25 rather than 0.
            ProgressBar.UpdateProgress((float)data.id / maxSize);
        }
        else
        {
            ProgressBar.ShowDummy("Uploading music file");
            ProgressBar.UpdateProgress((float)data.id / maxSize);
        }
        NetworkMessage message = new NetworkMessage();
        message.data.Put((byte)NetworkMessage.Type.client_requestPublishMusicData);
        message.data.Put((byte)type);
        message.data.Put(data.id);
        message.data.Put(data.data);
        message.Send();
    }
}
