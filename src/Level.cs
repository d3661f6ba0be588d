using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Analytics;
using UnityEngine.Networking;
using System.IO;
using System.Xml;

public class Level : MonoBehaviour
{
    /// <summary>
    /// A chart note: the stored time excludes the chart offset, which GetBeatTime adds back.
    /// </summary>
    public struct NodePoint
    {
        public float beatTime;
        public NodeButton.NodeColor color;

        /**
         * Init a new node point.
         * 
         * Parameters:
         *      beatTime - In seconds.
         *      color - The color for this node.
         * */
        public NodePoint(float beatTime, NodeButton.NodeColor color)
        {
            this.beatTime = beatTime;
            this.color = color;
        }

        public float GetBeatTime()
        {
            // In the editor the live editor offset is used instead of the one parsed from the
            // chart.
            if (LevelEditor.IsInitialized())
            {
                return beatTime + LevelEditor.OffsetToTime();
            }

            return beatTime + Level.GetInstance().calculatedBeatOffset;
        }
    }

	public static Level instance;

	/// <summary>
	/// The represents how many beats should be delayed. It also offsets node point visuals.
	/// </summary>
	public float beatOffset;
	public float calculatedBeatOffset;

	public Color32[] nodePointColors = new Color32[0];
	public NodePointVisual nodePointVisualPrefab;
	public Transform nodePointCentralCore;
	public AudioSource source;
	public Transform beatParticle;
	public Transform shieldObject;
	public Image joystickImage;
	public SpriteRenderer shieldImage;
	public Text uiComboText;
	public Text uiComboMultiplierText;
	public Image uiComboMultiplierFill;
	public Text uiTimeText;
	public float nodePointVisualSpawnDistance = 0.8f; // The distance which nodes are created on screen.
	public float nodePointVisualSpeed = 1f; // Visual speed on the track (not related to actual speed in seconds)
	private string trackName;
	private int musicId;
	private float comboPointsMultiplier = 1f;
	private int comboPoints;
	private int totalComboPoints;
	private bool onFinishCalled;
	private NodeButton.NodeColor currentShieldColor = NodeButton.NodeColor.yellow;
	private List<NodePointVisual> nodePointTransList = new List<NodePointVisual>();
	private List<NodePoint> nodePoints = new List<NodePoint>();
	public Transform uiFinishLevelHolder;
	public Text uiFinishLevelTrackName;
	public Text uiFinishLevelHits;
	public Text uiFinishLevelRank;
	public Text uiFinishLevelScore;
	public Transform uiFinishScoreView;
	public Button uiRateButton;
	private float currentSourceTime;
	private List<ParticleSystem> particleModules = new List<ParticleSystem>();
	private float offset = 0.2f;
	private List<NodePointVisual> shieldTrackingList = new List<NodePointVisual>();
	private int pointsTotal;
	private int pointsCompleted;
	private float finishMusicRate;

	/**
	 * Load a track by the given name.
	 * 
	 * Parameters:
	 * 		trackName - The name of the track to be loaded.
	 * */
	public void LoadTrack(string trackName, int musicId, bool originalResources, bool levelEditor)
	{
		this.trackName = trackName;
		this.musicId = musicId;

		if (!levelEditor)
		{
			Initialize(trackName, musicId, originalResources);
		}

		/*
		 * We read from the root file that .xml file that orders the track.
		 * In this case, we take that file of the given name 'trackName'.
		 * */
		XmlReaderSettings xmlSettings = new XmlReaderSettings();
		// No resolver, so external entities or DTDs in a chart file are not fetched.
		xmlSettings.XmlResolver = null;
		FileInfo[] fileInfo = null;

		XmlReader xmlReader = null;
		TextAsset txt = null;

		if (originalResources)
		{
			string loadPath = "Music/" + trackName + "/" + trackName + "_Track";
			txt = (TextAsset)Resources.Load(loadPath);

			if (txt == null) // If no track file exists.
			{
				Debug.LogError("File is missing!");
				return;
			}
		}
		else
		{
			string path = string.Empty;
			if (levelEditor)
			{
				path = Game.android_gameFolderPath + trackName + "/";
			}
			else
			{
				path = Game.android_gameFolderPath + musicId + "/";
			}

			DirectoryInfo dir = new DirectoryInfo(path);
			// Searches subfolders too; if several match, only the first is used.
			fileInfo = dir.GetFiles(trackName + "_Track" + ".xml", SearchOption.AllDirectories);

			if (fileInfo == null || fileInfo.Length == 0) // If no track file exists.
			{
				Debug.LogError("File is missing!");
				return;
			}
		}

		using (xmlReader = originalResources ? XmlReader.Create(new StringReader(txt.text), xmlSettings) : XmlReader.Create(fileInfo[0].FullName, xmlSettings))
		{
			xmlReader.MoveToContent();

			// Any attribute that is missing or fails to parse skips that element silently; a bad
			// node is dropped, not fatal. Numbers are read with the invariant format the charts are
			// written in, whatever the device's locale.
			while (xmlReader.Read())
			{
				try
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						switch (xmlReader.Name)
						{
							case "node":
								float beatTime = float.Parse(xmlReader.GetAttribute("time"), System.Globalization.CultureInfo.InvariantCulture);
								NodeButton.NodeColor color = (NodeButton.NodeColor)int.Parse(xmlReader.GetAttribute("color"));
								nodePoints.Add(new NodePoint(beatTime, color));
								break;

							case "game": // Game configurations.
								beatOffset = float.Parse(xmlReader.GetAttribute("offset"), System.Globalization.CultureInfo.InvariantCulture);
								int bpm = int.Parse(xmlReader.GetAttribute("bpm"));
								// Offset is stored in world units; dividing by beat length gives
								// beats, then BPM converts to seconds, rounded to two decimals.
								calculatedBeatOffset = LevelEditor.BeatToTime(beatOffset / LevelEditor.beatLengthInWorldSpace, bpm);
								calculatedBeatOffset = LevelEditor.RoundFloat(calculatedBeatOffset, 2);
								break;
						}
					}
				}
				catch (Exception)
				{
				}
			}
		}
	}

	public void AddPointToShieldTracking(NodePointVisual point)
	{
		// Keeps each visual once so it plays its beat at most once per frame of tracking.
		if (shieldTrackingList.Contains(point))
		{
			return;
		}

		shieldTrackingList.Add(point);
	}

	/// <summary>
	/// Get the prefined node colors.
	/// </summary>
	/// <returns>An array that represents node colors.</returns>
	public Color32[] GetNodePointColors()
	{
		return nodePointColors;
	}

	/// <summary>
	/// Get the list of nodes.
	/// </summary>
	/// <returns>A generic list filled with all nodes.</returns>
	public List<NodePoint> GetPointList()
	{
		return nodePoints;
	}

	/// <summary>
	/// Gets the instance.
	/// </summary>
	/// <returns>The instance.</returns>
	public static Level GetInstance()
	{
		return instance;
	}

	/// <summary>
	/// Gets the current audio source in seconds.
	/// </summary>
	/// <returns>The audio in seconds.</returns>
	public static float GetAudioTime()
	{
		if (GetInstance().source == null || GetInstance().source.clip == null)
		{
			return 0;
		}

		// Sample position over frequency gives seconds at sample precision, e.g. 88200 / 44100 =
		// 2.0 s.
		return (float)GetInstance().source.timeSamples / GetInstance().source.clip.frequency;
	}

	public static bool IsCentralCore(Transform testObject)
	{
		return testObject == instance.nodePointCentralCore || testObject.parent == instance.nodePointCentralCore;
	}

	public static bool IsReady()
	{
		if (instance == null || instance.source == null)
		{
			return false;
		}

		return instance.source.clip != null && instance.source.clip.loadState == AudioDataLoadState.Loaded;
	}

	private void Awake()
	{
		instance = this;
	}

	void Start()
	{
		UpdateComboPointText();
	}

	void Update()
	{
		UpdateNodePointVisuals(); // Updates note visuals

		if (VirtualJoystick.IsInitialized()) // If the joystick is loaded
		{
			// Shield snaps to four quarter turns; its colour is set from the same snapped angle.
			float rot = GetExactRotation(RotationAngleByInput(GetInputs()));

			SetShieldColorByAngle(rot);
			shieldObject.eulerAngles = new Vector3(0, 0, rot);
		}

		// Remove all points that don't exist any longer.
		shieldTrackingList.RemoveAll(x => x == null);

		// Cascade change.
		for (int i = 0; i < shieldTrackingList.Count; i++)
		{
			if (shieldTrackingList[i].GetPoint().color == currentShieldColor)
			{
				shieldTrackingList[i].PlayBeat();
			}
		}

		if (IsLevelFinished())
		{
			OnLevelFinish();
		}


	}

	void LateUpdate()
	{
		if (LevelEditor.IsInitialized() || source == null || source.clip == null || uiTimeText == null)
		{
			return;
		}

		uiTimeText.text = GetTimeString(source.time) + " / " + GetTimeString(source.clip.length);
	}

	public void Initialize(string trackName, int musicId, bool originalResources, string pathOverride = "")
	{
		if (LevelEditor.GetInstance() == null) // We are not in level editor mode
		{
			if (Network.GetConnectionState() != Network.ConnectionState.connected)
			{
				uiRateButton.interactable = false;
			}
			else
			{
				if (PlayerPrefs.HasKey("musicStar_ratedMusicId_" + musicId))
				{
					OnClickScoreChange(PlayerPrefs.GetFloat("musicStar_ratedMusicId_" + musicId));
					uiRateButton.interactable = false;
				}
				else
				{
					OnClickScoreChange(0);
					uiRateButton.interactable = true;
				}
			}
		}

		if (originalResources)
		{
			string loadPath = "Music/" + trackName + "/";
			source.clip = (AudioClip)Resources.Load(loadPath + trackName);
		}
		else
		{
			string path = Game.android_gameFolderPath + musicId + "/" + trackName + ".mp3";

			if (pathOverride != string.Empty)
			{
				path = pathOverride;
			}

			// String-named coroutine so it must match the method name exactly; the clip arrives
			// later, so IsReady stays false until then.
			StartCoroutine("LoadFromFile", path);
		}
	}

	private IEnumerator LoadFromFile(string path)
	{
		using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.MPEG))
		{
			yield return www.SendWebRequest();

			// If there was an error.
			if (www.isNetworkError)
			{
				Debug.Log(www.error);
			}
			else
			{
				DownloadHandlerAudioClip dlHandler = (DownloadHandlerAudioClip)www.downloadHandler;
				while (!dlHandler.isDone)
				{
					yield return null;
				}

				AudioClip audioTrack = dlHandler.audioClip;
				source.clip = audioTrack;
				Debug.Log("track loaded");
			}
		}
	}

	/// <summary>
	/// Removes the visual point.
	/// </summary>
	/// <param name="point">Point.</param>
	public void RemoveVisualPoint(NodePointVisual point)
	{
		/*
		 * This method is called by the point pressed from the player,
		 * and from the nodes which are out of the range.
		 * */

		nodePointTransList.Remove(point);
		Destroy(point.gameObject);
	}

	/// <summary>
	/// Update the visual representation of nodes.
	/// </summary>
	public void UpdateNodePointVisuals()
	{
		// Seconds of lead time before a beat, e.g. distance 0.8 at speed 1 spawns 0.8 s early.
		float currentSpawnInSeconds = (1f / nodePointVisualSpeed) * nodePointVisualSpawnDistance;

		for (int i = 0; i < nodePoints.Count; i++)
		{
			if (GetAudioTime() > (nodePoints[i].GetBeatTime() - currentSpawnInSeconds))
			{
				// Notes closer than offset (0.2 s) to their beat are never spawned, so seeking or
				// late loading skips them rather than spawning them at the shield.
				if (GetAudioTime() < (nodePoints[i].GetBeatTime() - offset)) // Don't spawn in old beats.
				{
					// First try to find if the node visual is already existens.
					int findIndex = nodePointTransList.FindIndex(x => x.GetPoint().GetBeatTime() == nodePoints[i].GetBeatTime());

					if (findIndex != -1) // The node visual exist.
					{
						continue;
					}

					// If the node visual doesn't exist, create it.

					NodePointVisual point = Instantiate(nodePointVisualPrefab.transform).GetComponent<NodePointVisual>();
					point.gameObject.SetActive(true);
					point.Init(nodePoints[i], source);
					nodePointTransList.Add(point);
				}


			}
		}
	}

	public void CreateBeatEffect(NodePointVisual point)
	{
		if (LevelEditor.IsInitialized())
		{
			return;
		}

		// Set joystick color
		Color32 col = nodePointColors[(int)point.GetPoint().color];
		joystickImage.color = col;

		// Faint alpha for particles, but SetColorToParticle keeps the gradient's own alpha keys.
		col.a = 25;


		particleModules.RemoveAll(x => x == null);

		for (int i = 0; i < particleModules.Count; i++)
		{
			SetColorToParticle(particleModules[i], col);
		}

		Transform t = Instantiate(beatParticle);
		t.gameObject.SetActive(true);
		ParticleSystem p = t.GetComponent<ParticleSystem>();
		SetColorToParticle(p, col);
		particleModules.Add(p);



		if (currentShieldColor == point.GetPoint().color)
		{
			comboPoints++;
			pointsCompleted++;

			comboPointsMultiplier += AddPointMultiplier();
			// Multiplier caps at 8.
			if (comboPointsMultiplier > 8)
			{
				comboPointsMultiplier = 8;
			}

			// Fill shows progress to the next whole multiplier, e.g. 2.35 fills 0.35.
			uiComboMultiplierFill.fillAmount = comboPointsMultiplier - Mathf.FloorToInt(comboPointsMultiplier);
			// Each hit adds ten times the current multiplier, truncated, e.g. 2.35 gives 23.
			totalComboPoints += (int)(10 * comboPointsMultiplier);
		}
		else
		{
			// Any wrong-colour note resets combo and multiplier.
			uiComboMultiplierFill.fillAmount = 0f;
			comboPointsMultiplier = 1;
			comboPoints = 0;
		}

		pointsTotal++;

		UpdateComboPointText();
	}

	public void SetColorToParticle(ParticleSystem particle, Color32 color)
	{
		var colorOverLifetime = particle.colorOverLifetime;

		var gradient = colorOverLifetime.color.gradient;

		GradientColorKey[] colorKeys = new GradientColorKey[gradient.colorKeys.Length];
		GradientAlphaKey[] alphaKeys = new GradientAlphaKey[gradient.alphaKeys.Length];

		for (int i = 0; i < colorKeys.Length; i++)
		{
			colorKeys[i] = new GradientColorKey(color, gradient.colorKeys[i].time);
		}

		for (int i = 0; i < alphaKeys.Length; i++)
		{
			alphaKeys[i] = new GradientAlphaKey(gradient.alphaKeys[i].alpha, gradient.alphaKeys[i].time);
		}

		gradient.SetKeys(colorKeys, alphaKeys);
		colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
	}

	private void OnLevelFinish()
	{
		// Finishing is detected every frame after the end, so this guard keeps rewards and
		// analytics to one call.
		if (onFinishCalled)
		{
			return;
		}

		NetworkMessageHandler.Network_RequestUserMusicHighscore(musicId, pointsCompleted);


		Analytics.CustomEvent("Level finished, before video", new Dictionary<string, object>
		{
			{ "level", trackName }
		});

		if (Game.CanShowAds())
		{
			AdManager.ShowAd("video");
		}

		uiFinishLevelHolder.gameObject.SetActive(true);

		uiFinishLevelTrackName.text = trackName;
		uiFinishLevelScore.text = "" + totalComboPoints;
		uiFinishLevelHits.text = pointsCompleted + "/" + pointsTotal;

		// With no notes counted this is NaN, which falls through to rank D.
		float percentage = (float)pointsCompleted / pointsTotal;

		if (percentage == 1)
		{
			uiFinishLevelRank.text = "S";
		}
		else if (percentage < 1 && percentage >= 0.9f)
		{
			uiFinishLevelRank.text = "A";
		}
		else if (percentage < 0.9f && percentage >= 0.65f)
		{
			uiFinishLevelRank.text = "B";
		}
		else if (percentage < 0.65f && percentage >= 0.4f)
		{
			uiFinishLevelRank.text = "C";
		}
		else
		{
			uiFinishLevelRank.text = "D";
		}

		Analytics.CustomEvent("Level finished, after video", new Dictionary<string, object>
		{
			{ "rank", uiFinishLevelRank.text }
		});

		onFinishCalled = true;
	}

	/// <summary>
	/// Adds the point multiplier.
	/// </summary>
	/// <returns>Points to be added to tm.</returns>
	private float AddPointMultiplier()
	{
		/*
		 * b - On max multiplier (8)
		 * a - On starting multiplier (1)
		 * t - Percentage between 0 and 1 (Current index divided by the maximum index. We convert from int to float otherwise we have an int devision which rounds the number)
		 * */

		float a = 0.3f, b = 0.05f;
		int t = 7;
		// Gain per hit falls from 0.3 at 1x to 0.05 at 8x by whole multiplier, e.g. at 4.x it is
		// Lerp(0.3,0.05,4/7) ≈ 0.157.
		return Mathf.Lerp(a, b, (float)Mathf.FloorToInt(comboPointsMultiplier) / t);
	}

	private bool IsLevelFinished()
	{
		if (LevelEditor.IsInitialized())
		{
			return false;
		}

		if (source.clip == null)
		{
			return false;
		}

		float clampValue = Mathf.Clamp01(source.time / source.clip.length);

		// A drop in playback fraction means the clip wrapped or restarted, which also counts as
		// finished.
		if (clampValue >= 1 || clampValue < currentSourceTime)
		{
			return true;
		}

		currentSourceTime = clampValue;

		return false;
	}

	// UI
	public void OnClickLevelFinishNext()
	{
		LoadingLevelScreen.Show(string.Empty, string.Empty, LoadingLevelScreen.LevelType.Menu, null, null);
	}

	public void OnClickLevelFinishUpRate()
	{
	}

	public void OnClickLevelFinishDownRate()
	{
	}

	public void OnClickReturnToMenu()
	{
		source.Pause();
		LoadingLevelScreen.Show(string.Empty, string.Empty, LoadingLevelScreen.LevelType.Menu, null, null);
	}

	public void OnClickScoreChange(float rating)
	{
		// A rated track shows only its saved rating.
		if (PlayerPrefs.HasKey("musicStar_ratedMusicId_" + musicId) && rating != PlayerPrefs.GetFloat("musicStar_ratedMusicId_" + musicId))
		{
			return;
		}

		// Rating is a 0..1 fraction used as bar width; the prompt shows it times five as stars.
		finishMusicRate = (float)Math.Round(rating, 2);
		uiFinishScoreView.localScale = new Vector3(finishMusicRate, 1, 1);
	}

	public void OnClickRateMusicButton()
	{
		DecisionMenu.Show("Do you want to rate this music by '" + (finishMusicRate * 5f) + "' stars?", delegate
		{
			NetworkMessageHandler.Network_RequestUserMusicRate(musicId, finishMusicRate);
			// Stored locally so the rating is locked on later visits to this track.
			PlayerPrefs.SetFloat("musicStar_ratedMusicId_" + musicId, finishMusicRate);
		}, null);
	}

	// Logic

	/// <summary>
	/// Get the current rotation angle relative joystick input.
	/// </summary>
	/// <param name="inputs">Inputs.</param>
	/// <returns>Angle 0-360.</returns>
	private float RotationAngleByInput(Vector3 inputs)
	{
		// Negating x makes a right push give a negative angle, mapped below to 270, so angles grow
		// anticlockwise from straight up.
		float angle = Mathf.Atan2(-inputs.x, inputs.z) * Mathf.Rad2Deg; // return ranges -180 to 180;

		if (angle < 0)
		{
			angle += 360;
		}

		return angle;
	}

	/// <summary>
	/// Gets the exact rotation.
	/// </summary>
	/// <returns>The exact rotation.</returns>
	/// <param name="rotation">Rotation wanted.</param>
	private float GetExactRotation(float rotation)
	{
		// Quarters are centred on the axes; 315..360 and 0..45 both map to 0.
		if (rotation >= 45 && rotation < 135)
		{
			return 90;
		}
		else if (rotation >= 135 && rotation < 225)
		{
			return 180;
		}
		else if (rotation >= 225 && rotation < 315)
		{
			return 270;
		}

		return 0;
	}

	private void SetShieldColorByAngle(float angle)
	{
		if (angle == 0)
		{
			currentShieldColor = NodeButton.NodeColor.yellow;
		}
		else if (angle == 90)
		{
			currentShieldColor = NodeButton.NodeColor.red;
		}
		else if (angle == 180)
		{
			currentShieldColor = NodeButton.NodeColor.green;
		}
		else if (angle == 270)
		{
			currentShieldColor = NodeButton.NodeColor.blue;
		}

		shieldImage.color = nodePointColors[(int)currentShieldColor];
	}

	private void UpdateComboPointText()
	{
		if (LevelEditor.GetInstance() != null)
		{
			return;
		}

		uiComboMultiplierText.text = (int)comboPointsMultiplier + "x";
		uiComboText.text = "Combo: " + comboPoints;
	}

	private Vector3 GetInputs()
	{
		return VirtualJoystick.GetInputs();
	}

	private string GetTimeString(float time)
	{
		float minutes = time / 60; //Divide the guiTime by sixty to get the minutes.
		int minute = Mathf.FloorToInt(minutes);
		// Seconds are truncated, e.g. 125.9 s shows 2:05.
		int second = (int)((minutes - minute) * 60);

		if (second < 10)
		{
			return minute + ":0" + second;
		}

		return minute + ":" + second;
	}
}
