/*
 * Shows a loading panel while a scene loads in the background, and hides it once the new scene is
 * ready. Show fills in the song and author text, stores two callbacks and raises the animator's
 * "show" flag. ReadyToLevelLoad, started from the animator, begins an async scene load whose build
 * index is the LevelType value. The sceneLoaded handler marks the load as done and runs the onLoad
 * callback. LateUpdate then waits for the minimum time and for Level and LevelEditor to report
 * ready, after which Hide runs the onHide callback and lowers the flag. One instance survives
 * scene changes and is reached through static members.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LoadingLevelScreen : MonoBehaviour
{
    /// <summary>
    /// Each value is cast to int and used as the build index for SceneManager.LoadSceneAsync, so
    /// the numbers must stay in step with the scene order in the build.
    /// </summary>
    public enum LevelType
    {
        Menu = 0,
        Music = 1,
        LevelEditor = 2,
    }

    public Transform starParticles;
    public Animator animator;

    public Text uiSongName;
    public Text uiAuthorName;
    public Transform uiCreatedByText;

    /// <summary>
    /// Set by the first Awake; later copies destroy themselves.
    /// </summary>
    static LoadingLevelScreen instance;
    int requestLevelLoadIndex = -1;
    Action callbackOnHide;
    Action callbackOnLoad;

    bool isLevelLoaded;
    bool isLevelRequested;
    bool returningToMenu = false;

    float levelStartLoadingTime;

    static readonly float minimalLoadingTime = 1f;

    public static void Show(string songName, string authorName, LevelType levelType, Action onLoad, Action onHide) //do not load anything! only select scene index and show info panel
    {
        instance.starParticles.gameObject.SetActive(true);

        instance.requestLevelLoadIndex = (int)levelType;

        // Two empty names mean a return to the menu, which also skips the minimum display time in
        // LateUpdate.
        if (songName == string.Empty && authorName == string.Empty)
        {
            instance.uiSongName.text = "Returning to menu";
            instance.uiAuthorName.gameObject.SetActive(false);
            instance.uiCreatedByText.gameObject.SetActive(false);
            instance.returningToMenu = true;
        }
        else
        {
            instance.uiSongName.text = "- " + songName + " -";
            instance.uiAuthorName.text = "- " + authorName + " -";
            instance.uiAuthorName.gameObject.SetActive(true);
            instance.uiCreatedByText.gameObject.SetActive(true);
            instance.returningToMenu = false;
        }

        instance.callbackOnHide = onHide;
        instance.callbackOnLoad = onLoad;
        instance.animator.SetBool("show", true);

        if (levelType == LevelType.Music)
            UnityEngine.Analytics.Analytics.CustomEvent("loading music level");
        else if (levelType == LevelType.LevelEditor)
            UnityEngine.Analytics.Analytics.CustomEvent("loading level editor");
    }

    public static void Hide()
    {
        if (instance.callbackOnHide != null)
            instance.callbackOnHide();
        instance.starParticles.gameObject.SetActive(false);
        instance.animator.SetBool("show", false);
    }

    ////// LOAD LEVEL /////

    public static void ReadyToLevelLoad()
    {
        instance.levelStartLoadingTime = Time.time;
        instance.isLevelRequested = true;
        instance.StartCoroutine("LoadLevelAsynchronously");
    }

    private IEnumerator LoadLevelAsynchronously()
    {
        var async = SceneManager.LoadSceneAsync(instance.requestLevelLoadIndex);
        // Holding activation lets the load run without switching scenes, and Unity stops progress
        // at 0.9 until activation is allowed again.
        async.allowSceneActivation = false;

        while (async.progress < 0.9f)
        {
            yield return null;
        }

        async.allowSceneActivation = true;
        yield return null;
    }

    ///// UNITY

    void Awake()
    {
        if (instance != null)
        {
            DestroyImmediate(this.gameObject);
            return;
        }
        instance = this;

        DontDestroyOnLoad(gameObject);
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    void LateUpdate()
    {
        if (!isLevelLoaded)
            return;

        // If the load started at 10.0 s, the panel hides at 11.0 s at the earliest, or as soon as
        // the scene is ready when returning to the menu.
        float time = levelStartLoadingTime + minimalLoadingTime;
        if (returningToMenu)
            time = levelStartLoadingTime;

        if (Time.time >= time)
        {
            if (Level.GetInstance() == null || Level.IsReady())
            {
                if (LevelEditor.GetInstance() == null || LevelEditor.IsInitialized())
                {
                    isLevelLoaded = false;
                    Hide();
                }
            }
        }
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Scene loads not started through ReadyToLevelLoad, such as the first scene, leave the
        // panel and callbacks alone.
        if (!isLevelRequested)
            return;

        isLevelLoaded = true;
        isLevelRequested = false;

        if (callbackOnLoad != null)
            callbackOnLoad();
    }
}
