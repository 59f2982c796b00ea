// The start: runs the application as the engine's player would, in real time, with the clinician's and the
// patient's input read from standard input as commands (see Commands). The working folder holds its files.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

public static class Program
{
    private const double FrameSeconds = 1 / 60.0;

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <session.json>");
            return 1;
        }
        string folder = Directory.GetCurrentDirectory();
        Application.dataPath = Path.Combine(folder, "Data");
        Directory.CreateDirectory(Application.dataPath);
        Scene.Start(Path.GetFullPath(args[0]), Path.Combine(folder, "messages.jsonl"));

        var lines = new ConcurrentQueue<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Enqueue(line);
            }
        });
        reader.IsBackground = true;
        reader.Start();

        Stopwatch clock = Stopwatch.StartNew();
        TimeSpan last = clock.Elapsed;
        while (!PlayerLoop.Quitted)
        {
            TimeSpan now = clock.Elapsed;
            PlayerLoop.Frame((float)(now - last).TotalSeconds);
            last = now;
            if (!PlayerLoop.Quitted && lines.TryDequeue(out string command))
            {
                try
                {
                    Commands.Apply(command);
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogException(exception);
                }
            }
            double rest = FrameSeconds - (clock.Elapsed - now).TotalSeconds;
            if (rest > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }
        return 0;
    }
}
