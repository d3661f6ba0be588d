/*
 * Loads an audio clip from a path with the WWW API, waits frame by frame first for the download
 * and then for the clip's data to load, and plays it on the assigned source.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class TestMove : MonoBehaviour
{
    public string trackName = "";
    public bool originalTrack = false;

    public Text text;
    public AudioSource source;

    void Start()
    {
    }

    #region Private methods

    private IEnumerator LoadFromFile(string path)
    {
        WWW request = new WWW(path);

        while (!request.isDone)
        {
            yield return new WaitForEndOfFrame();
        }

        AudioClip audioTrack = request.GetAudioClip(false);

        while (audioTrack.loadState == AudioDataLoadState.Loading)
        {
            yield return new WaitForEndOfFrame();
        }

        source.clip = audioTrack;
        source.Play();
    }
    #endregion
}
