/*
 * Turns pointer presses and drags on a UI image into a joystick vector that other code reads
 * through static accessors. Awake registers the latest instance as the shared one, and Start
 * caches the background image and its first child's image, which OnDrag needs. Pointer down is
 * handled as a drag, and pointer up zeroes the vector and recenters the knob.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class VirtualJoystick : MonoBehaviour, IDragHandler, IPointerUpHandler, IPointerDownHandler
{
	private static VirtualJoystick instance;
	private Image bgImg;
	private Image joystickImg;
	private Vector3 inputVector;



	public static Vector3 GetInputs()
	{
		// Callers check IsInitialized first, since a null instance would throw here.
		return instance.inputVector;
	}

	public static float GetMovementPower()
	{
		return instance.inputVector.magnitude;
	}

	public static bool IsInitialized()
	{
		return instance != null;
	}

	public virtual void OnDrag(PointerEventData ped)
	{
		Vector2 pos;
		if (RectTransformUtility.ScreenPointToLocalPointInRectangle(bgImg.rectTransform, ped.position, ped.pressEventCamera, out pos))
		{
			pos.x = (pos.x / bgImg.rectTransform.sizeDelta.x);
			pos.y = (pos.y / bgImg.rectTransform.sizeDelta.y);

			// Scales each axis by 2 and shifts it by 1, so a point half the width left of the
			// pivot gives x = 0; vertical input goes into z, which Level reads with Atan2(-x, z).
			inputVector = new Vector3(pos.x * 2 + 1, 0, pos.y * 2 - 1);
			// Clamps the vector to unit length, so (1, 0, 1) becomes about (0.71, 0, 0.71).
			inputVector = (inputVector.magnitude > 1) ? inputVector.normalized : inputVector;


			// The knob moves at most a third of the background's width or height from the center.
			joystickImg.rectTransform.anchoredPosition = new Vector3(inputVector.x * (bgImg.rectTransform.sizeDelta.x / 3), inputVector.z * (bgImg.rectTransform.sizeDelta.y / 3));
		}

	}

	public virtual void OnPointerDown(PointerEventData ped)
	{
		OnDrag(ped);
	}



	public virtual void OnPointerUp(PointerEventData ped)
	{
		inputVector = Vector3.zero;
		joystickImg.rectTransform.anchoredPosition = Vector3.zero;
	}

	private void Awake()
	{
		instance = this;
	}

	void Start()
	{
		bgImg = GetComponent<Image>();
		joystickImg = transform.GetChild(0).GetComponent<Image>();
	}

}
