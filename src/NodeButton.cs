/*
 * One clickable grid slot for a single colour at a quarter-beat time that LevelEditor sets.
 * Clicking toggles its note in Level's point list through the editor, and child 0 is the marker
 * shown while the slot is active.
 */
using UnityEngine;
using UnityEngine.UI;

public class NodeButton : MonoBehaviour
{
    public enum NodeColor
    {
        red,
        blue,
        green,
        yellow
    }

    public NodeColor color;

    private bool isNodeActive;
    private float beatTime;

    public void SetNodeBeatTime(float time)
    {
        beatTime = time;
    }

    public void OnMouseDown()
    {
        if (!isNodeActive)
        {
            Add(FindObjectOfType<LevelEditor>());
        }
        else
        {
            Clear(FindObjectOfType<LevelEditor>());
        }
    }

    public void Add(LevelEditor editor)
    {
        // When the slot time is taken, the button only lights up if the stored note has this
        // colour; that is how LoadTrack relights saved notes without adding them again.
        if (!LevelEditor.CanAddPoint(this))
        {
            if (LevelEditor.ShouldBeActive(this))
            {
                isNodeActive = true;
                transform.GetChild(0).gameObject.SetActive(true);
            }
            return;
        }

        isNodeActive = true;
        transform.GetChild(0).gameObject.SetActive(true);

        FindObjectOfType<LevelEditor>().AddPoint(new Level.NodePoint(beatTime, color));
    }

    public void Clear(LevelEditor editor)
    {
        isNodeActive = false;
        transform.GetChild(0).gameObject.SetActive(false);

        Level.NodePoint p = new Level.NodePoint(beatTime, color);
        editor.RemovePoint(p);
    }

    public float GetNodeBeatTime()
    {
        return beatTime;
    }
}
