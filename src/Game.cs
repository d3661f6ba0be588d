/*
 * Keeps a single persistent game object that owns the shared warning panel, a queue that runs
 * actions on Unity's main thread, and the locally stored user profile. Awake rejects duplicates,
 * works out the storage folders, loads the profile XML into memory and forces the decimal
 * separator. Start then opens the server connection. Other threads hand work to AddThreadAction,
 * and Update drains that queue once per frame. The static accessors all go through the one stored
 * instance, so Awake must have run before they are used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;

using LiteNetLib;
using LiteNetLib.Utils;
using System.IO;

public class Game : MonoBehaviour
{
    /// <summary>
    /// Folder holding userData.xml. Awake sets it to the persistent data path plus "/Music/", and
    /// both loading and saving read it.
    /// </summary>
    public static string android_gameFolderPath;
    /// <summary>
    /// Public music folder: the part of the data path before "Android" plus "Music/", or the
    /// desktop My Music folder when there is no such segment.
    /// </summary>
    public static string android_musicFolderPath;
    public static string windows_musicFolderPath;

    //Globals
    public static float def_movementSpeed = 15;

    /// <summary>
    /// Set by the first Awake. Every static member below dereferences it.
    /// </summary>
    private static Game instance;

    public Transform uiWarningHolder;
    /// <summary>
    /// Callback for the accept control. When it is null, accepting only closes the panel.
    /// </summary>
    private Action onWarningAccept;

    public static Game GetInstance()
    {
        return instance;
    }

    /// <summary>
    /// The panel's first child holds the Text in its child 0 and the control that ShowInfo hides in
    /// its child 1, so the prefab layout must match these indices.
    /// </summary>
    public static void ShowWarning(string text, Action onWarningAccept)
    {
        instance.uiWarningHolder.GetChild(0).GetChild(0).GetComponent<Text>().text = text;
        instance.uiWarningHolder.GetChild(0).GetChild(1).gameObject.SetActive(true);
        instance.onWarningAccept = onWarningAccept;
        instance.uiWarningHolder.gameObject.SetActive(true);
    }

    /// <summary>
    /// Uses the same text slot as ShowWarning but hides child 1, so the panel only informs. Pass
    /// false to close it. The stored accept callback is left as it was.
    /// </summary>
    public static void ShowInfo(bool show, string text)
    {
        instance.uiWarningHolder.GetChild(0).GetChild(0).GetComponent<Text>().text = text;
        instance.uiWarningHolder.GetChild(0).GetChild(1).gameObject.SetActive(false);
        instance.uiWarningHolder.gameObject.SetActive(show);
    }

    public void ClickOnWarningAccept()
    {
        // The panel is hidden before the callback runs, so a callback that opens a new warning
        // leaves that new warning visible.
        uiWarningHolder.gameObject.SetActive(false);
        if (onWarningAccept != null)
        {
            onWarningAccept();
        }
    }

    void Awake()
    {
        // A second copy, such as one created by loading the scene again, is destroyed at once, so
        // only the first instance and its loaded data survive.
        if (instance != null)
        {
            DestroyImmediate(this.gameObject);
            return;
        }
        instance = this;

        // On a desktop player the data path has no Android segment; the user's music folder is used there.
        int androidIndex = Application.persistentDataPath.IndexOf("Android");
        // Example: "/storage/emulated/0/Android/data/app/files" has "Android" at index 20 and
        // gives "/storage/emulated/0/Music/".
        android_musicFolderPath = androidIndex < 0 ? Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + "/" : Application.persistentDataPath.Substring(0, androidIndex) + "Music/";
        android_gameFolderPath = Application.persistentDataPath + "/Music/";
        // This must follow the path setup above, because it reads android_gameFolderPath.
        GetUserInformation();

        // -1 leaves the frame rate to the platform default.
        Application.targetFrameRate = -1;

        // The culture is cloned because the current one can be read-only. With "." forced, 1.5
        // formats and parses as "1.5" whatever the device locale is.
        CultureInfo ci = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
        ci.NumberFormat.NumberDecimalSeparator = ".";
        Thread.CurrentThread.CurrentCulture = ci;

        DontDestroyOnLoad(this.gameObject);
    }

    void Start()
    {
        // The server_connectingAnswer handler completes this waiting-screen key.
        WaitingScreen.Show("Network_InitialConnection");
        Network.Connect();
    }

    #region Actions on Main Thread
    /// <summary>
    /// Shared between AddThreadAction callers and Update, and guarded by locking the list itself.
    /// </summary>
    private List<Action> mainThreadActionList = new List<Action>();
    void Update()
    {
        // The list is copied and cleared under the lock, and the copy runs outside it. The lock is
        // therefore not held while actions run, and anything they queue waits for the next frame.
        if (mainThreadActionList.Count > 0)
        {
            List<Action> liActions;
            lock (instance.mainThreadActionList)
            {
                liActions = new List<Action>(mainThreadActionList);
                mainThreadActionList.Clear();
            }
            for (int i = 0; i < liActions.Count; i++)
            {
                liActions[i]();
            }
        }
    }

    /// <summary>
    /// Can be called from any thread. The action runs during a later Game.Update on the main
    /// thread.
    /// </summary>
    public static void AddThreadAction(Action action)
    {
        lock (instance.mainThreadActionList)
        {
            instance.mainThreadActionList.Add(action);
        }
    }
    #endregion


    private string username = string.Empty;

    private bool noAdsPurchase;
    /// <summary>
    /// Maps a song name to its last play time as read from userData.xml.
    /// </summary>
    private Dictionary<string, DateTime> loadedLastTimePlayedSongs = new Dictionary<string, DateTime>();

    /// <summary>
    /// Visits every element in document order regardless of nesting, so the Userinfo and MusicInfo
    /// wrappers are simply passed over. A missing folder or file leaves the defaults: an empty
    /// username, ads allowed and no play times.
    /// </summary>
    public void GetUserInformation()
    {
        string path = android_gameFolderPath;
        FileInfo[] TheFile = null;
        XmlReaderSettings settings = new XmlReaderSettings();
        DirectoryInfo Folder = new DirectoryInfo(path);

        if (Folder.Exists)
        {
            TheFile = Folder.GetFiles("userData.xml");
        }
        else
        {
            return;
        }

        if (TheFile != null && TheFile.Length > 0)
        {
            using (XmlReader reader = XmlReader.Create(TheFile[0].FullName, settings))
            {
                reader.MoveToContent();
                while (reader.Read())
                {
                    // An element that throws, such as one with an unparsable date or a name
                    // already in the dictionary, is skipped and reading continues. For a duplicate
                    // name the first date stays.
                    try
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            switch (reader.Name)
                            {
                                case "info":
                                    // A missing attribute makes the username null rather than
                                    // empty.
                                    username = reader.GetAttribute("username");
                                    // Only the exact value "1" counts. A missing attribute gives
                                    // null, which compares as false.
                                    noAdsPurchase = reader.GetAttribute("noAdsPurchase") == "1";
                                    break;

                                case "lastTimePlayed":
                                    string name = reader.GetAttribute("name");
                                    string date = reader.GetAttribute("date");
                                    loadedLastTimePlayedSongs.Add(name, DateTime.Parse(date));
                                    break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }


    /// <summary>
    /// Rewrites the whole file: one info element, then a lastTimePlayed element for each game-list
    /// song and for each editor song whose name has not already been written.
    /// </summary>
    public static void SaveUserInformation()
    {
        XmlDocument doc = new XmlDocument();
        XmlNode xmlUserInfo = doc.CreateElement("Userinfo");
        doc.AppendChild(xmlUserInfo);

        XmlNode xmlInfo = doc.CreateElement("info");
        xmlUserInfo.AppendChild(xmlInfo);
        XmlAttribute xAttUsername = doc.CreateAttribute("username");
        XmlAttribute xAttAdsRemoved = doc.CreateAttribute("noAdsPurchase");
        xAttUsername.Value = instance.username;
        xAttAdsRemoved.Value = instance.noAdsPurchase ? "1" : "0";
        xmlInfo.Attributes.Append(xAttUsername);
        xmlInfo.Attributes.Append(xAttAdsRemoved);

        XmlNode xmlMusicInfo = doc.CreateElement("MusicInfo");
        xmlUserInfo.AppendChild(xmlMusicInfo);

        List<MusicList.GameMusic> gameMusic = MusicList.GetPlayedMusicTimes();
        List<MusicList.GameMusic> tempEditorMusic = MusicEditorList.GetPlayedMusicTimes();

        for (int i = 0; i < gameMusic.Count; i++)
        {
            XmlNode xmlLastTimePlayed = doc.CreateElement("lastTimePlayed");
            xmlMusicInfo.AppendChild(xmlLastTimePlayed);
            XmlAttribute xAttName = doc.CreateAttribute("name");
            XmlAttribute xAttLastTimePlayed = doc.CreateAttribute("date");
            xAttName.Value = gameMusic[i].name;
            // The "o" round-trip format keeps full precision, and DateTime.Parse reads it back in
            // GetUserInformation.
            xAttLastTimePlayed.Value = gameMusic[i].lastPlayTime.ToString("o");
            xmlLastTimePlayed.Attributes.Append(xAttName);
            xmlLastTimePlayed.Attributes.Append(xAttLastTimePlayed);
        }

        for (int i = 0; i < tempEditorMusic.Count; i++)
        {
            // Skipping names already in the game list keeps the names unique, since loading adds
            // them to a dictionary where a repeat would be dropped.
            if (gameMusic.Find(x=>x.name == tempEditorMusic[i].name) != null)
                continue;
            XmlNode xmlLastTimePlayed = doc.CreateElement("lastTimePlayed");
            xmlMusicInfo.AppendChild(xmlLastTimePlayed);
            XmlAttribute xAttName = doc.CreateAttribute("name");
            XmlAttribute xAttLastTimePlayed = doc.CreateAttribute("date");
            xAttName.Value = tempEditorMusic[i].name;
            xAttLastTimePlayed.Value = tempEditorMusic[i].lastPlayTime.ToString("o");
            xmlLastTimePlayed.Attributes.Append(xAttName);
            xmlLastTimePlayed.Attributes.Append(xAttLastTimePlayed);
        }

        string path = android_gameFolderPath + "userData.xml";
        // The folder is created on the first save, and doc.Save replaces any existing file.
        if (!Directory.Exists(Game.android_gameFolderPath))
        {
            Directory.CreateDirectory(Game.android_gameFolderPath);
        }
        doc.Save(path);
    }

    public static string GetUserName()
    {
        return Game.instance.username;
    }
    public static void SetUserName(string username)
    {
        instance.username = username;
    }

    /// <summary>
    /// Saves at once so the purchase survives a restart.
    /// </summary>
    public static void SetNoAdsPurchase()
    {
        instance.noAdsPurchase = true;
        SaveUserInformation();
    }

    public static bool CanShowAds()
    {
        return !instance.noAdsPurchase;
    }

    public static DateTime GetLastTimePlayed(string songName)
    {
        if (instance.loadedLastTimePlayedSongs.ContainsKey(songName))
            return instance.loadedLastTimePlayedSongs[songName];
        // Unknown songs get default(DateTime), which is DateTime.MinValue.
        return default(DateTime);
    }
}
