/*
 * Lists the phone's mp3 files for the level editor, shows details for the chosen one, opens the
 * editor for it and uploads it with its track to the server. Start loads the file list and builds
 * one button per song. A button fills the info panel, reading the BPM from the song's track XML
 * when one exists. Publishing checks the connection, the track and the description, then, after
 * confirmation, records paths and chunk counts in the static publishInfo and asks the server for a
 * publish key. Once UploadPublishedMusic runs, isUploading makes Update call it every frame,
 * sending one mp3 chunk per call and then one track chunk per call until both files are done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;

public class MusicEditorList : MonoBehaviour
{
    /// <summary>
    /// Filled by ClickOnPublishButton and read chunk by chunk by UploadPublishedMusic;
    /// ClearAllNetworkOptions resets it to defaults.
    /// </summary>
    public struct PublishInfo
    {
        public string musicName;
        public string description;
        public string url;
        public int musicFileChunks;
        public int trackFileChunks;
        public string musicPath;
        public string trackPath;
    }

    public enum UploadMusicType
    {
        mp3 = 0,
        track = 1,
    }

    /// <summary>
    /// One chunk of an upload: id is the chunk index within its file and data holds its bytes.
    /// </summary>
    public class UploadMusicData
    {
        public int id;
        public byte[] data;

        public UploadMusicData(int id, byte[] data)
        {
            this.id = id;
            this.data = data;
        }
    }

    public static MusicEditorList instance;
    public static PublishInfo publishInfo;
    /// <summary>
    /// Index of the next chunk to send for each file; both are reset to 0 before a new publish.
    /// </summary>
    public int uploadingMusicChunkIndex;
    public int uploadingTrackChunkIndex;
    /// <summary>
    /// While true, Update calls UploadPublishedMusic each frame.
    /// </summary>
    public bool isUploading;

    public Transform musicPrefabHolder;
    public Transform musicPrefab;
    public Transform uiMusicInfo;

    public InputField uiBPMInputField;
    public InputField uiDescriptionInputField;
    public InputField uiUrlInputField;

    public Dropdown uiSortDropdown;

    List<MusicList.GameMusic> gameMusicList = new List<MusicList.GameMusic>();
    List<Transform> gameMusicButtonList = new List<Transform>();

    public MusicList.SortType currentSortType;

    /// <summary>
    /// The song whose info panel is open; null after ClearSelectedMusic.
    /// </summary>
    MusicList.GameMusic selectedMusic;

    //////////////////////////////////////////////////////////////////////
    ////////////////////// PUBLISHING MUSIC //////////////////////////////

    public static void UploadPublishedMusic()
    {
        instance.isUploading = true;

        // All mp3 chunks go first, then all track chunks: with 3 and 1 chunks, the calls send mp3
        // 0, 1 and 2, then track 0, and the fifth call ends the upload.
        if (instance.uploadingMusicChunkIndex < publishInfo.musicFileChunks)
        {
            NetworkMessageHandler.Network_RequestPublishMusicData(UploadMusicType.mp3, new UploadMusicData(instance.uploadingMusicChunkIndex, GetFileChunk(instance.uploadingMusicChunkIndex, publishInfo.musicPath)), publishInfo.musicFileChunks);
            instance.uploadingMusicChunkIndex++;
        }
        else if (instance.uploadingTrackChunkIndex < publishInfo.trackFileChunks)
        {
            NetworkMessageHandler.Network_RequestPublishMusicData(UploadMusicType.track, new UploadMusicData(instance.uploadingTrackChunkIndex, GetFileChunk(instance.uploadingTrackChunkIndex, publishInfo.trackPath)), publishInfo.trackFileChunks);
            instance.uploadingTrackChunkIndex++;
        }
        else
        {
            instance.isUploading = false;
            ProgressBar.Hide();
            // The upload loop stops here to wait for the server; CompletePublishedMusic closes
            // this waiting screen using the same key.
            WaitingScreen.Show("Network_RequestUploadWaitingToAnsewrFromServer");
        }
    }

    public static void CompletePublishedMusic()
    {
        // Stops the loop, then closes the info panel and the waiting screen opened after the last
        // chunk was sent.
        instance.isUploading = false;
        instance.ClickOnMusicReturnButton();
        WaitingScreen.Complete("Network_RequestUploadWaitingToAnsewrFromServer");
        Game.ShowWarning("Your track was successfully uploaded to server!", null);
    }

    public static void ClearAllNetworkOptions()
    {
        // Resets everything the upload loop reads, so a later upload starts from chunk 0 with
        // empty info.
        publishInfo = new PublishInfo();
        instance.uploadingMusicChunkIndex = 0;
        instance.uploadingTrackChunkIndex = 0;
        instance.isUploading = false;
    }

    //////////////////////////////////////////////////////////////////////
    ////////////////////////////// PUBLIC ////////////////////////////////

    public static List<MusicList.GameMusic> GetPlayedMusicTimes()
    {
        // Only songs whose lastPlayTime has been set, for example by opening the editor, differ
        // from DateTime.MinValue and are returned.
        return instance.gameMusicList.FindAll(x => x.lastPlayTime != DateTime.MinValue);
    }

    public void ClickOnMusicLevelEditorButton()
    {
        // An empty field or text that is not a number counts as 0 and so fails the range check.
        int selectedBPM = int.TryParse(uiBPMInputField.text, out int bpm) ? bpm : 0;

        // The bounds are inclusive: 50 and 400 pass, while 49 and 401 do not.
        if (selectedBPM < 50 || selectedBPM > 400)
        {
            Game.ShowWarning("You need to have BPM range in 50-400", null);
            return;
        }

        // Stamped before loading so that GetPlayedMusicTimes includes this song.
        selectedMusic.lastPlayTime = DateTime.Now;
        LoadingLevelScreen.Show(
            selectedMusic.name,
            "You", 
            LoadingLevelScreen.LevelType.LevelEditor, 
            () =>
            {
                // Runs once the editor scene has loaded. The stored track is loaded only if it
                // exists and was read with the same BPM, so choosing a different BPM opens the
                // editor without it.
                Game.SaveUserInformation();
                LevelEditor.Initialize(new LevelEditor.InitializeData
                {
                    beatPerMinute = selectedBPM,
                    loadTrack = IsTracklistCreated(selectedMusic) && selectedMusic.loadedBPM == selectedBPM,
                    musicName = selectedMusic.name,
                    originalTrack = false,
                    musicId = -1,
                    pathOverride = selectedMusic.fullPath
                });
            }, null);
    }

    public void ClearSelectedMusic()
    {
        selectedMusic = null;
        uiMusicInfo.gameObject.SetActive(false);
    }

    public void ClickOnSortDropdown(int i)
    {
        // The dropdown index is cast straight to SortType, so the option order must follow the
        // enum, as Start builds it.
        currentSortType = (MusicList.SortType)i;
        RefreshMusicList();
    }

    public void ClickOnMusicReturnButton()
    {
        uiMusicInfo.gameObject.SetActive(false);
    }

    public void ClickOnPublishButton()
    {
        if (Network.GetConnectionState() != Network.ConnectionState.connected)
        {
            Game.ShowWarning("You are not connected to server, you cannot publish your muscic right now.", null);
            return;
        }

        if (!IsTracklistCreated(selectedMusic))
        {
            Game.ShowWarning("You cannot publish this music yet. You doesnt have trackview!", null);
            return;
        }

        if (uiDescriptionInputField.text.Replace(" ", string.Empty) == string.Empty)
        {
            Game.ShowWarning("You need to enter description for your music track!", null);
            return;
        }

        DecisionMenu.Show("Are you sure you want to publish this track? You cannot change it anymore after releasing!",
            () =>
            {
                publishInfo = new PublishInfo();
                publishInfo.musicName = selectedMusic.name;
                publishInfo.description = uiDescriptionInputField.text;
                // The URL is XML-escaped, so characters such as < and & become entities; the
                // description is stored as typed.
                publishInfo.url = SecurityElement.Escape(uiUrlInputField.text);
                publishInfo.musicPath = selectedMusic.fullPath;
                // This is the same path IsTracklistCreated checks, and the earlier check found the
                // file there.
                publishInfo.trackPath = Game.android_gameFolderPath + selectedMusic.name + "/" + selectedMusic.name + "_Track.xml";

                var fileInfo = new FileInfo(publishInfo.musicPath);
                long fileLength = fileInfo.Length;

                fileInfo = new FileInfo(publishInfo.trackPath);
                long trackLength = fileInfo.Length;

                // Rounded up so that a partial last chunk counts: with a chunk size of 1000, a
                // 2500-byte file needs 3 chunks.
                publishInfo.musicFileChunks = (int)Math.Ceiling(fileLength / (float)Network.downloadDataChunkSize);
                publishInfo.trackFileChunks = (int)Math.Ceiling(trackLength / (float)Network.downloadDataChunkSize);

                uploadingMusicChunkIndex = 0;
                uploadingTrackChunkIndex = 0;

                // Only the key is requested here; the chunks are sent later by
                // UploadPublishedMusic.
                NetworkMessageHandler.Network_RequestPublishMusicKey(selectedMusic.name);
            }, null);
    }

    public void RefreshMusicList()
    {
        // Sorted in place through ref before the buttons are rebuilt, so the button order follows
        // the current sort.
        MusicList.SortMusicList(ref gameMusicList, currentSortType);

        // Old buttons are destroyed immediately so that they are gone before the new ones join the
        // holder.
        for (int i = 0; i < gameMusicButtonList.Count; i++)
            DestroyImmediate(gameMusicButtonList[i].gameObject);
        gameMusicButtonList.Clear();

        for (int i = 0; i < gameMusicList.Count; i++)
        {
            // Copied to a local so that each click handler captures its own song rather than the
            // shared loop index.
            var tempMusic = gameMusicList[i];

            var temp = Instantiate(musicPrefab);
            temp.gameObject.SetActive(true);
            temp.SetParent(musicPrefabHolder);
            temp.localScale = Vector3.one;

            temp.GetChild(0).GetComponent<Text>().text = gameMusicList[i].name;
            temp.GetChild(1).GetComponent<Button>().onClick.AddListener(() => { ClickOnMusicButton(tempMusic); });
            gameMusicButtonList.Add(temp);
        }
    }

    //////////////////////////////////////////////////////////////////////
    ////////////////////////////// PRIVATE ///////////////////////////////

    static string XmlEscape(string unescaped)
    {
        // Assigning InnerText to an attribute and reading InnerXml back returns the text with XML
        // special characters escaped.
        XmlDocument doc = new XmlDocument();
        XmlAttribute attribute = doc.CreateAttribute("foo");
        attribute.InnerText = unescaped;
        return attribute.InnerXml;
    }

    static byte[] GetFileChunk(int index, string path)
    {
        byte[] buffer = new byte[0];
        using (Stream source = new FileStream(path, FileMode.Open))
        {
            int chunkSize = Network.downloadDataChunkSize;

            // Continuing the 2500-byte example, index 2 starts at 2000; because 3000 passes the
            // end, that chunk is cut to 500 bytes.
            int start = chunkSize * index;
            if (start + chunkSize > source.Length)
            {
                chunkSize = (int)(source.Length - start);
            }

            buffer = new byte[chunkSize];

            source.Seek(start, SeekOrigin.Begin);
            source.Read(buffer, 0, chunkSize);
        }

        return buffer;
    }

    //////////////////////////////////////////////////////////////////////
    ////////////////////////////// UNITY /////////////////////////////////

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        //INIT MUSIC OPTIONS
        List<string> sortList = new List<string>();
        // Fills the dropdown with a name for every sort type before _max.
        for (int i = 0; i < (int)MusicList.SortType._max; i++)
            sortList.Add(MusicList.SortTypeToString[i]);

        uiSortDropdown.ClearOptions();
        uiSortDropdown.AddOptions(sortList);
        // Starts sorted by name.
        uiSortDropdown.value = (int)MusicList.SortType.name;

        GetMusicListFromAndroid();
        RefreshMusicList();
    }

    void Update()
    {
        if (isUploading)
            UploadPublishedMusic();
    }

    void ClearMenu()
    {
        for (int i = 0; i < gameMusicButtonList.Count; i++)
            DestroyImmediate(gameMusicButtonList[i].gameObject);
        gameMusicButtonList.Clear();

        gameMusicList.Clear();
    }

    void GetMusicListFromAndroid()
    {
        FileInfo[] files = MusicList.GetPathToMusicOnPhone();

        gameMusicList.Clear();

        // The name is the file name up to .mp3, so song.mp3 becomes song, while FullName keeps the
        // whole path for loading and publishing.
        for (int i = 0; i < files.Length; i++)
            gameMusicList.Add(new MusicList.GameMusic(files[i].Name.Substring(0, files[i].Name.IndexOf(".mp3")), files[i].FullName));
    }

    void ClickOnMusicButton(MusicList.GameMusic music)
    {
        selectedMusic = music;

        var directory = new DirectoryInfo(Game.android_gameFolderPath + selectedMusic.name + "/");
        FileInfo[] tracks = null;
        bool isTrackFound = false;
        XmlReaderSettings settings = new XmlReaderSettings();

        // The track is looked for in the game folder, where LevelEditor.SaveTrack writes it.
        if (Directory.Exists(Game.android_gameFolderPath + selectedMusic.name + "/"))
        {
            tracks = directory.GetFiles(selectedMusic.name + "_Track.xml", SearchOption.AllDirectories);
            if (tracks != null)
            {
                if (tracks.Length != 0)
                    isTrackFound = true;
            }
        }

        uiMusicInfo.GetChild(0).GetComponent<Text>().text = music.name;

        if (!isTrackFound)
        {
            // Without a track, the three input fields start empty, and loadedBPM keeps whatever
            // value it had before.
            uiMusicInfo.GetChild(1).GetComponent<InputField>().text = string.Empty;
            uiMusicInfo.GetChild(2).GetComponent<InputField>().text = string.Empty;
            uiMusicInfo.GetChild(3).GetComponent<InputField>().text = string.Empty;
        }
        else
        {
            // Only the first matching file is read. Each game element sets loadedBPM from its bpm
            // attribute and shows it in the panel's second child, and a bpm that fails to parse is
            // skipped by the per-node catch.
            using (XmlReader reader = XmlReader.Create(tracks[0].FullName, settings))
            {
                reader.MoveToContent();
                while (reader.Read())
                {
                    try
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            switch (reader.Name)
                            {
                                case "game":
                                    music.loadedBPM = int.Parse(reader.GetAttribute("bpm"));
                                    uiMusicInfo.GetChild(1).GetComponent<InputField>().text = string.Empty + music.loadedBPM;
                                    break;
                            }
                        }
                    }catch (Exception) { }
                }
            }


            uiMusicInfo.GetChild(2).GetComponent<InputField>().text = string.Empty;
            uiMusicInfo.GetChild(3).GetComponent<InputField>().text = string.Empty;
        }
        uiMusicInfo.GetChild(2).GetComponent<InputField>().interactable = true;
        uiMusicInfo.gameObject.SetActive(true);
    }

    bool IsTracklistCreated(MusicList.GameMusic music)
    {
        // Publishing uses this same path, and the editor's loadTrack option depends on this check.
        return File.Exists(Game.android_gameFolderPath + music.name + "/" + music.name + "_Track.xml");
    }
}
