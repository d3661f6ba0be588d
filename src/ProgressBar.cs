/*
 * Runs a modal progress display: Show stores one or more step coroutines with labels and restarts
 * ProgressOnUpdate, which shows the holder and runs each step in order after a 0.25-second pause.
 * It then waits for ReturnValue to choose the finish or failure callback before hiding.
 * UpdateProgress moves the fill on its own, and every static entry point relies on the single
 * instance set in Awake.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using System;

public class ProgressBar : MonoBehaviour
{
    private static ProgressBar instance;

    public Transform progressBarHolder;

    IEnumerator[] callbackOnUpdate;
    string[] textPerCallbackOnUpdate;

    Action callbackOnFinish;
    Action callbackOnFailed;

    bool isFinished;
    bool returnValue;

    public static void Show(string text, IEnumerator onUpdate, Action onFinish, Action onFailed)
    {
        // Setting the fill's x scale to 0 empties the bar before the new run begins.
        instance.progressBarHolder.GetChild(0).GetChild(1).GetChild(0).localScale = new Vector3(0, 1, 1);

        instance.textPerCallbackOnUpdate = new string[1];
        instance.callbackOnUpdate = new IEnumerator[1];

        instance.textPerCallbackOnUpdate[0] = text;
        instance.callbackOnUpdate[0] = onUpdate;

        instance.callbackOnFinish = onFinish;
        instance.callbackOnFailed = onFailed;

        // Stopping by name before starting means a second Show cancels the sequence already
        // running, so its callbacks never fire.
        instance.StopCoroutine("ProgressOnUpdate");
        instance.StartCoroutine("ProgressOnUpdate");
    }

    public static void Show(string[] texts, IEnumerator[] onUpdates, Action onFinish, Action onFailed)
    {
        instance.progressBarHolder.GetChild(0).GetChild(1).GetChild(0).localScale = new Vector3(0, 1, 1);

        instance.textPerCallbackOnUpdate = texts;
        instance.callbackOnUpdate = onUpdates;

        instance.callbackOnFinish = onFinish;
        instance.callbackOnFailed = onFailed;

        instance.StopCoroutine("ProgressOnUpdate");
        instance.StartCoroutine("ProgressOnUpdate");
    }
    
    public static void ShowDummy(string text)
    {
        instance.progressBarHolder.GetChild(0).GetChild(1).GetChild(0).localScale = new Vector3(0, 1, 1);
        instance.progressBarHolder.GetChild(0).GetChild(0).GetComponent<Text>().text = text;
        instance.progressBarHolder.gameObject.SetActive(true);
    }

    public static void UpdateProgress(float value)
    {
        // Clamping keeps the fill inside the bar: 1.4 gives scale 1 and -0.2 gives 0.
        instance.progressBarHolder.GetChild(0).GetChild(1).GetChild(0).localScale = new Vector3(Mathf.Clamp01(value), 1, 1);
    }

    public static void Hide()
    {
        instance.progressBarHolder.gameObject.SetActive(false);
    }

    private void Awake()
    {
        // A later copy destroys itself so the static methods keep using the first instance.
        if (instance != null)
            DestroyImmediate(gameObject);
        else
            instance = this;
    }

    private IEnumerator ProgressOnUpdate()
    {
        progressBarHolder.gameObject.SetActive(true);

        for (int i = 0; i < callbackOnUpdate.Length; i++)
        {
            progressBarHolder.GetChild(0).GetChild(0).GetComponent<Text>().text = textPerCallbackOnUpdate[i];

            yield return new WaitForSeconds(0.25f);

            yield return StartCoroutine(callbackOnUpdate[i]);
        }

        // All steps are done here, and the bar stays up until ReturnValue sets isFinished, which
        // may already be true if it was called during the steps.
        while (!isFinished)
            yield return null;
        if (returnValue)
            callbackOnFinish();
        else
            callbackOnFailed();

        // Clearing the flag makes the next run wait for ReturnValue again.
        isFinished = false;
        Hide();
    }

    public static void ReturnValue(bool value)
    {
        instance.isFinished = true;
        instance.returnValue = value;
    }
}
