using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Starts the program as the start does, in a temporary working folder, with the example session changed
/// where a test asks, and steps the player loop in real time (the scripts time their pauses by the clock).
/// </summary>
public static class Harness
{
    public static string Folder { get; private set; }
    public static string Messages => Path.Combine(Folder, "messages.jsonl");
    private static readonly Stopwatch clock = new Stopwatch();

    public static void Start(object parameters = null, bool calibrated = true, string language = null)
    {
        Folder = Directory.CreateTempSubdirectory("vision-").FullName;
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "example", "session.json"))) root = Path.GetDirectoryName(root);
        JsonNode session = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "example", "session.json")));
        if (parameters != null)
            foreach (PropertyInfo p in parameters.GetType().GetProperties())
                session["parameters"][p.Name] = JsonSerializer.SerializeToNode(p.GetValue(parameters));
        if (language != null) session["language"] = language;
        string sessionPath = Path.Combine(Folder, "session.json");
        File.WriteAllText(sessionPath, session.ToJsonString());
        if (calibrated) File.WriteAllText(Path.Combine(Folder, "calibration.txt"), "90");
        Application.dataPath = Path.Combine(Folder, "Data");
        Directory.CreateDirectory(Application.dataPath);
        Restart();
    }

    /// <summary>Starts the program again in the same working folder, with the same session.</summary>
    public static void Restart()
    {

        Scene.Start(Path.Combine(Folder, "session.json"), Messages);
        clock.Restart();
        Step();
    }

    /// <summary>One frame of the time that really passed since the last one.</summary>
    public static void Step()
    {
        Thread.Sleep(4);
        float dt = (float)clock.Elapsed.TotalSeconds;
        clock.Restart();
        PlayerLoop.Frame(Math.Min(dt, 0.05f));
    }

    public static void Steps(int count)
    {
        for (int i = 0; i < count; i++) Step();
    }

    public static void Wait(double seconds)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed.TotalSeconds < seconds) Step();
    }

    public static void Until(Func<bool> condition, double seconds = 10, string what = "condition")
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
            Step();
        }
    }

    /// <summary>A command as the operator types it, then the frame that applies it.</summary>
    public static void Do(string command)
    {
        Commands.Apply(command);
        Step();
    }

    public static GameObject Find(string name) => PlayerLoop.Objects.First(go => go.name == name);

    public static bool Shown(string name) => PlayerLoop.Objects.Any(go => go.name == name && go.activeInHierarchy);

    public static string TextOf(string name) => Find(name).GetComponent<Text>().text;

    public static string TextOf(string parent, string name) => Find(parent).transform.Find(name).GetComponent<Text>().text;

    public static List<JsonNode> SentMessages() =>
        File.Exists(Messages) ? File.ReadAllLines(Messages).Select(line => JsonNode.Parse(line)).ToList() : new List<JsonNode>();
}
