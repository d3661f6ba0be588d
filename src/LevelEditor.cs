/*
 * Drives the track editor. Initialize hands it the music settings and asks Level to load the
 * audio; Update polls Level until it is ready, then starts PostInitialize. PostInitialize runs
 * GenerateAudioData to build the waveform bars and a grid of quarter-beat slots, hooks up the time
 * scrollbar and can load a saved track. Once initialized, Update scrolls the grid with the playing
 * audio, switches off visuals far from view and turns W, A, S and D presses into notes. Notes live
 * in Level's point list: grid NodeButtons edit it through AddPoint and RemovePoint, and SaveTrack
 * writes it to XML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;

public class LevelEditor : MonoBehaviour
{
    public Transform audioWaveformPrefabHolder;
    public Transform audioWaveformPrefab;
    public Transform audioTrackParent;
    public Transform uiEnsurePanel;
    public Transform beatVisualPrefab;
    public Transform beatVisualPrefabHolder;
    public InputField uiAudioTime;
    public InputField uiAudioBeatOffset;
    public Scrollbar uiAudioTimeScrollbar;

    /// <summary>
    /// Number of waveform bars per beat; PostInitialize also uses it as the chunk size, so each
    /// chunk holds about one beat of bars.
    /// </summary>
    public int audioWaveCountPerBeat = 40;
    /// <summary>
    /// World width of one beat, shared by the grid, the waveform and beatOffset, so a beatOffset of
    /// 1.4 shifts the grid by one whole beat.
    /// </summary>
    public static float beatLengthInWorldSpace = 1.4f;

    private static LevelEditor instance;

    private InitializeData initData;

    /// <summary>
    /// Seconds per beat, 60 / bpm, set in PostInitialize: 0.5 at 120 bpm.
    /// </summary>
    private float beatTime;
    /// <summary>
    /// Both are cached by UpdateOffsetValue: the grid offset in seconds, and that offset less half
    /// a quarter-beat slot, which quick-note input uses for snapping.
    /// </summary>
    private float offsetToTimeCalculated;
    private float offsetWithHalfToTimeCalculated;
    private string pathToFolder;

    #region Audio stuff

    /// <summary>
    /// True only while the time scrollbar is held; ChangeAudioTime ignores input otherwise, and
    /// Update stops driving the scrollbar while it is true.
    /// </summary>
    private bool allowAudioTimeChange;
    private bool audioPaused;
    /// <summary>
    /// Set around NodeButton.Add in AddPointQuick so that AddPoint and RemovePoint leave the audio
    /// playing.
    /// </summary>
    private bool quickNoteAdd;
    private bool isAudioPlayingBeforeScroll;

    private int soundWaveChunkSize;

    /// <summary>
    /// Groups consecutive waveform bars under the first bar, so switching that one object on or off
    /// shows or hides the whole group.
    /// </summary>
    struct SoundWaveChunk
    {
        public Transform main;

        public SoundWaveChunk(Transform[] childs)
        {
            main = childs[0];
            // SetParent keeps world positions by default, so the bars stay where GenerateAudioData
            // placed them.
            for (int i = 1; i < childs.Length; i++)
            {
                childs[i].SetParent(main);
            }
        }
    }

    private List<SoundWaveChunk> soundWaveChunkList = new List<SoundWaveChunk>();
    #endregion

    private List<Transform> beatList = new List<Transform>();
    private List<Transform> soundList = new List<Transform>();

    private Action ensurePanelAcceptCallback;
    private Action ensurePanelDeclineCallback;

    private InitializeState initializeState;

    /// <summary>
    /// Settings handed to Initialize: musicName names the save folder and file, beatPerMinute sets
    /// grid and waveform spacing, and loadTrack decides whether PostInitialize loads saved notes.
    /// </summary>
    public struct InitializeData
    {
        public int beatPerMinute;
        public int musicId;
        public string musicName;
        public string pathOverride;

        public bool loadTrack;
        public bool originalTrack;
    }

    /// <summary>
    /// Goes none, then loading in PreInitialize, preInitialized in Update, generated in
    /// GenerateAudioData and initialized in PostInitialize; error is set when the sample buffer
    /// cannot be allocated.
    /// </summary>
    private enum InitializeState
    {
        none,
        loading,
        preInitialized,
        generated,
        initialized,
        error
    }

    public static void Initialize(InitializeData data)
    {
        // Stored before PreInitialize because PreInitialize reads it; instance must already be set
        // by Awake.
        instance.initData = data;
        instance.PreInitialize();
    }

    #region Note structure, public methods

    /// <summary>
    /// Refuses a second note at a beat time that is already taken, whatever its colour, which
    /// matches CanAddPoint; otherwise it adds the note and redraws the note visuals.
    /// </summary>
    public void AddPoint(Level.NodePoint point)
    {
        if (!quickNoteAdd)
        {
            StopAudio();
        }

        List<Level.NodePoint> nodePointList = Level.GetInstance().GetPointList();

        int findSameNodeIndex = nodePointList.FindIndex(x => x.beatTime == point.beatTime);
        if (findSameNodeIndex != -1)
        {
            return;
        }

        Level.GetInstance().GetPointList().Add(point);
        Level.GetInstance().UpdateNodePointVisuals();
    }

    public void RemovePoint(Level.NodePoint point)
    {
        if (!quickNoteAdd)
        {
            StopAudio();
        }

        // Removes the first list entry that Equals point; if there is none the list stays
        // unchanged, and the visuals are redrawn either way.
        Level.GetInstance().GetPointList().Remove(point);
        Level.GetInstance().UpdateNodePointVisuals();
    }
    #endregion

    #region Audio control

    public void PausePlayAudio()
    {
        if (Level.GetInstance().source.isPlaying)
            StopAudio();
        else
            StartAudio();
    }

    public void ChangeAudioTime(float time)
    {
        if (!allowAudioTimeChange)
            return;

        // The value is the scrollbar fraction: 0.5 on a 180 s clip seeks to 90 s, and values
        // outside 0 to 1 are clamped.
        Level.GetInstance().source.time = Mathf.Clamp01(time) * Level.GetInstance().source.clip.length;
    }

    public void ChangeAudioTimeForward()
    {
        Level.GetInstance().source.time += 1f;
        Level.GetInstance().UpdateNodePointVisuals();
    }

    public void ChangeAudioTimeBackward()
    {
        // Seeks one second back without going below 0, then redraws the notes for the new time.
        if (Level.GetInstance().source.time >= 1f)
            Level.GetInstance().source.time -= 1f;
        else
            Level.GetInstance().source.time = 0f;
        Level.GetInstance().UpdateNodePointVisuals();
    }

    public void ChangeAudioOffsetForward()
    {
        // beatOffset moves in steps of 0.1 world units and stays within 0 to 5; UpdateOffsetValue
        // then shifts the grid and recalculates the cached seconds.
        Level.GetInstance().beatOffset += 0.1f;
        if (Level.GetInstance().beatOffset > 5f)
            Level.GetInstance().beatOffset = 5f; // five seconds for lol. idk if i need this kind of limitation
        UpdateOffsetValue();
    }

    public void ChangeAudioOffsetBackward()
    {
        Level.GetInstance().beatOffset -= 0.1f;
        if (Level.GetInstance().beatOffset < 0f)
            Level.GetInstance().beatOffset = 0f;
        UpdateOffsetValue();
    }
    #endregion

    #region Public methods

    public void EnsurePanelDecline()
    {
        // Runs a callback that ShowEnsurePanel stored; a null callback, as every caller here
        // passes for decline, just closes the panel.
        if (ensurePanelDeclineCallback != null)
            ensurePanelDeclineCallback();

        uiEnsurePanel.gameObject.SetActive(false);
    }

    public void EnsurePanelAccept()
    {
        if (ensurePanelAcceptCallback != null)
            ensurePanelAcceptCallback();

        uiEnsurePanel.gameObject.SetActive(false);
    }

    public void SaveTrack()
    {
        // All the work runs only on accept. Points are sorted by beat time first, so the file
        // lists nodes in play order.
        ShowEnsurePanel("Are you sure you want to save this track?", () =>
        {
            Level.GetInstance().GetPointList().Sort((a, b) => a.beatTime.CompareTo(b.beatTime));

            var doc = new XmlDocument();
            XmlNode container = doc.CreateElement("TrackInfo");
            doc.AppendChild(container);

            // The output is a TrackInfo root holding one game element with offset and bpm,
            // followed by one node element per point whose time is rounded to two decimals and
            // whose color is the enum number, for example time 1.25 and color 2 for green.
            var body = doc.CreateElement("game");
            container.AppendChild(body);

            XmlAttribute offsetAttr = doc.CreateAttribute("offset");
            // Written with the invariant number format that Level.LoadTrack reads.
            offsetAttr.Value = Level.GetInstance().beatOffset.ToString(System.Globalization.CultureInfo.InvariantCulture);
            body.Attributes.Append(offsetAttr);

            XmlAttribute bpmAttr = doc.CreateAttribute("bpm");
            bpmAttr.Value = string.Empty + initData.beatPerMinute;
            body.Attributes.Append(bpmAttr);

            for (int i = 0; i < Level.GetInstance().GetPointList().Count; ++i)
            {
                var node = doc.CreateElement("node");
                container.AppendChild(node);

                XmlAttribute timeAttr = doc.CreateAttribute("time");
                XmlAttribute colorAttr = doc.CreateAttribute("color");

                timeAttr.Value = RoundFloat(Level.GetInstance().GetPointList()[i].beatTime, 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
                colorAttr.Value = string.Empty + (int)Level.GetInstance().GetPointList()[i].color;

                node.Attributes.Append(timeAttr);
                node.Attributes.Append(colorAttr);
            }

            // Saved as the game folder path, then musicName, then musicName_Track.xml inside it.
            string path = Game.android_gameFolderPath + initData.musicName + "/" + initData.musicName + "_Track.xml";

            if (!Directory.Exists(Game.android_gameFolderPath + initData.musicName))             // This will check whether the folder Exists .. If it does not exists it will create a new Folder with the given Name
                Directory.CreateDirectory(Game.android_gameFolderPath + initData.musicName);

            doc.Save(path);
        }, null);
    }

    /// <summary>
    /// Lets Level fill its point list from the saved file, waits a frame, applies the loaded
    /// offset, then lights the grid slot of each point through AddPointQuick. Those points are
    /// already in the list, so NodeButton.Add only switches its button on instead of adding a
    /// duplicate. It yields every 30 points to spread the work over frames.
    /// </summary>
    public IEnumerator LoadTrack()
    {
        int countToReturn = 0;

        Level.GetInstance().LoadTrack(initData.musicName, initData.musicId, initData.originalTrack, true);
        yield return null;

        UpdateOffsetValue();

        for (int i = 0; i < Level.GetInstance().GetPointList().Count; ++i)
        {
            AddPointQuick(Level.GetInstance().GetPointList()[i].color, Level.GetInstance().GetPointList()[i].beatTime);

            countToReturn++;
            if (countToReturn >= 30)
            {
                countToReturn = 0;
                yield return null;
            }
        }
    }

    public void ExitButton()
    {
        ShowEnsurePanel("Are you sure you want to exit track editor?", () =>
        {
            LoadingLevelScreen.Show(string.Empty, string.Empty, LoadingLevelScreen.LevelType.Menu, null, null);
        }, null);
    }

    public void ClearPointsButton()
    {
        ShowEnsurePanel("Are you sure you want to clear all color points?", () =>
        {
            // Clearing goes through every grid button, those of beats out of view too, so the
            // visuals and the note list are cleared together.
            for (int i = 0; i < beatList.Count; ++i)
            {
                var nodes = beatList[i].GetComponentsInChildren<NodeButton>(true);

                for (int j = 0; j < nodes.Length; ++j)
                {
                    nodes[j].Clear(this);
                }
            }
        }, null);
    }

    public void AddPointQuickButton(int colorId)
    {
        // colorId must follow NodeColor order: 0 red, 1 blue, 2 green, 3 yellow.
        AddPointQuick((NodeButton.NodeColor)colorId, Level.GetAudioTime() - OffsetWithHalfToTime());
    }
    #endregion

    #region Static methods

    /// <summary>
    /// At 120 bpm, 2 s gives 4 beats.
    /// </summary>
    public static float TimeToBeat(float time, int bpm)
    {
        return (bpm / 60f) * time;
    }

    public static float BeatToTime(float beat, int bpm)
    {
        // Inverse of TimeToBeat: 4 beats at 120 bpm are 4 / 120 * 60 = 2 s.
        return beat / bpm * 60f;
    }

    public static float OffsetToTime()
    {
        // Returns 0 when no editor instance exists; OffsetWithHalfToTime below needs a live
        // instance.
        if (instance == null)
            return 0f;

        return instance.offsetToTimeCalculated;
    }

    public static float OffsetWithHalfToTime()
    {
        return instance.offsetWithHalfToTimeCalculated;
    }

    public static string RoundFloatToString(float value, int decimalValue)
    {
        return "" + RoundFloat(value, decimalValue);
    }

    public static float RoundFloat(float value, int decimalValue)
    {
        // Math.Round on a double rounds half to even, so 0.125 gives 0.12.
        return (float)Math.Round(value, decimalValue);
    }

    public static bool IsInitialized()
    {
        if (instance == null)
            return false;

        return instance.initializeState == InitializeState.initialized;
    }

    public static LevelEditor GetInstance()
    {
        return instance;
    }

    public static bool CanAddPoint(NodeButton button)
    {
        // Compares times only, so a note of any colour at the slot's time blocks the add; grid
        // slot times are rounded to two decimals, as are saved node times.
        List<Level.NodePoint> nodePointList = Level.GetInstance().GetPointList();

        int findSameNodeIndex = nodePointList.FindIndex(x => x.beatTime == button.GetNodeBeatTime());
        return findSameNodeIndex == -1;
    }

    public static bool ShouldBeActive(NodeButton button)
    {
        // Matches both time and colour, telling whether this exact button's note is stored.
        List<Level.NodePoint> nodePointList = Level.GetInstance().GetPointList();

        int findSameNodeIndex = nodePointList.FindIndex(x => x.beatTime == button.GetNodeBeatTime() && x.color == button.color);
        return findSameNodeIndex != -1;
    }
    #endregion

    #region Monobehaviour

    private void Awake()
    {
        // Each new editor takes over instance, which the static accessors read.
        instance = this;
    }

    void Start()
    {
    }

    void Update()
    {
        // Before initialization, Update only waits for Level.IsReady while loading and then starts
        // PostInitialize; switching to preInitialized keeps it from starting twice.
        if (initializeState != InitializeState.initialized)
        {
            if (Level.IsReady() && initializeState == InitializeState.loading)
            {
                initializeState = InitializeState.preInitialized;
                // Started by name, so the string must stay equal to the method name.
                StartCoroutine("PostInitialize");
            }
        }
        else
        {
            // An else-if chain, so at most one quick note is added per frame, checked in W, S, A,
            // D order.
            if (Input.GetKeyDown(KeyCode.W))
            {
                AddPointQuick(NodeButton.NodeColor.yellow, Level.GetAudioTime() - OffsetWithHalfToTime());
            }
            else if (Input.GetKeyDown(KeyCode.S))
            {
                AddPointQuick(NodeButton.NodeColor.green, Level.GetAudioTime() - OffsetWithHalfToTime());
            }
            else if (Input.GetKeyDown(KeyCode.A))
            {
                AddPointQuick(NodeButton.NodeColor.red, Level.GetAudioTime() - OffsetWithHalfToTime());
            }
            else if (Input.GetKeyDown(KeyCode.D))
            {
                AddPointQuick(NodeButton.NodeColor.blue, Level.GetAudioTime() - OffsetWithHalfToTime());
            }

            uiAudioTime.text = RoundFloatToString(Level.GetInstance().source.time, 2);

            // The scrollbar follows playback in whole seconds, matching numberOfSteps set to the
            // clip's whole seconds: 42.7 s on a 100 s clip gives 1 / 100 * 42 = 0.42.
            if (!allowAudioTimeChange)
                uiAudioTimeScrollbar.value = (1f / Level.GetInstance().source.clip.length * (int)Level.GetInstance().source.time);

            // The track moves left by audio time times units per second: at 120 bpm beatTime is
            // 0.5, giving 2.8 units per second, so at 10 s the target x is -28, and Lerp eases
            // toward it each frame.
            float worldUnitsPerSecond = beatLengthInWorldSpace * (1f / beatTime);
            float trackPosX = Mathf.Lerp(audioTrackParent.position.x, Level.GetAudioTime() * -worldUnitsPerSecond, Time.deltaTime * Game.def_movementSpeed);
            audioTrackParent.position = new Vector3(trackPosX, 0f, 0f);

            // i dont think that we should do anything with atrributes of beatVisual if theyre disabled
            bool state = false;
            float posX = 0f;
            for (int i = 0; i < beatList.Count; ++i)
            {
                posX = beatList[i].position.x;

                // Only beats within 4 units of the origin stay active.
                if (posX < 4f && posX > -4f)
                {
                    state = true;
                }
                else
                {
                    state = false;
                }

                // Just for save resources if beatvisual was disabled
                if (beatList[i].gameObject.activeSelf != state)
                    beatList[i].gameObject.SetActive(state);
            }

            for (int i = 0; i < soundWaveChunkList.Count; ++i)
            {
                // Chunks stay active within 5 units on either side of the origin.
                posX = Mathf.Abs(soundWaveChunkList[i].main.position.x);
                if (posX > 5f)
                {
                    state = false;
                }
                else
                {
                    state = true;
                }

                // Just for save resources if visual was disabled
                if (soundWaveChunkList[i].main.gameObject.activeSelf != state)
                    soundWaveChunkList[i].main.gameObject.SetActive(state);
            }
        }
    }
    #endregion

    // This pregenerates audio tacks soundwaves. I was hoping that i can do something like Mathf.Lerp and overall
    // get performances due to not using unecesserry math or raycasting tricks
    private IEnumerator GenerateAudioData()
    {
        float[] samples = null;

        try
        {
            // Interleaved buffer of samples per channel times channels; if it is too large to
            // allocate, error is set, which PostInitialize reports.
            samples = new float[Level.GetInstance().source.clip.samples * Level.GetInstance().source.clip.channels];
        }
        catch (OutOfMemoryException)
        {
            initializeState = InitializeState.error;
            yield break;
        }
        yield return null;

        Level.GetInstance().source.clip.GetData(samples, 0);
        yield return null;

        int index = 0;
        // tempSamples keeps the full length, but only the first samples-per-channel entries get
        // filled, one per frame, and those are all the bar loop reads.
        float[] tempSamples = new float[samples.Length];
        for (int i = 0; i < samples.Length; ++i)
        {
            // Keeps the last channel's samples: odd-index ones for stereo data, every one for mono.
            if (i % Level.GetInstance().source.clip.channels != Level.GetInstance().source.clip.channels - 1)
                continue;

            tempSamples[index] = samples[i];
            ++index;
        }

        samples = tempSamples;
        yield return null;

        // Samples between bars: 44100 Hz at 120 bpm with 40 bars per beat gives 44100 / (2 * 40) =
        // 551.25, so a bar is taken every 551.25 samples.
        float sampleTick = Level.GetInstance().source.clip.frequency / (((float)initData.beatPerMinute / 60) * audioWaveCountPerBeat);
        // Bar width: 1.4 / 40 = 0.035, so one beat of bars spans exactly one
        // beatLengthInWorldSpace, like the beat grid.
        float barSpacing = beatLengthInWorldSpace / audioWaveCountPerBeat;

        List<Transform> soundChunk = new List<Transform>();
        int countReturnTick = 0;

        // i is a float position in the one-channel data, truncated when it is used as an index.
        for (float i = 0; i < Level.GetInstance().source.clip.samples; i += sampleTick)
        {
            soundList.Add(Instantiate(audioWaveformPrefab));
            soundList[soundList.Count - 1].gameObject.SetActive(true);
            soundList[soundList.Count - 1].SetParent(audioWaveformPrefabHolder);
            soundList[soundList.Count - 1].localPosition = new Vector3(barSpacing * (soundList.Count - 1), 0f, 0f);

            Vector3 scale = soundList[soundList.Count - 1].localScale;
            // Bar height is the sample's absolute amplitude, kept at 0.01 or more so quiet spots
            // still have a visible bar.
            scale.y = Mathf.Abs(samples[(int)i]);
            if (scale.y < 0.01f) scale.y = 0.01f;
            soundList[soundList.Count - 1].localScale = scale;

            soundChunk.Add(soundList[soundList.Count - 1]);
            // Every soundWaveChunkSize bars form a chunk; any bars left over form a last, shorter
            // chunk after the loop.
            if (soundChunk.Count >= soundWaveChunkSize)
            {
                soundWaveChunkList.Add(new SoundWaveChunk(soundChunk.ToArray()));
                soundChunk.Clear();
            }

            countReturnTick++;
            if (countReturnTick >= 100)
            {
                countReturnTick = 0;
                yield return null;
            }
        }

        if (soundChunk.Count > 0)
        {
            soundWaveChunkList.Add(new SoundWaveChunk(soundChunk.ToArray()));
            soundChunk.Clear();
        }

        countReturnTick = 0;

        // Whole beats in the clip, truncated: 120 bpm over 181.3 s gives 362.
        int beatCount = (int)((initData.beatPerMinute / 60f) * Level.GetInstance().source.clip.length);
        for (int i = 0; i < beatCount; ++i)
        {
            Transform t = Instantiate(beatVisualPrefab);
            t.SetParent(beatVisualPrefabHolder);
            t.position = new Vector3(beatLengthInWorldSpace * i, 0f, 0f);
            // Each beat has four quarter-beat slot children; at 120 bpm beat 3 gets 1.5, 1.62,
            // 1.75 and 1.88 s after half-to-even rounding.
            SetBeatTimeToChilds(t.GetChild(0), RoundFloat(BeatToTime(i, initData.beatPerMinute), 2));
            SetBeatTimeToChilds(t.GetChild(1), RoundFloat(BeatToTime(i + 0.25f, initData.beatPerMinute), 2));
            SetBeatTimeToChilds(t.GetChild(2), RoundFloat(BeatToTime(i + 0.5f, initData.beatPerMinute), 2));
            SetBeatTimeToChilds(t.GetChild(3), RoundFloat(BeatToTime(i + 0.75f, initData.beatPerMinute), 2));
            beatList.Add(t);

            countReturnTick++;
            if (countReturnTick >= 20)
            {
                countReturnTick = 0;
                yield return null;
            }
        }

        initializeState = InitializeState.generated;

        yield return null;
    }

    /// <summary>
    /// Turns a time into the slot at or before it and presses the button of the given colour there.
    /// Callers subtract OffsetWithHalfToTime, which removes the grid offset and adds half a slot,
    /// so a key press lands on the nearest quarter beat rather than the previous one.
    /// </summary>
    private void AddPointQuick(NodeButton.NodeColor color, float audioTime)
    {
        // FindIndex gives the first beat past the time, so minus one is the beat holding it; no
        // match means the last beat holds it, and a first-beat match gives -1.
        int index = beatList.FindIndex(x => x.GetChild(0).GetChild(0).GetComponent<NodeButton>().GetNodeBeatTime() > audioTime);
        index = (index == -1 ? beatList.Count : index) - 1;

        if (index == -1)
        {
            Debug.LogError("wtf_index-1");
            return;
        }

        if (index < 0 || index >= beatList.Count)
        {
            Debug.LogError("wtf_index-" + index);
            return;
        }

        Transform beat = beatList[index];

        // Picks the latest of the four slots not after audioTime; since maxBeatTime starts at 0, a
        // slot at time 0 never wins and is reached only through the fallback to slot 0 below.
        float maxBeatTime = 0;
        int sideToChange = -1;
        for (int i = 0; i < 4; i++)
        {
            if (beat.GetChild(i).GetChild(0).GetComponent<NodeButton>().GetNodeBeatTime() <= audioTime)
            {
                if (beat.GetChild(i).GetChild(0).GetComponent<NodeButton>().GetNodeBeatTime() > maxBeatTime)
                {
                    maxBeatTime = beat.GetChild(i).GetChild(0).GetComponent<NodeButton>().GetNodeBeatTime();
                    sideToChange = i;
                }
            }
        }

        if (sideToChange == -1)
        {
            sideToChange = 0;
            Debug.LogError("wtf");
        }

        quickNoteAdd = true;
        // Child order under a slot follows NodeColor, so (int)color picks the matching button.
        beat.GetChild(sideToChange).GetChild((int)color).GetComponent<NodeButton>().Add(this);
        quickNoteAdd = false;
    }
    #region Private methods

    private void StopAudio()
    {
        // Records that a later StartAudio should resume rather than restart.
        audioPaused = true;
        Level.GetInstance().source.Pause();
    }

    private void StartAudio()
    {
        if (audioPaused)
        {
            Level.GetInstance().source.UnPause();
            // Play is called when UnPause leaves nothing playing.
            if (!Level.GetInstance().source.isPlaying)
                Level.GetInstance().source.Play();
        }
        else
        {
            Level.GetInstance().source.Play();
        }
    }

    private void SetBeatTimeToChilds(Transform parent, float time)
    {
        // Writes the time into each NodeButton among the slot's direct children; children without
        // one are skipped.
        for (int i = 0; i < parent.childCount; ++i)
        {
            NodeButton nb = parent.GetChild(i).GetComponent<NodeButton>();

            if (nb == null)
                continue;

            nb.SetNodeBeatTime(time);
        }
    }

    // It makes sense. I promise. Maybe.
    private void ShowEnsurePanel(string text, Action accept, Action decline)
    {
        // Pauses playback first; the new callbacks replace any earlier pair and are run by
        // EnsurePanelAccept or EnsurePanelDecline.
        StopAudio();
        ensurePanelAcceptCallback = accept;
        ensurePanelDeclineCallback = decline;

        uiEnsurePanel.GetChild(0).GetChild(0).GetComponent<Text>().text = text;
        uiEnsurePanel.gameObject.SetActive(true);
    }

    private void UpdateOffsetValue()
    {
        // oh. it isn't breathtaking
        offsetToTimeCalculated = RoundFloat(BeatToTime(Level.GetInstance().beatOffset / beatLengthInWorldSpace, initData.beatPerMinute), 2);
        // Example at 120 bpm with beatOffset 0.7: the offset time is 0.7 / 1.4 = 0.5 beat = 0.25
        // s, while the half version first subtracts 1.4 / 8, half a quarter-beat slot, giving
        // 0.375 beat = 0.1875 s, rounded to 0.19 s.
        offsetWithHalfToTimeCalculated = RoundFloat(BeatToTime((Level.GetInstance().beatOffset - (beatLengthInWorldSpace / 8f)) / beatLengthInWorldSpace, initData.beatPerMinute), 2);

        uiAudioBeatOffset.text = RoundFloatToString(Level.GetInstance().beatOffset, 2);
        // The grid shifts by beatOffset in world units, the same amount the cached times account
        // for.
        beatVisualPrefabHolder.localPosition = new Vector3(Level.GetInstance().beatOffset, 0f, 0f);
    }

    private void PreInitialize()
    {
        initializeState = InitializeState.loading;
        // Update takes over from here by polling Level.IsReady while the state is loading.
        Level.GetInstance().Initialize(initData.musicName, initData.musicId, initData.originalTrack, initData.pathOverride);
    }

    /// <summary>
    /// Sets per-track values, waits for GenerateAudioData, then wires up the scrollbar and
    /// optionally loads notes. On error it sets the state to initialized and shows a warning whose
    /// callback returns to the menu.
    /// </summary>
    private IEnumerator PostInitialize()
    {
        instance.soundWaveChunkSize = instance.audioWaveCountPerBeat;
        instance.pathToFolder = "Music/" + initData.musicName + "/";
        instance.beatTime = 60f / initData.beatPerMinute;

        StartCoroutine("GenerateAudioData");

        while (initializeState != InitializeState.generated)
        {
            if (initializeState == InitializeState.error)
            {
                initializeState = InitializeState.initialized;
                Game.ShowWarning("Your audio file is too big to edit! Game will now return back to main menu.", () =>
                {
                    LoadingLevelScreen.Show(string.Empty, string.Empty, LoadingLevelScreen.LevelType.Menu, null, null);
                });
                yield break;
            }
            yield return null;
        }
        instance.UpdateOffsetValue();

        EventTrigger scrollbarEventTrigger = instance.uiAudioTimeScrollbar.gameObject.AddComponent<EventTrigger>();

        // Down
        EventTrigger.Entry eventPointerDown = new EventTrigger.Entry();
        eventPointerDown.eventID = EventTriggerType.PointerDown;
        // Holding the scrollbar allows ChangeAudioTime and pauses playback, remembering whether
        // audio was playing.
        eventPointerDown.callback.AddListener((triggerData) =>
        {
            instance.allowAudioTimeChange = true;
            instance.isAudioPlayingBeforeScroll = Level.GetInstance().source.isPlaying;
            instance.StopAudio();
        });
        scrollbarEventTrigger.triggers.Add(eventPointerDown);

        // Up
        EventTrigger.Entry eventPointerUp = new EventTrigger.Entry();
        eventPointerUp.eventID = EventTriggerType.PointerUp;
        // Releasing stops seeking, and playback resumes only if audio was playing before the drag.
        eventPointerUp.callback.AddListener((triggerData) =>
        {
            instance.allowAudioTimeChange = false;
            if (isAudioPlayingBeforeScroll)
            {
                instance.StartAudio();
            }
        });
        scrollbarEventTrigger.triggers.Add(eventPointerUp);

        // One scrollbar step per whole second of audio.
        instance.uiAudioTimeScrollbar.numberOfSteps = (int)Level.GetInstance().source.clip.length;
        instance.uiAudioBeatOffset.text = RoundFloatToString(Level.GetInstance().beatOffset, 2);

        yield return null;

        // LoadTrack runs on as its own coroutine, and the state turns initialized without waiting
        // for it.
        if (initData.loadTrack)
        {
            StartCoroutine("LoadTrack");
        }
        initializeState = InitializeState.initialized;
        yield return null;
    }
    #endregion
}
