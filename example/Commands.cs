// The start's commands: one line of the clinician's or the patient's input (keys, clicks, typing, pointer,
// trackers, head movement) applied to the running scene, or a print of what the displays show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Solvira.Device.Tracker;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Commands
{
    private const string Usage = "usage: key <KeyCode> | click <name> | type <name> <text> | hover <name> | trackers <count> [distance mm] | head <X|Y|Z> <amplitude °> <period s> | head still | screen";

    // The object the pointer is over.
    private static GameObject hovered;

    public static void Apply(string line)
    {
        string verb = Split((line ?? "").Trim(), out string rest);
        switch (verb)
        {
            case "":
                break;
            case "key":
                Key(rest);
                break;
            case "click":
                Click(rest);
                break;
            case "type":
                TypeText(rest);
                break;
            case "hover":
                Hover(rest);
                break;
            case "trackers":
                Trackers(rest);
                break;
            case "head":
                Head(rest);
                break;
            case "screen":
                Console.Out.Write(Screens());
                break;
            default:
                Console.Error.WriteLine(Usage);
                break;
        }
    }

    private static void Key(string name)
    {
        if (name.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(key))
        {
            Console.Error.WriteLine("key: no key named '" + name + "'");
            return;
        }
        Input.Press(key);
    }

    /// <summary>A button is pressed when it is interactable; a toggle is switched.</summary>
    private static void Click(string name)
    {
        GameObject target = Find(name);
        if (target == null)
        {
            return;
        }
        Button button = target.GetComponent<Button>();
        Toggle toggle = target.GetComponent<Toggle>();
        if (button != null && button.enabled && button.interactable)
        {
            button.onClick.Invoke();
        }
        else if (toggle != null && toggle.enabled && toggle.interactable)
        {
            toggle.isOn = !toggle.isOn;
        }
        else
        {
            Console.Error.WriteLine("click: '" + name + "' is no interactable button or toggle");
        }
    }

    private static void TypeText(string rest)
    {
        string name = Split(rest, out string text);
        GameObject target = Find(name);
        if (target == null)
        {
            return;
        }
        InputField field = target.GetComponent<InputField>();
        if (field == null)
        {
            Console.Error.WriteLine("type: '" + name + "' is no input field");
            return;
        }
        field.text = text;
    }

    /// <summary>The pointer leaves the object it was over and enters this one.</summary>
    private static void Hover(string name)
    {
        GameObject target = Find(name);
        if (target == null)
        {
            return;
        }
        if (hovered)
        {
            foreach (IPointerExitHandler handler in hovered.GetComponents<IPointerExitHandler>())
            {
                handler.OnPointerExit(new PointerEventData());
            }
        }
        hovered = target;
        foreach (IPointerEnterHandler handler in target.GetComponents<IPointerEnterHandler>())
        {
            handler.OnPointerEnter(new PointerEventData());
        }
    }

    private static void Trackers(string rest)
    {
        string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float distance = 1600;
        if (words.Length < 1 || words.Length > 2 || !int.TryParse(words[0], out int count) || (words.Length == 2 && !TryNumber(words[1], out distance)))
        {
            Console.Error.WriteLine("trackers: trackers <count> [distance mm]");
            return;
        }
        TrackerManager.Instance.Connect(count, distance);
    }

    private static void Head(string rest)
    {
        string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 1 && words[0] == "still")
        {
            TrackerManager.Instance.HoldStill();
            return;
        }
        if (words.Length != 3 || !"XYZ".Contains(words[0].ToUpperInvariant()) || words[0].Length != 1
            || !TryNumber(words[1], out float amplitude) || !TryNumber(words[2], out float period))
        {
            Console.Error.WriteLine("head: head <X|Y|Z> <amplitude °> <period s> | head still");
            return;
        }
        TrackerManager.Instance.MoveHead(words[0][0], amplitude, period);
    }

    /// <summary>
    /// What the displays show now: per display, each active object under its canvases with its text,
    /// picture, field or state, indented under its parent. Objects showing nothing are left out unless
    /// something under them shows.
    /// </summary>
    public static string Screens()
    {
        List<Canvas> canvases = PlayerLoop.Objects
            .Select(o => o.GetComponent<Canvas>())
            .Where(c => c != null && c.isActiveAndEnabled && !UnderCanvas(c.transform.parent))
            .ToList();
        var screens = new StringBuilder();
        for (int display = 0; display < 2; display++)
        {
            screens.AppendLine("Display " + (display + 1) + ":");
            List<string> lines = canvases.Where(c => c.targetDisplay == display).SelectMany(c => Lines(c.transform, 1)).ToList();
            if (lines.Count == 0)
            {
                lines.Add("  (nothing)");
            }
            foreach (string line in lines)
            {
                screens.AppendLine(line);
            }
        }
        return screens.ToString();
    }

    private static List<string> Lines(Transform node, int depth)
    {
        var below = new List<string>();
        for (int i = 0; i < node.childCount; i++)
        {
            Transform child = node.GetChild(i);
            if (child.gameObject.activeSelf)
            {
                below.AddRange(Lines(child, depth + 1));
            }
        }
        var lines = new List<string>();
        string shown = Shown(node.gameObject);
        if (shown.Length > 0 || below.Count > 0)
        {
            int angle = ((int)Math.Round(node.localEulerAngles.z) % 360 + 360) % 360;
            lines.Add(new string(' ', 2 * depth) + node.name + shown + (angle != 0 ? "  (turned " + angle + "°)" : ""));
        }
        lines.AddRange(below);
        return lines;
    }

    /// <summary>What an object shows: its text, its picture (and how full it is), its field, its state.</summary>
    private static string Shown(GameObject go)
    {
        var parts = new List<string>();
        Text text = go.GetComponent<Text>();
        if (text != null && text.enabled && !string.IsNullOrEmpty(text.text))
        {
            parts.Add("\"" + Plain(text.text) + "\"");
        }
        Image image = go.GetComponent<Image>();
        if (image != null && image.enabled && image.sprite != null)
        {
            parts.Add("[" + image.sprite.name + (image.fillAmount < 1 ? " " + Math.Round(image.fillAmount * 100) + "%" : "") + "]");
        }
        InputField field = go.GetComponent<InputField>();
        if (field != null && field.enabled)
        {
            parts.Add("(input \"" + field.text + "\")");
        }
        Button button = go.GetComponent<Button>();
        if (button != null && button.enabled)
        {
            parts.Add(button.interactable ? "(button)" : "(button, disabled)");
        }
        Toggle toggle = go.GetComponent<Toggle>();
        if (toggle != null && toggle.enabled)
        {
            parts.Add(toggle.isOn ? "(toggle on)" : "(toggle off)");
        }
        Slider slider = go.GetComponent<Slider>();
        if (slider != null && slider.enabled)
        {
            parts.Add("(slider " + slider.value.ToString("F2", CultureInfo.InvariantCulture) + ")");
        }
        return parts.Count == 0 ? "" : "  " + string.Join(" ", parts);
    }

    /// <summary>A text as a terminal shows it: rich-text tags left out, one line.</summary>
    private static string Plain(string text)
    {
        return Regex.Replace(text, "</?(b|i|color|size)(=[^>]*)?>", "").Replace("\n", " | ");
    }

    private static bool UnderCanvas(Transform transform)
    {
        for (; transform != null; transform = transform.parent)
        {
            if (transform.GetComponent<Canvas>() != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The active object of that name, the first created when several share it.</summary>
    private static GameObject Find(string name)
    {
        GameObject found = PlayerLoop.Objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
        if (found == null)
        {
            Console.Error.WriteLine("no active object named '" + name + "'");
        }
        return found;
    }

    private static string Split(string text, out string rest)
    {
        int space = text.IndexOf(' ');
        rest = space < 0 ? "" : text.Substring(space + 1).Trim();
        return space < 0 ? text : text.Substring(0, space);
    }

    private static bool TryNumber(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
