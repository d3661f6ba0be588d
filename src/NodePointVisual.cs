/*
 * Moves one note marker from a spawn point toward the central core so that it reaches the core at
 * the note's beat time. Init sets the colour and snaps the position, then LateUpdate eases it
 * along each frame. The marker is removed when audio time is before its travel window, and it
 * plays its beat effect when time reaches the note or when it hits a collider.
 */
using UnityEngine;

public class NodePointVisual : MonoBehaviour
{
    Level.NodePoint point;
    AudioSource source;

    public void Init(Level.NodePoint point, AudioSource source)
    {
        this.point = point;
        this.source = source;
        GetComponent<SpriteRenderer>().color = Level.GetInstance().GetNodePointColors()[(int)point.color];

        CalculatePosition(true);
    }

    public Level.NodePoint GetPoint()
    {
        return point;
    }

    #region Monobehaviour

    void LateUpdate()
    {
        CalculatePosition(false);
    }

    private void CalculatePosition(bool forcePosition)
    {
        // Travel time is spawn distance divided by speed: a distance of 6 at speed 3 takes 2 s.
        float duration = 1f / Level.GetInstance().nodePointVisualSpeed * Level.GetInstance().nodePointVisualSpawnDistance;
        // Progress is 0 when the note spawns and 1 at its beat time: a note at 10 s with 2 s of
        // travel is at 0.5 when audio time is 9 s.
        float progress = (Level.GetAudioTime() - (point.GetBeatTime() - duration)) / duration;

        // Progress is negative when audio time is before the travel window, for example after
        // seeking back.
        if (progress < 0f)
        {
            Level.GetInstance().RemoveVisualPoint(this);
            return;
        }

        Vector3 spawnPosition = Vector3.zero;

        switch (point.color)
        {
            case NodeButton.NodeColor.blue: spawnPosition = new Vector3(Level.GetInstance().nodePointVisualSpawnDistance, 0f, 0f); break; // +x
            case NodeButton.NodeColor.red: spawnPosition = new Vector3(-Level.GetInstance().nodePointVisualSpawnDistance, 0f, 0f); break; // -x
            case NodeButton.NodeColor.yellow: spawnPosition = new Vector3(0f, Level.GetInstance().nodePointVisualSpawnDistance, 0f); break; // +y
            case NodeButton.NodeColor.green: spawnPosition = new Vector3(0f, -Level.GetInstance().nodePointVisualSpawnDistance, 0f); break; // -y
        }

        spawnPosition += Level.GetInstance().nodePointCentralCore.position;

        // In the editor the sprite is shown only within 1 unit of the core.
        if (LevelEditor.IsInitialized())
        {
            if (Vector3.Distance(this.transform.position, Level.GetInstance().nodePointCentralCore.position) < 1f)
            {
                GetComponent<SpriteRenderer>().enabled = true;
            }
            else
            {
                GetComponent<SpriteRenderer>().enabled = false;
            }
        }

        Vector3 direction = spawnPosition - Level.GetInstance().nodePointCentralCore.position;
        // The distance to the core shrinks linearly with progress, so at 0.5 the marker sits
        // halfway.
        Vector3 posMove = Level.GetInstance().nodePointCentralCore.position + direction * (1f - progress);

        if (forcePosition)
            this.transform.position = posMove;
        else
            this.transform.position = Vector3.Lerp(this.transform.position, posMove, Time.deltaTime * Game.def_movementSpeed);

        if (progress >= 1f)
        {
            PlayBeat();
        }
    }

    public void PlayBeat()
    {
        Level.GetInstance().CreateBeatEffect(this);
        Level.GetInstance().RemoveVisualPoint(this);
    }

    void OnTriggerEnter2D(Collider2D collision)
    {
        // Other markers are ignored. A collider named CorePreShield hands the marker to shield
        // tracking and keeps it alive; any other collider ends it as a hit.
        if (collision.GetComponent<NodePointVisual>() != null)
        {
            return;
        }

        if (collision.transform.name == "CorePreShield")
        {
            Level.GetInstance().AddPointToShieldTracking(this);
            return;
        }

        Level.GetInstance().CreateBeatEffect(this);
        Level.GetInstance().RemoveVisualPoint(this);
    }
    #endregion
}
