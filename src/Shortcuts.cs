/*
 * Pages through shortcut images. The sprite list is chosen by the current language: French uses
 * shortcuts_FR and any other language uses shortcuts_EN. Enabling the component always restarts at
 * the first image.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Solvira.PatientManager;

public class Shortcuts : MonoBehaviour
{
	public List<Sprite> shortcuts_EN = new List<Sprite>();

	public List<Sprite> shortcuts_FR = new List<Sprite>();

	private int _index;

	public Image image;

	private void OnEnable()
	{
		SetImage(0);
	}

	public void Next()
	{
		SetImage(_index + 1);
	}

	public void Previous()
	{
		SetImage(_index - 1);
	}

	private void SetImage(int index)
	{
		if (Settings.CommonSettings.GetLanguage() == Settings.Language.fr_FR)
		{
			// Wraps the index around the list, so with 4 sprites Previous from 0 gives 3 and Next
			// from 3 gives 0. An empty list makes the modulo divide by zero.
			_index = (index + shortcuts_FR.Count) % shortcuts_FR.Count;
			if (_index >= 0 && _index < shortcuts_FR.Count)
			{
				image.sprite = shortcuts_FR[_index];
			}
		}
		else
		{
			_index = (index + shortcuts_EN.Count) % shortcuts_EN.Count;
			if (_index >= 0 && _index < shortcuts_EN.Count)
			{
				image.sprite = shortcuts_EN[_index];
			}
		}
	}
}
