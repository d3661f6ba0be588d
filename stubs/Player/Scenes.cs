// Stand-in for the game's Unity scenes (not the scene files): builds scenes 0 Menu, 1 Music and
// 2 LevelEditor in code, with the objects, fields, child order and button handlers the scripts use.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

static class Scenes
{
    internal static string server;

    // The bundled songs in Resources/Music, each with its id.
    static readonly MusicList.LocalMusicFile[] bundledSongs = { new MusicList.LocalMusicFile { name = "Sunrise", id = 0 } };

    static GameObject Node(string name, Transform parent = null, bool active = true)
    {
        // Unity's GameObject constructors take a name and optional component types, not a bool.
        var go = new GameObject(name, true);
        if (parent != null) go.transform.SetParent(parent);
        go.SetActive(active);
        return go;
    }

    static T Add<T>(string name, Transform parent, bool active = true) where T : Component
    {
        return Node(name, parent, active).AddComponent<T>();
    }

    static Text Label(string name, Transform parent, string text = "")
    {
        Text label = Add<Text>(name, parent);
        label.text = text;
        return label;
    }

    // Each button is named after the handler its onClick calls.
    static Button Click(string handler, Transform parent, UnityAction onClick = null)
    {
        Button button = Add<Button>(handler, parent);
        if (onClick != null) button.onClick.AddListener(onClick);
        return button;
    }

    static Image Fill(string name, Transform parent, Color color)
    {
        Image image = Add<Image>(name, parent);
        image.color = color;
        return image;
    }

    static Transform Panel(string name, Transform parent, bool active = true) { return Node(name, parent, active).transform; }

    static Color Rgb(float r, float g, float b) { return new Color(r, g, b, 1f); }

    internal static void Menu()
    {
        GameObject root = Node("Game");
        Game game = root.AddComponent<Game>();
        Network network = root.AddComponent<Network>();
        network.serverAddress = server;
        WaitingScreen waiting = root.AddComponent<WaitingScreen>();
        ProgressBar progress = root.AddComponent<ProgressBar>();
        DecisionMenu decision = root.AddComponent<DecisionMenu>();
        Transform overlay = Panel("OverlayCanvas", root.transform);

        game.uiWarningHolder = Panel("WarningHolder", overlay, false);
        Transform warning = Panel("Panel", game.uiWarningHolder);
        Label("Message", warning);
        Click("ClickOnWarningAccept", warning, game.ClickOnWarningAccept);

        waiting.panel = Panel("WaitingPanel", overlay, false);
        Label("Text", waiting.panel, "Please wait...");

        progress.progressBarHolder = Panel("ProgressHolder", overlay, false);
        Transform bar = Panel("Panel", progress.progressBarHolder);
        Label("Caption", bar);
        Fill("Fill", Fill("Background", bar, Rgb(0.2f, 0.2f, 0.2f)).transform, Rgb(0.3f, 0.8f, 0.3f));

        decision.decisionMenuHolder = Panel("DecisionHolder", overlay, false);
        Transform question = Panel("Panel", decision.decisionMenuHolder);
        Label("Question", question);
        Click("ClickButtonOnAccept", question, decision.ClickButtonOnAccept);
        Click("ClickButtonOnDecline", question, decision.ClickButtonOnDecline);

        GameObject loadingRoot = Node("LoadingLevelScreen");
        LoadingLevelScreen loading = loadingRoot.AddComponent<LoadingLevelScreen>();
        loading.animator = loadingRoot.AddComponent<Animator>();
        loading.animator.stateParameter = "show";
        loading.animator.stateBehaviours.Add(new LoadingLevelScreenStateMachine());
        Transform canvas = Panel("Canvas", loadingRoot.transform, false);
        loading.animator.stateObject = canvas.gameObject;
        Transform loadingPanel = Panel("Panel", canvas);
        loading.uiSongName = Label("uiSongName", loadingPanel);
        loading.uiCreatedByText = Label("uiCreatedByText", loadingPanel, "Created by").transform;
        loading.uiAuthorName = Label("uiAuthorName", loadingPanel);
        loading.starParticles = Panel("Stars", canvas);

        GameObject manager = Node("MenuManager");
        MainMenu mainMenu = manager.AddComponent<MainMenu>();
        MusicList musicList = manager.AddComponent<MusicList>();
        MusicEditorList editorList = manager.AddComponent<MusicEditorList>();
        Purchaser purchaser = manager.AddComponent<Purchaser>();
        Node("Main Camera").AddComponent<Camera>();

        Transform menu = Panel("MenuCanvas", null);
        mainMenu.mainMenuHolder = Panel("MainMenuHolder", menu);
        Click("ClickOnMusicListButton", mainMenu.mainMenuHolder, mainMenu.ClickOnMusicListButton);
        Click("ClickOnMusicEditorListButton", mainMenu.mainMenuHolder, mainMenu.ClickOnMusicEditorListButton);
        Click("ClickOnRemoveADsButton", mainMenu.mainMenuHolder, mainMenu.ClickOnRemoveADsButton);
        Click("RestorePurchases", mainMenu.mainMenuHolder, purchaser.RestorePurchases);
        Click("ClickOnExitButton", mainMenu.mainMenuHolder, mainMenu.ClickOnExitButton);
        mainMenu.uiNetworkConnection = Click("ClickOnNetworkConnection", mainMenu.mainMenuHolder, mainMenu.ClickOnNetworkConnection);

        // The online and offline music list.
        mainMenu.musicListHolder = Panel("MusicListHolder", menu, false);
        Click("ClickOnBackToMenuButton", mainMenu.musicListHolder, mainMenu.ClickOnBackToMenuButton);
        musicList.uiSortDropdown = Add<Dropdown>("uiSortDropdown", mainMenu.musicListHolder);
        musicList.uiSortDropdown.onValueChanged.AddListener(musicList.ClickOnSortDropdown);
        musicList.musicPrefabHolder = Panel("Content", Panel("Viewport", Panel("ScrollRect", mainMenu.musicListHolder)));
        musicList.scoreColors = new[] { Rgb(0.9f, 0.2f, 0.2f), Rgb(0.9f, 0.8f, 0.2f), Rgb(0.2f, 0.8f, 0.2f) };
        musicList.highscorePlayerSelectColor = Rgb(0.3f, 0.5f, 1f);
        musicList.currentSortType = MusicList.SortType.original;
        musicList.localMusicList = new List<MusicList.LocalMusicFile>(bundledSongs);

        musicList.uiMusicInfo = Panel("uiMusicInfo", mainMenu.musicListHolder, false);
        Transform info = Panel("Panel", musicList.uiMusicInfo);
        Label("Name", info);
        Fill("Fill", Panel("Bar", Fill("ScoreBackground", info, Rgb(0.2f, 0.2f, 0.2f)).transform), Rgb(1f, 1f, 1f));
        Label("RateCount", info);
        Label("Plays", info);
        Label("Creator", info);
        Click("ClickOnMusicPlayButton", info, musicList.ClickOnMusicPlayButton);
        Label("Description", info);
        Click("ClickOnURLButton", info, musicList.ClickOnURLButton);
        Click("ClickOnMusicReturnButton", info, musicList.ClickOnMusicReturnButton);
        Click("ClickOnShowHighscore", info, musicList.ClickOnShowHighscore);

        musicList.highscoreHolder = Panel("highscoreHolder", mainMenu.musicListHolder, false);
        Click("ClickOnHideHighscore", musicList.highscoreHolder, musicList.ClickOnHideHighscore);
        musicList.highscorePrefabHolder = Panel("Content", Panel("ScrollRect", musicList.highscoreHolder));
        musicList.highscoreUserPrefab = Panel("UserRow", musicList.highscoreHolder);
        foreach (string column in new[] { "Rank", "Name", "Score" })
            Label(column, musicList.highscoreUserPrefab);

        musicList.musicPrefab = Panel("MusicButton", null, false);
        Label("Name", musicList.musicPrefab);
        Label("Plays", musicList.musicPrefab);
        Fill("Fill", Panel("Bar", Fill("ScoreBackground", musicList.musicPrefab, Rgb(0.2f, 0.2f, 0.2f)).transform), Rgb(1f, 1f, 1f));
        Button select = Click("ClickOnMusicButton", musicList.musicPrefab);
        Label("Downloaded", select.transform, "downloaded");
        Label("NotDownloaded", select.transform, "not downloaded");
        Click("ClickOnMusicRemoveButton", musicList.musicPrefab);

        musicList.highscorePrefab = Fill("HighscoreRow", null, Rgb(0.1f, 0.1f, 0.1f)).transform;
        musicList.highscorePrefab.gameObject.SetActive(false);
        foreach (string column in new[] { "Rank", "Name", "Score" })
            Label(column, musicList.highscorePrefab);

        // The editor's list of the phone's mp3 files.
        mainMenu.musicEditorListHolder = Panel("EditorListHolder", menu, false);
        Click("ClickOnBackToMenuButton", mainMenu.musicEditorListHolder, mainMenu.ClickOnBackToMenuButton);
        editorList.uiSortDropdown = Add<Dropdown>("uiSortDropdown", mainMenu.musicEditorListHolder);
        editorList.uiSortDropdown.onValueChanged.AddListener(editorList.ClickOnSortDropdown);
        editorList.musicPrefabHolder = Panel("Content", Panel("Viewport", Panel("ScrollRect", mainMenu.musicEditorListHolder)));
        editorList.currentSortType = MusicList.SortType.name;
        editorList.uiMusicInfo = Panel("uiMusicInfo", mainMenu.musicEditorListHolder, false);
        Label("Name", editorList.uiMusicInfo);
        editorList.uiBPMInputField = Add<InputField>("uiBPMInputField", editorList.uiMusicInfo);
        editorList.uiDescriptionInputField = Add<InputField>("uiDescriptionInputField", editorList.uiMusicInfo);
        editorList.uiUrlInputField = Add<InputField>("uiUrlInputField", editorList.uiMusicInfo);
        Click("ClickOnMusicLevelEditorButton", editorList.uiMusicInfo, editorList.ClickOnMusicLevelEditorButton);
        Click("ClickOnPublishButton", editorList.uiMusicInfo, editorList.ClickOnPublishButton);
        Click("ClickOnMusicReturnButton", editorList.uiMusicInfo, editorList.ClickOnMusicReturnButton);
        editorList.musicPrefab = Panel("EditorMusicButton", null, false);
        Label("Name", editorList.musicPrefab);
        Click("ClickOnMusicButton", editorList.musicPrefab);

        mainMenu.uiUserNameHolder = Panel("uiUserNameHolder", menu, false);
        mainMenu.uiUserNameInputField = Add<InputField>("uiUserNameInputField", mainMenu.uiUserNameHolder);
        Click("ClickOnUserNameAcceptButton", mainMenu.uiUserNameHolder, mainMenu.ClickOnUserNameAcceptButton);
    }


    // Node colours in NodeColor order: red, blue, green, yellow.
    static Color32[] NodeColors()
    {
        return new[] { new Color32(230, 60, 60, 255), new Color32(60, 110, 230, 255), new Color32(60, 200, 90, 255), new Color32(240, 210, 60, 255) };
    }

    // The note template, the core and the level with its audio source, shared by scenes 1 and 2.
    static Level LevelObjects()
    {
        Node("Main Camera").AddComponent<Camera>();
        GameObject levelObject = Node("Level");
        Level level = levelObject.AddComponent<Level>();
        level.source = levelObject.AddComponent<AudioSource>();
        level.nodePointColors = NodeColors();
        level.nodePointVisualSpawnDistance = 0.8f;
        level.nodePointVisualSpeed = 1f;
        level.nodePointCentralCore = Add<SpriteRenderer>("Core", null).transform;
        GameObject note = Node("NodePoint", null, false);
        note.AddComponent<SpriteRenderer>();
        level.nodePointVisualPrefab = note.AddComponent<NodePointVisual>();
        return level;
    }

    internal static void Music()
    {
        Level level = LevelObjects();
        level.shieldImage = Add<SpriteRenderer>("Shield", level.nodePointCentralCore);
        level.shieldObject = level.shieldImage.transform;
        Node("CorePreShield", level.nodePointCentralCore);

        ParticleSystem particle = Add<ParticleSystem>("BeatParticle", null, false);
        // Unity's ParticleSystem has no SetGradient method; colours over a particle's lifetime are
        // set through its colorOverLifetime module.
        particle.SetGradient(new[] { new GradientColorKey(Rgb(1, 1, 1), 0f), new GradientColorKey(Rgb(1, 1, 1), 1f) },
                             new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        level.beatParticle = particle.transform;

        Transform hud = Panel("HudCanvas", null);
        VirtualJoystick stick = Add<Image>("Joystick", hud).gameObject.AddComponent<VirtualJoystick>();
        var stickRect = (RectTransform)stick.transform;
        stickRect.sizeDelta = new Vector2(300f, 300f);
        stickRect.position = new Vector3(1920f, 0f, 0f);
        level.joystickImage = Add<Image>("Knob", stick.transform);
        level.uiComboText = Label("uiComboText", hud);
        level.uiComboMultiplierText = Label("uiComboMultiplierText", hud);
        level.uiComboMultiplierFill = Fill("uiComboMultiplierFill", hud, Rgb(1, 1, 1));
        level.uiTimeText = Label("uiTimeText", hud);
        Click("OnClickReturnToMenu", hud, level.OnClickReturnToMenu);

        level.uiFinishLevelHolder = Panel("uiFinishLevelHolder", hud, false);
        Transform finish = level.uiFinishLevelHolder;
        level.uiFinishLevelTrackName = Label("uiFinishLevelTrackName", finish);
        level.uiFinishLevelHits = Label("uiFinishLevelHits", finish);
        level.uiFinishLevelRank = Label("uiFinishLevelRank", finish);
        level.uiFinishLevelScore = Label("uiFinishLevelScore", finish);
        level.uiFinishScoreView = Fill("Fill", Fill("RateBackground", finish, Rgb(0.2f, 0.2f, 0.2f)).transform, Rgb(1f, 0.85f, 0.2f)).transform;
        for (int star = 1; star <= 5; star++)
        {
            float rating = star / 5f;
            Click("OnClickScoreChange", finish, () => level.OnClickScoreChange(rating));
        }
        level.uiRateButton = Click("OnClickRateMusicButton", finish, level.OnClickRateMusicButton);
        Click("OnClickLevelFinishUpRate", finish, level.OnClickLevelFinishUpRate);
        Click("OnClickLevelFinishDownRate", finish, level.OnClickLevelFinishDownRate);
        Click("OnClickLevelFinishNext", finish, level.OnClickLevelFinishNext);
    }

    internal static void LevelEditor()
    {
        global::LevelEditor editor = Node("LevelEditor").AddComponent<global::LevelEditor>();
        editor.audioWaveCountPerBeat = 40;
        LevelObjects();

        editor.audioTrackParent = Panel("AudioTrack", null);
        editor.audioWaveformPrefabHolder = Panel("WaveHolder", editor.audioTrackParent);
        editor.beatVisualPrefabHolder = Panel("BeatHolder", editor.audioTrackParent);
        editor.audioWaveformPrefab = Add<SpriteRenderer>("WaveBar", null, false).transform;
        editor.audioWaveformPrefab.localScale = new Vector3(0.035f, 1f, 1f);

        // A beat holds four quarters, each with one grid button per colour in NodeColor order.
        editor.beatVisualPrefab = Panel("Beat", null, false);
        for (int quarter = 0; quarter < 4; quarter++)
        {
            Transform quarterObject = Panel("Quarter" + quarter, editor.beatVisualPrefab);
            quarterObject.localPosition = new Vector3(0.35f * quarter, 0f, 0f);
            for (int color = 0; color < 4; color++)
            {
                NodeButton button = Add<NodeButton>(((NodeButton.NodeColor)color).ToString(), quarterObject);
                button.color = (NodeButton.NodeColor)color;
                button.gameObject.AddComponent<SpriteRenderer>();
                Add<SpriteRenderer>("Mark", button.transform, false);
            }
        }

        Transform canvas = Panel("EditorCanvas", null);
        editor.uiAudioTime = Add<InputField>("uiAudioTime", canvas);
        editor.uiAudioBeatOffset = Add<InputField>("uiAudioBeatOffset", canvas);
        editor.uiAudioTimeScrollbar = Add<Scrollbar>("uiAudioTimeScrollbar", canvas);
        editor.uiAudioTimeScrollbar.onValueChanged.AddListener(editor.ChangeAudioTime);
        Click("PausePlayAudio", canvas, editor.PausePlayAudio);
        Click("ChangeAudioTimeBackward", canvas, editor.ChangeAudioTimeBackward);
        Click("ChangeAudioTimeForward", canvas, editor.ChangeAudioTimeForward);
        Click("ChangeAudioOffsetBackward", canvas, editor.ChangeAudioOffsetBackward);
        Click("ChangeAudioOffsetForward", canvas, editor.ChangeAudioOffsetForward);
        for (int color = 0; color < 4; color++)
        {
            int colorId = color;
            Click("AddPointQuickButton", canvas, () => editor.AddPointQuickButton(colorId));
        }
        Click("SaveTrack", canvas, editor.SaveTrack);
        Click("ClearPointsButton", canvas, editor.ClearPointsButton);
        Click("ExitButton", canvas, editor.ExitButton);

        editor.uiEnsurePanel = Panel("uiEnsurePanel", canvas, false);
        Transform ensure = Panel("Panel", editor.uiEnsurePanel);
        Label("Question", ensure);
        Click("EnsurePanelAccept", ensure, editor.EnsurePanelAccept);
        Click("EnsurePanelDecline", ensure, editor.EnsurePanelDecline);
    }
}
