/*
 * Keeps a panel visible while any caller-supplied key is pending: Show adds a key and shows the
 * panel, Complete or Interrupt remove keys, and the panel hides once the list is empty.
 */
using System.Collections.Generic;

using UnityEngine;

public class WaitingScreen : MonoBehaviour
{
    public Transform panel;

    private static WaitingScreen instance;

    List<string> keysToComplete = new List<string>();

    public static void Show(string key)
    {
        instance.keysToComplete.Add(key);

        if (!instance.panel.gameObject.activeSelf)
            instance.panel.gameObject.SetActive(true);
    }

    public static void Complete(string key)
    {
        // Remove drops one occurrence, so a key shown twice needs two Completes.
        instance.keysToComplete.Remove(key);

        instance.CheckToHide();
    }

    public static void Interrupt(string key)
    {
        // Matching is by substring, so Interrupt("load") also removes "preload".
        instance.keysToComplete.RemoveAll(x => x.Contains(key));

        instance.CheckToHide();
    }

    private void Awake()
    {
        if (instance != null)
            DestroyImmediate(gameObject);
        else
        {
            instance = this;
        }
    }

    private void CheckToHide()
    {
        if (keysToComplete.Count <= 0)
            panel.gameObject.SetActive(false);
    }
}
