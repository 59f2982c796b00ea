/*
 * Shows the tooltip text while the pointer is over this object, translating translationKey on each
 * enter and hiding the text on exit.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Solvira.Utility.UI;

public class SimpleTooltip : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler
{
	[SerializeField]
	private string translationKey;

	[SerializeField]
	private Text tooltip;

	public void OnPointerEnter(PointerEventData eventData)
	{
		tooltip.enabled = true;
		tooltip.text = Localization.GetTranslation(translationKey);
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		tooltip.enabled = false;
	}
}
