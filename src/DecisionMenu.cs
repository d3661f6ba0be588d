/*
 * Shows one shared yes/no panel with a message, then runs the accept or decline callback for
 * whichever button is clicked. The static methods reach the single scene object that Awake stored,
 * so that object must exist before Show is called.
 */
using UnityEngine;
using UnityEngine.UI;

public class DecisionMenu : MonoBehaviour
{
    public Transform decisionMenuHolder;

    private static DecisionMenu instance;

    private System.Action callbackOnAccept;
    private System.Action callbackOnDecline;

    public static void Show(string text, System.Action onAccept, System.Action onDecline)
    {
        instance.callbackOnAccept = onAccept;
        instance.callbackOnDecline = onDecline;

        instance.decisionMenuHolder.GetChild(0).GetChild(0).GetComponent<Text>().text = text;
        instance.decisionMenuHolder.gameObject.SetActive(true);
    }

    public static void Hide()
    {
        instance.decisionMenuHolder.gameObject.SetActive(false);
    }

    /// <summary>
    /// Hides before calling back, so the callback may open the menu again and it stays visible.
    /// </summary>
    public void ClickButtonOnAccept()
    {
        Hide();
        if (callbackOnAccept != null)
            callbackOnAccept();
    }

    public void ClickButtonOnDecline()
    {
        Hide();
        if (callbackOnDecline != null)
            callbackOnDecline();
    }

    #region Monobehaviour

    private void Awake()
    {
        // A later copy destroys itself, and the first one stays as the shared instance.
        if (instance != null)
        {
            DestroyImmediate(gameObject);
            return;
        }
        instance = this;
    }
    #endregion
}
