/*
 * Picks the tracker-specific texts and renderer once, on the first frame after the Communication
 * initialization event fires. The choice depends on whether a positive distanceToScreen parameter
 * is present.
 */
using UnityEngine;
using Solvira.PatientManager;

public class SingleTrackerHandler : MonoBehaviour
{
	[SerializeField]
	private MeshRenderer component;

	[SerializeField]
	private GameObject[] multipleTrackersTexts;

	[SerializeField]
	private GameObject[] singleTrackerTexts;

	private bool canSetActive;

	private bool isSetActive;

	private void Start()
	{
		Communication.OnInitialization.AddListener(delegate
		{
			canSetActive = true;
		});
	}

	private void Update()
	{
		// isSetActive makes this apply only once, and canSetActive holds it back until the
		// initialization event has run.
		if (!isSetActive && canSetActive)
		{
			isSetActive = true;
			// The lookup defaults to -1 when absent, so only a positive stored distance sets flag,
			// which hides the renderer and multiple-tracker texts and shows the single-tracker
			// texts.
			bool flag = GPv3.TryGetParameter("distanceToScreen", -1f) > 0f;
			component.enabled = !flag;
			GameObject[] array = multipleTrackersTexts;
			foreach (GameObject obj in array)
			{
				obj.SetActive(!flag);
			}
			GameObject[] array2 = singleTrackerTexts;
			foreach (GameObject obj2 in array2)
			{
				obj2.SetActive(flag);
			}
		}
	}
}
