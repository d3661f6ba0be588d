/*
 * Builds the song menu of a Unity scene, either from entries the server sends or from track files
 * found in the local game folder plus a built-in song list, then sorts it and creates one button
 * per song. Picking a song fills an info panel; pressing play either asks the server for file
 * sizes (connected, not built-in, not approved) or stores the play time and hands the song to the
 * loading screen. Downloaded chunks are counted against totals from SetDownloadPacketsCount,
 * joined in chunk-id order, written to a folder named after the song id, and then play is tried
 * again. Every static method goes through `instance`, which Awake sets, so none of them may run
 * before this component has awoken.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System;
using System.Globalization;
using UnityEngine.UI;

public class MusicList : MonoBehaviour {

    //  STRUCTS
    [System.Serializable]
    public struct LocalMusicFile {
        /// <summary>
        /// Song name as it appears in file names; IsOriginalMusic and GetMusicListFromLocal match
        /// entries by comparing against this exact string.
        /// </summary>
        public string name;
        /// <summary>
        /// Id given to a built-in song whose track file does not sit in a numerically named folder.
        /// </summary>
        public int id;
    }

    /// <summary>
    /// One menu entry. The " -- " defaults stay on screen until server data or a local info file
    /// replaces them, and every constructor sets lastPlayTime from Game.GetLastTimePlayed, keyed by
    /// the name.
    /// </summary>
    public class GameMusic {
        public int id = -1;
        public string name = " -- ";
        public string description = " -- ";
        public string creator = " -- ";
        public string url = string.Empty;
        /// <summary>
        /// Treated as a fraction from 0 to 1: it becomes the X scale of the score bar and the input
        /// of GetScoreColor.
        /// </summary>
        public float score = 0.5f;
        public string fullPath;
        public int playbackCount;
        public int rateCount;
        public bool isApproved;
        public int loadedBPM;
        public bool isOriginalMusic;

        /// <summary>
        /// DateTime.MinValue counts as never played in GetPlayedMusicTimes, and those entries sort
        /// last under lastTimePlayed.
        /// </summary>
        public System.DateTime lastPlayTime;

        public GameMusic(string name) {
            this.name = name;
            lastPlayTime = Game.GetLastTimePlayed(name);
        }

        public GameMusic(string name, string fullPath) {
            this.name = name;
            this.fullPath = fullPath;
            lastPlayTime = Game.GetLastTimePlayed(name);
        }

        public GameMusic(string name, bool isOriginalMusic) {
            this.name = name;
            this.isOriginalMusic = isOriginalMusic;
            lastPlayTime = Game.GetLastTimePlayed(name);
        }
    }
    
    /// <summary>
    /// Used only by GetFileFullName to choose the file suffix.
    /// </summary>
    private enum DownloadType { music, trackInfo }

    /// <summary>
    /// The order must match SortTypeToString, because Start fills the dropdown by index and
    /// ClickOnSortDropdown casts the chosen index back to this enum. _max is the count of real sort
    /// types, not a sort of its own.
    /// </summary>
    public enum SortType { original, name, plays, score, lastTimePlayed, _max }
    public static string[] SortTypeToString = new string[] { "Original music", "Name", "Number of Plays", "User score", "Last time played" };

    /// <summary>
    /// One received piece of a file; id is the piece's position, which AddDownloadData uses to put
    /// the pieces back in order.
    /// </summary>
    public struct FileDownload {
        public enum FileType { mp3, track }

        public FileType type;      
        public int id;
        public byte[] fileData;

        public FileDownload(FileType type, int id, byte[] fileData) {
            this.type = type;
            this.id = id;
            this.fileData = fileData;
        }
    }

    //BASIC VARIABLES
    public static MusicList instance;
    private string[] DownloadTypeToString = new string[] {
        "mp3",
        "info",
        "track info"
    };

    //NETWORK VARIABLES	
    public int downloadedMusicFileDataLengthOnServer;
    /// <summary>
    /// Expected chunk counts; AddDownloadData treats the download as finished once both lists hold
    /// exactly these many chunks.
    /// </summary>
    public int downloadedTrackFileDataLengthOnServer;

    public SortType currentSortType;

    /// <summary>
    /// Ordered from lowest to highest score; GetScoreColor splits the 0..1 range evenly across
    /// these entries.
    /// </summary>
    public Color[] scoreColors = new Color[0];


    #region UI OBJECTS
    public Transform musicPrefabHolder;
    public Transform musicPrefab;

    public Transform uiMusicInfo;

    public Transform highscoreHolder;
    public Transform highscorePrefab;
    public Transform highscorePrefabHolder;
    public Transform highscoreUserPrefab;
    /// <summary>
    /// Options are replaced in Start with the SortTypeToString labels.
    /// </summary>
    public UnityEngine.UI.Dropdown uiSortDropdown;
    public Color highscorePlayerSelectColor;
    #endregion

    //BASIC VARIABLES
    private List<GameMusic> gameMusicList = new List<GameMusic>();
    /// <summary>
    /// Buttons are appended in the same order as gameMusicList, because CreateMusicButtons walks
    /// that list by index.
    /// </summary>
    private List<Transform> gameMusicButtonList = new List<Transform>();
    private List<Transform> highscoreButtonList = new List<Transform>();


    //BASIC VARIABLES
    private GameMusic selectedMusic;

    //NETWORK VARIABLES	
    public List<FileDownload> downloadedMusicFileData = new List<FileDownload>();
    public List<FileDownload> downloadedTrackFileData = new List<FileDownload>();

    /// <summary>
    /// Built-in songs, serializable so they can be filled in the Unity inspector; a name in this
    /// list marks a song as built-in everywhere in this class.
    /// </summary>
    public List<LocalMusicFile> localMusicList = new List<LocalMusicFile>();


    /// <summary>
    /// Inserts the player's own row at position userRank among the server rows. With usernames [A,
    /// B] and userRank 1: i=0 gives "#1 A"; i=1 matches the rank, gives "#2" for the player, and
    /// i-- makes the loop reread index 1; then "#3 B". If userRank is not less than the number of
    /// server rows, no highlighted row is inserted, and the separate player row below still shows
    /// the rank.
    /// </summary>
    public static void ShowHighscore(List<string> usernames, List<int> scores, int userRank, int userScore) {
        //Destroy and clear old button list
        for (int i = 0; i < instance.highscoreButtonList.Count; i++) {
            // DestroyImmediate removes the old rows at once, so they never sit beside the new ones
            // under the same holder.
            DestroyImmediate(instance.highscoreButtonList[i].gameObject);
        }
        instance.highscoreButtonList.Clear();

        //Generate new button list
        int placement = 0;
        for (int i = 0; i < usernames.Count; i++) {
            Transform tempUser = Instantiate(instance.highscorePrefab);

            tempUser.gameObject.SetActive(true);
            // SetParent keeps the world scale by default, so the local scale is reset afterwards
            // to match the holder.
            tempUser.SetParent(instance.highscorePrefabHolder);
            tempUser.localScale = Vector3.one;
            string userName;
            string score;

            if (placement == userRank) {
                userName = Game.GetUserName();
                score = string.Empty + userScore;

                //Highlight buttons
                tempUser.GetComponent<Image>().color = instance.highscorePlayerSelectColor;

                i--;
            }
            else {
                userName = usernames[i];
                score = string.Empty + scores[i];
            }


            // Children 0, 1 and 2 of a row are the rank, name and score texts; ranks are shown
            // 1-based.
            tempUser.GetChild(0).GetComponent<UnityEngine.UI.Text>().text = "#" + (placement + 1);
            tempUser.GetChild(1).GetComponent<UnityEngine.UI.Text>().text = userName;
            tempUser.GetChild(2).GetComponent<UnityEngine.UI.Text>().text = score;

            instance.highscoreButtonList.Add(tempUser);
            placement++;
        }

        // -1 means the player has no rank, so the player row shows dashes.
        if (userRank == -1) {
            instance.highscoreUserPrefab.GetChild(0).GetComponent<UnityEngine.UI.Text>().text = "-------";
            instance.highscoreUserPrefab.GetChild(1).GetComponent<UnityEngine.UI.Text>().text = "-------------------------------------------";
            instance.highscoreUserPrefab.GetChild(2).GetComponent<UnityEngine.UI.Text>().text = "-----------------------";
        }
        else {
            instance.highscoreUserPrefab.GetChild(0).GetComponent<UnityEngine.UI.Text>().text = "#" + (userRank + 1);
            instance.highscoreUserPrefab.GetChild(1).GetComponent<UnityEngine.UI.Text>().text = Game.GetUserName();
            instance.highscoreUserPrefab.GetChild(2).GetComponent<UnityEngine.UI.Text>().text = string.Empty + userScore;
        }
        WaitingScreen.Complete("Network_RequestHighscore");
    }

    public static void ShowMusicInfo_NET(GameMusic music) {
        // The score is rounded to two decimals before it sets the bar width, e.g. 0.678 becomes
        // 0.68, which draws the bar at 68% of its width.
        float tempScore = (float)System.Math.Round(music.score, 2);


        instance.uiMusicInfo.GetChild(0).GetChild(0).GetComponent<UnityEngine.UI.Text>().text = music.name;
        instance.uiMusicInfo.GetChild(0).GetChild(1).GetChild(0).GetChild(0).localScale = new Vector3(tempScore, 1f, 1f);
        instance.uiMusicInfo.GetChild(0).GetChild(1).GetChild(0).GetChild(0).GetComponent<Image>().color = instance.GetScoreColor(tempScore);
        instance.uiMusicInfo.GetChild(0).GetChild(2).GetComponent<UnityEngine.UI.Text>().text = "[ " + music.rateCount + " ]";
        instance.uiMusicInfo.GetChild(0).GetChild(3).GetComponent<UnityEngine.UI.Text>().text = "Playback count: " + music.playbackCount;
        instance.uiMusicInfo.GetChild(0).GetChild(4).GetComponent<UnityEngine.UI.Text>().text = "Created by: " + music.creator;
        instance.uiMusicInfo.GetChild(0).GetChild(6).GetComponent<UnityEngine.UI.Text>().text = music.description;
        // Child 9 is shown only while connected.
        instance.uiMusicInfo.GetChild(0).GetChild(9).gameObject.SetActive((Network.GetConnectionState() == Network.ConnectionState.connected));
        instance.uiMusicInfo.gameObject.SetActive(true);
    }

    /// <summary>
    /// Updates or adds the entry whose id matches; every field from the server overwrites the
    /// stored value. A new entry is appended at the end with isOriginalMusic false, and this method
    /// creates no buttons.
    /// </summary>
    public static void EnsureMusicData(int id, string musicName, int rateCount, float score, int playbackCount, string creatorName, string description, string url) {
        GameMusic tempMusic = instance.gameMusicList.Find(x => x.id == id);
        if (tempMusic == null) {
            //If the song doesn't exist, make a new one
            tempMusic = new GameMusic(musicName);
            instance.gameMusicList.Add(tempMusic);
        }
        tempMusic.id = id;
        tempMusic.name = musicName;
        tempMusic.rateCount = rateCount;
        tempMusic.score = score;
        tempMusic.playbackCount = playbackCount;
        tempMusic.creator = creatorName;
        tempMusic.description = description;
        tempMusic.url = url;
    }


    /// <summary>
    /// Creates buttons for entries from fromIndex to the end of the list, so entries appended since
    /// the last call can get buttons without rebuilding the existing ones.
    /// </summary>
    public static void CreateMusicButtons(int fromIndex) {
        for (int i = fromIndex; i < instance.gameMusicList.Count; i++) {
            float tempScore = (float)System.Math.Round(instance.gameMusicList[i].score, 2);
            GameMusic tempMusic = instance.gameMusicList[i];
            // A song counts as downloaded when its mp3 is in its id folder, or when it is
            // built-in.
            bool isDownloaded = IsMusicDownloaded(tempMusic) || instance.IsOriginalMusic(instance.gameMusicList[i].name);


            Transform tempMusicButton = Instantiate(instance.musicPrefab);

            tempMusicButton.gameObject.SetActive(true);
            tempMusicButton.SetParent(instance.musicPrefabHolder);
            tempMusicButton.localScale = Vector3.one;

            //Name
            tempMusicButton.GetChild(0).GetComponent<UnityEngine.UI.Text>().text = instance.gameMusicList[i].name;
            //Play count
            tempMusicButton.GetChild(1).GetComponent<UnityEngine.UI.Text>().text = "Plays: " + instance.gameMusicList[i].playbackCount;
            //UserScore
            tempMusicButton.GetChild(2).GetChild(0).GetChild(0).localScale = new Vector3(tempScore, 1f, 1f);
            tempMusicButton.GetChild(2).GetChild(0).GetChild(0).GetComponent<Image>().color = instance.GetScoreColor(tempScore);

            //Add click Event
            tempMusicButton.GetChild(3).GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => { instance.ClickOnMusicButton(tempMusic); });
            //Show if button is downloaded
            tempMusicButton.GetChild(3).GetChild(0).gameObject.SetActive(isDownloaded);
            // Children 0 and 1 of child 3 are toggled in opposite ways, so exactly one of the
            // downloaded and not-downloaded markers is visible.
            tempMusicButton.GetChild(3).GetChild(1).gameObject.SetActive(!isDownloaded);

            //Show remove button if this music is locally present on device
            tempMusicButton.GetChild(4).gameObject.SetActive(instance.IsMusicFolderCreated(tempMusic.id) && !instance.IsOriginalMusic(instance.gameMusicList[i].name));
            tempMusicButton.GetChild(4).GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => { instance.ClickOnMusicRemoveButton(tempMusic, tempMusicButton); });

            instance.gameMusicButtonList.Add(tempMusicButton);
        }
    }

    /// <summary>
    /// Clears the selection and the whole list first. When connected, the entries come back from
    /// the server request made with the current sort type; otherwise they come from a scan of local
    /// files, sorted here.
    /// </summary>
    public static void GetMusicList() {
        instance.ClearSelectedMusic();
        instance.ClearMenu();

        if (Network.GetConnectionState() == Network.ConnectionState.connected) {
            //Get music data            
            NetworkMessageHandler.Network_RequestShowMusic(instance.currentSortType);
        }
        else {
            //Get music data from local            
            instance.GetMusicListFromLocal();
            instance.SortAndCreateMusicButtons();
        }
    }

    /// <summary>
    /// Sorts in place: name A to Z, built-in songs first, plays and score lowest first, last played
    /// newest first; _max leaves the order unchanged. List.Sort is not stable, so equal entries may
    /// change places.
    /// </summary>
    public static void SortMusicList(ref List<GameMusic> list, SortType sortType) {
        switch (sortType) {

            case SortType.name:
                list.Sort((a, b) => string.Compare(a.name, b.name));
                break;

            case SortType.original:
                // Comparing b to a reverses the bool order, so true (built-in) comes before false.
                list.Sort((a, b) => b.isOriginalMusic.CompareTo(a.isOriginalMusic));
                break;

            case SortType.plays:
                list.Sort((a, b) => a.playbackCount - b.playbackCount);
                break;

            case SortType.score:
                list.Sort((a, b) => a.score.CompareTo(b.score));
                break;

            case SortType.lastTimePlayed:
                // Comparing b to a puts the newest time first, so never-played entries
                // (DateTime.MinValue) come last.
                list.Sort((a, b) => System.DateTime.Compare(b.lastPlayTime, a.lastPlayTime));
                break;
        }
    }

    /// <summary>
    /// Clears the downloads.
    /// </summary>
    public static void ClearDownloads() {
        instance.downloadedMusicFileData.Clear();
        instance.downloadedTrackFileData.Clear();
    }
    /// <summary>
    /// Sets the download packets count.
    /// </summary>
    /// <param name="musicFile">Music file.</param>
    /// <param name="trackFile">Track file.</param>
    public static void SetDownloadPacketsCount(int musicFile, int trackFile) {
        instance.downloadedMusicFileDataLengthOnServer = musicFile;
        instance.downloadedTrackFileDataLengthOnServer = trackFile;
    }
    /// <summary>
    /// Adds the download data.
    /// </summary>
    /// <param name="file">File.</param>
    public static void AddDownloadData(FileDownload file) {
        // Progress is read before the chunk is added, so with 3 of 10 chunks stored the bar shows
        // 0.3 while the fourth is being stored.
        if (file.type == FileDownload.FileType.mp3) {
            ProgressBar.ShowDummy("Downloading '" + MusicList.GetSelectedMusic().name + "' music file");
            ProgressBar.UpdateProgress(instance.downloadedMusicFileData.Count / (float)instance.downloadedMusicFileDataLengthOnServer);

            instance.downloadedMusicFileData.Add(file);
        }
        else {
            ProgressBar.ShowDummy("Downloading '" + MusicList.GetSelectedMusic().name + "' track file");
            ProgressBar.UpdateProgress(instance.downloadedTrackFileData.Count / (float)instance.downloadedTrackFileDataLengthOnServer);

            instance.downloadedTrackFileData.Add(file);
        }

        //Prepare to save
        //Download is complete
        if (instance.downloadedMusicFileDataLengthOnServer == instance.downloadedMusicFileData.Count &&
            instance.downloadedTrackFileDataLengthOnServer == instance.downloadedTrackFileData.Count) {

            // Both files go to the same folder: the game folder plus the song id.
            string path = Game.android_gameFolderPath + GetSelectedMusic().id;
            string pathTrack = Game.android_gameFolderPath + GetSelectedMusic().id;

            // Stops without saving if the name resolves to a path outside the id folder, e.g. a
            // name containing "../".
            if (!IsPathInsideFolder(path, path + "/" + GetSelectedMusic().name + ".mp3") ||
                !IsPathInsideFolder(pathTrack, pathTrack + "/" + GetSelectedMusic().name + "_Track.xml")) {
                ProgressBar.Hide();
                return;
            }

            byte[] download = new byte[0];
            // Sorting by id in descending order and then reading from the last index joins the
            // chunks in ascending order: ids 2, 0, 1 sort to 2, 1, 0 and are read 0, 1, 2.
            instance.downloadedMusicFileData.Sort((a, b) => b.id.CompareTo(a.id));

            //Music Data
            for (int i = instance.downloadedMusicFileData.Count - 1; i >= 0; i--) {
                // The buffer grows by the chunk length and the chunk is copied into the new tail,
                // at offset Length minus chunk length.
                System.Array.Resize(ref download, download.Length + instance.downloadedMusicFileData[i].fileData.Length);
                System.Array.Copy(instance.downloadedMusicFileData[i].fileData, 0, download, download.Length - instance.downloadedMusicFileData[i].fileData.Length, instance.downloadedMusicFileData[i].fileData.Length);
            }
            // An existing file is never overwritten.
            if (!File.Exists(path + "/" + GetSelectedMusic().name + ".mp3")) {
                if (!Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }
                File.WriteAllBytes(path + "/" + GetSelectedMusic().name + ".mp3", download);
            }

            //Track Data
            download = new byte[0];
            instance.downloadedTrackFileData.Sort((a, b) => b.id.CompareTo(a.id));

            for (int i = instance.downloadedTrackFileData.Count - 1; i >= 0; i--) {
                System.Array.Resize(ref download, download.Length + instance.downloadedTrackFileData[i].fileData.Length);
                System.Array.Copy(instance.downloadedTrackFileData[i].fileData, 0, download, download.Length - instance.downloadedTrackFileData[i].fileData.Length, instance.downloadedTrackFileData[i].fileData.Length);
            }
            if (!File.Exists(pathTrack + "/" + GetSelectedMusic().name + "_Track.xml")) {
                if (!Directory.Exists(pathTrack)) {
                    Directory.CreateDirectory(pathTrack);
                }
                File.WriteAllBytes(pathTrack + "/" + GetSelectedMusic().name + "_Track.xml", download);
            }

            ProgressBar.Hide();
            // Runs the play step again now that both files exist locally.
            instance.ClickOnMusicPlayButton();
        }
    }

    /// <summary>
    /// Clears all network options and the previously downloaded file data.
    /// </summary>
    public static void ClearAllNetworkOptions() {
        // Sets both totals to zero and empties both chunk lists before a new download.
        SetDownloadPacketsCount(0, 0);
        ClearDownloads();
    }
    /// <summary>
    /// Gets the selected music.
    /// </summary>
    /// <returns>The selected music.</returns>
    public static GameMusic GetSelectedMusic() {
        return instance.selectedMusic;
    }
    /// <summary>
    /// Gets the music list count.
    /// </summary>
    /// <returns>The music list count.</returns>
    public static int GetMusicListCount() {
        return instance.gameMusicList.Count;
    }

    /// <summary>
    /// True only if both local files of the selected song exist and their byte lengths equal the
    /// given sizes. Needs a selected song.
    /// </summary>
    public static bool IsMusicApproved(long musicFileSize, long trackFileSize) {
        string pathMusic = Game.android_gameFolderPath + GetSelectedMusic().id + "/" + GetSelectedMusic().name + ".mp3";
        string pathTrack = Game.android_gameFolderPath + GetSelectedMusic().id + "/" + GetSelectedMusic().name + "_Track.xml";

        if (!File.Exists(pathMusic) || !File.Exists(pathTrack)) {
            return false;
        }

        FileInfo a = new FileInfo(pathMusic);
        if (a == null || a.Length != musicFileSize) {
            return false;
        }
        a = new FileInfo(pathTrack);
        if (a == null || a.Length != trackFileSize) {
            return false;
        }

        return true;
    }

    public static List<GameMusic> GetPlayedMusicTimes() {
        // Only entries with a recorded play time.
        return instance.gameMusicList.FindAll(x => x.lastPlayTime != System.DateTime.MinValue);
    }

    public static FileInfo[] GetPathToMusicOnPhone() {
        // Searches every subfolder for mp3 files; DirectoryInfo.GetFiles throws if the music
        // folder does not exist.
        DirectoryInfo d = new DirectoryInfo(Game.android_musicFolderPath);

        return d.GetFiles("*.mp3", SearchOption.AllDirectories);
    }

    /// <summary>
    /// Sorts the list in place, then rebuilds every button, so the button order follows the sorted
    /// order.
    /// </summary>
    public void SortAndCreateMusicButtons() {
        SortMusicList(ref this.gameMusicList, this.currentSortType);

        //Destroy and clear old button list
        for (int i = 0; i < this.gameMusicButtonList.Count; i++) {
            DestroyImmediate(this.gameMusicButtonList[i].gameObject);
        }
        this.gameMusicButtonList.Clear();

        //Generate new button list        
        CreateMusicButtons(0);
    }
    public void ClearSelectedMusic() {
        this.selectedMusic = null;
        this.uiMusicInfo.gameObject.SetActive(false);
    }

    public void ClickOnShowHighscore() {
        // Needs a selected song, since its id is read here.
        NetworkMessageHandler.Network_RequestHighscore(GetSelectedMusic().id);
        this.highscoreHolder.gameObject.SetActive(true);
    }
    public void ClickOnHideHighscore() {
        this.highscoreHolder.gameObject.SetActive(false);
    }

    public void ClickOnMusicReturnButton() {
        this.uiMusicInfo.gameObject.SetActive(false);
        this.ClickOnHideHighscore();
        this.ClearSelectedMusic();
    }
    //Open the URL of the selected music
    public void ClickOnURLButton() {
        // For a local entry the URL stays empty unless its info file supplied one.
        Application.OpenURL(this.selectedMusic.url);
    }

    /// <summary>
    /// Deletes the song's id folder recursively and puts the button back in the not-downloaded
    /// state. Directory.Delete throws if the folder is already gone.
    /// </summary>
    public void ClickOnMusicRemoveButton(GameMusic music, Transform button) {
        string path = Game.android_gameFolderPath + music.id + "/";
        button.GetChild(4).gameObject.SetActive(false);
        button.GetChild(3).GetChild(0).gameObject.SetActive(false);
        button.GetChild(3).GetChild(1).gameObject.SetActive(true);
        Directory.Delete(path, true);
    }

    public void ClickOnSortDropdown(int i) {
        // The dropdown index maps straight to SortType, so the label order and the enum order must
        // agree.
        this.currentSortType = (SortType)i;

        // Connected: the server is asked again with the new sort type. Offline: the list already
        // loaded is sorted again without a new scan of the disk.
        if (Network.GetConnectionState() == Network.ConnectionState.connected) {
            this.ClearMenu();
            this.ClearSelectedMusic();
            NetworkMessageHandler.Network_RequestShowMusic(this.currentSortType);
        }
        else {
            this.ClearSelectedMusic();
            this.SortAndCreateMusicButtons();
        }
    }

    public void ClickOnMusicButton(GameMusic music) {
        this.selectedMusic = music;

        // Built-in songs always take the local path, even when connected.
        if (Network.GetConnectionState() == Network.ConnectionState.connected && !this.selectedMusic.isOriginalMusic) {
            ShowMusicInfo_NET(this.selectedMusic);
        }
        else {
            this.ShowMusicInfoLocal();
        }
    }

    public void ClickOnMusicPlayButton() {
        //Download Track and MP3 if not approved
        if (Network.GetConnectionState() == Network.ConnectionState.connected && !this.IsOriginalMusic(this.selectedMusic.name) && !this.selectedMusic.isApproved) {
            NetworkMessageHandler.Network_RequestShowMusicSizes();
            return;
        }

        selectedMusic.lastPlayTime = System.DateTime.Now;
        // The time is stored per song id in a fixed invariant format; GetMusicListFromLocal parses
        // it back with exactly this format.
        PlayerPrefs.SetString("musicStar_lastPlayTimeMusic_" + selectedMusic.id, System.DateTime.Now.ToString("yy/MM/dd h:mm:ss tt", CultureInfo.InvariantCulture));
        // The first callback loads the track by name and id; the second starts the level's audio
        // source with a 5 second delay.
        LoadingLevelScreen.Show(this.selectedMusic.name, this.selectedMusic.creator, LoadingLevelScreen.LevelType.Music,
                                () => {
                                    Level.GetInstance().LoadTrack(this.selectedMusic.name, this.selectedMusic.id, this.IsOriginalMusic(this.selectedMusic.name), false);
                                },
                                () => {
                                    Level.GetInstance().source.PlayDelayed(5f);
                                });
    }

    /// <summary>
    /// Both paths are made absolute, and the folder gets exactly one trailing separator, so folder
    /// "12" does not match "123/x.mp3". For folder ".../12", the file ".../12/a.mp3" passes, but
    /// ".../12/../13/a.mp3" resolves to ".../13/a.mp3" and fails. The comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    private static bool IsPathInsideFolder(string folder, string filePath) {
        string fullFolder = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        string fullFile = Path.GetFullPath(filePath);
        return fullFile.StartsWith(fullFolder, StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks only for the mp3 file, not for the track file.
    /// </summary>
    private static bool IsMusicDownloaded(GameMusic music) {
        string path = Game.android_gameFolderPath + music.id + "/";
        return File.Exists(path + GetFileFullName(music.name, DownloadType.music));
    }

    /// <summary>
    /// Returns full name of the file depending on what type of file it should be
    /// </summary>
    /// <param name="songName">Song name.</param>
    /// <param name="type">Type.</param>
    private static string GetFileFullName(string songName, DownloadType type) {
        switch (type) {
            case DownloadType.music:
                return songName + ".mp3";
            case DownloadType.trackInfo:
                return songName + "_Track.xml";
            default:
                return string.Empty;
        }
    }

    void Awake() {
        // Every static method relies on this; a second instance would replace the first.
        instance = this;
    }

    void Start() {
        List<string> tempList = new List<string>();
        // Adds one label per real sort type, stopping before _max.
        for (int i = 0; i < (int)SortType._max; i++) {
            tempList.Add(SortTypeToString[i]);
        }

        uiSortDropdown.ClearOptions();
        uiSortDropdown.AddOptions(tempList);

        // The list is loaded only in the connected and disconnected states; any other connection
        // state leaves the menu empty.
        if (Network.GetConnectionState() == Network.ConnectionState.connected ||
            Network.GetConnectionState() == Network.ConnectionState.disconnected) {
            GetMusicList();
        }
    }

    /// <summary>
    /// Destroys the buttons and empties the data list, but leaves the selection as it is.
    /// </summary>
    private void ClearMenu() {
        for (int i = 0; i < this.gameMusicButtonList.Count; i++) {
            DestroyImmediate(this.gameMusicButtonList[i].gameObject);
        }
        this.gameMusicButtonList.Clear();
        this.gameMusicList.Clear();
    }

    /// <summary>
    /// Runs two passes. First, every *_Track.xml file anywhere under the game folder gives a song
    /// name and an id from its parent folder, e.g. ".../42/Song_Track.xml" gives "Song" with id 42.
    /// Second, built-in songs with no such file are added without a path, so they stay playable
    /// from bundled resources.
    /// </summary>
    private void GetMusicListFromLocal() {
        DirectoryInfo d = new DirectoryInfo(Game.android_gameFolderPath);
        this.gameMusicList.Clear();
        FileInfo[] Files = d.GetFiles("*_Track.xml", SearchOption.AllDirectories); //Getting all files

        //Get all packets that contains track info files
        for (int i = 0; i < Files.Length; i++) {
            // The name is the text before the first "_Track.xml" in the file name.
            string musicName = Files[i].Name.Substring(0, Files[i].Name.IndexOf("_Track.xml"));

            //Get music ID from the folder name
            char[] separators = new char[] { '\\', '/' };
            int from = Files[i].FullName.LastIndexOfAny(separators);
            // from is the last separator and to the one before it, so the text between them is the
            // name of the parent folder.
            int to = from > 0 ? Files[i].FullName.LastIndexOfAny(separators, from - 1) : -1;
            string id = from > 0 ? Files[i].FullName.Substring(to + 1, from - to - 1) : string.Empty;
            int musicId;
            if (!int.TryParse(id, out musicId)) musicId = -1;

            int originalIndex = this.localMusicList.FindIndex(x => x.name == musicName);

            // Files in folders whose name is not a number are kept only if their name belongs to a
            // built-in song.
            if (musicId == -1 && originalIndex == -1)
                continue;

            this.gameMusicList.Add(new GameMusic(musicName, Files[i].FullName));
            // A non-numeric folder falls back to the built-in song's id; otherwise the folder
            // number is used.
            this.gameMusicList[this.gameMusicList.Count - 1].id = musicId == -1 ? this.localMusicList[originalIndex].id : musicId;
            this.gameMusicList[this.gameMusicList.Count - 1].isOriginalMusic = originalIndex != -1;

            // A stored play time replaces the one set by the constructor. ParseExact throws if the
            // stored string does not match the format.
            if (PlayerPrefs.HasKey("musicStar_lastPlayTimeMusic_" + this.gameMusicList[this.gameMusicList.Count - 1].id))
                this.gameMusicList[this.gameMusicList.Count - 1].lastPlayTime = System.DateTime.ParseExact(
                                                                               PlayerPrefs.GetString("musicStar_lastPlayTimeMusic_" + this.gameMusicList[this.gameMusicList.Count - 1].id),
                                                                               "yy/MM/dd h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
        }

        //Get all packets without track info files
        for (int i = 0; i < this.localMusicList.Count; i++) {
            int index = this.gameMusicList.FindIndex(x => x.name == this.localMusicList[i].name);
            // A built-in song that also has a downloaded track file is only marked as built-in, so
            // it is not listed twice.
            if (index != -1) {
                this.gameMusicList[index].isOriginalMusic = true;
            }
            else {
                this.gameMusicList.Add(new GameMusic(this.localMusicList[i].name, true));
                this.gameMusicList[this.gameMusicList.Count - 1].id = this.localMusicList[i].id;
                this.gameMusicList[this.gameMusicList.Count - 1].isOriginalMusic = true;
                if (PlayerPrefs.HasKey("musicStar_lastPlayTimeMusic_" + this.gameMusicList[this.gameMusicList.Count - 1].id))
                    this.gameMusicList[this.gameMusicList.Count - 1].lastPlayTime = System.DateTime.ParseExact(
                                                                               PlayerPrefs.GetString("musicStar_lastPlayTimeMusic_" + this.gameMusicList[this.gameMusicList.Count - 1].id),
                                                                               "yy/MM/dd h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Only built-in songs read an info file, from Resources at
    /// Music/&lt;name&gt;/&lt;name&gt;_Info; other songs show whatever fields they already hold. A
    /// missing asset logs an error and returns without opening the panel. Each Info element
    /// overwrites the fields, and both cases end in the same panel used for server data.
    /// </summary>
    private void ShowMusicInfoLocal() {
        XmlReaderSettings settings = new XmlReaderSettings();
        TextAsset xmlTextAsset = null;
        if (this.selectedMusic.isOriginalMusic) {
            string path = "Music/" + this.selectedMusic.name + "/" + this.selectedMusic.name + "_Info"; //Resources.folder = deviceStreaming/Resources
            xmlTextAsset = (TextAsset)Resources.Load(path);
            if (xmlTextAsset == null) {
                Debug.LogError("File is missing!");
                return;
            }

            using (XmlReader reader = XmlReader.Create(new StringReader(xmlTextAsset.text), settings)) {
                reader.MoveToContent();
                while (reader.Read()) {
                    try {
                        //#####Music Info#####
                        if (reader.NodeType == XmlNodeType.Element) {
                            switch (reader.Name) {
                                case "Info":
                                    this.selectedMusic.creator = reader.GetAttribute("creator");
                                    // If originalMusic is missing or not a number, int.Parse
                                    // throws and the catch below swallows it; creator is already
                                    // set by then, but description and url keep their old values.
                                    this.selectedMusic.isOriginalMusic = int.Parse(reader.GetAttribute("originalMusic")) == 1;
                                    this.selectedMusic.description = reader.GetAttribute("description");
                                    this.selectedMusic.url = reader.GetAttribute("url");
                                    break;
                            }
                        }
                    }
                    catch (System.Exception) {
                        //Trouble during loading, or unknown tag in XML file
                    }
                }
            }
        }

        ShowMusicInfo_NET(this.selectedMusic);
    }

    private bool IsMusicFolderCreated(int songId) {
        string path = Game.android_gameFolderPath + songId + "/";
        return Directory.Exists(path);
    }

    /// <summary>
    /// Exact, case-sensitive comparison of names against the built-in list.
    /// </summary>
    private bool IsOriginalMusic(string name) {
        for (int i = 0; i < this.localMusicList.Count; i++) {
            if (this.localMusicList[i].name == name) return true;
        }

        return false;
    }

    /// <summary>
    /// Color based on val(0-1). It picks a color from the colors array.
    /// </summary>
    /// <returns>The score color.</returns>
    /// <param name="val">Value.</param>
    private Color GetScoreColor(float val) {
        if (scoreColors.Length == 1) return this.scoreColors[0];

        // With 3 colors the interval is 0.5: a score of 0.3 picks index 0, 0.68 picks index 1, and
        // only 1.0 reaches index 2.
        float intervalBetweenKeys = 1f / (scoreColors.Length - 1f);
        int index = Mathf.Clamp((int)(val / intervalBetweenKeys), 0, this.scoreColors.Length - 1); //Needs clamping, because the val can be 1

        return this.scoreColors[index];
    }
}
