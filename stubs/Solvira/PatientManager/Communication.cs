// Stand-in for the platform SDK's link to the clinical platform: Open reads the session file the platform
// would hand over; Send writes each message for the platform as one JSON line to the messages file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

namespace Solvira.PatientManager
{
    public static class Communication
    {
        public static UnityEvent OnInitialization = new UnityEvent();

        public static bool CommunicationEtablished { get; private set; }

        // Whether the platform makes the session report itself once the application ends.
        internal static bool generateSessionAtEnd = true;

        private static readonly object Sync = new object();
        private static readonly JsonSerializerOptions MessageOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };
        private static string messagesPath;

        public static void SetGenerateSessionAtEnd(bool value)
        {
            generateSessionAtEnd = value;
        }

        // May be called from a thread-pool task; the message is written before the returned task.
        // A message that cannot be written is logged, as a lost message would be on the platform.
        public static Task Send(string action, object data = null)
        {
            lock (Sync)
            {
                try
                {
                    Dictionary<string, object> message = new Dictionary<string, object> { { "action", action }, { "data", data } };
                    string line = JsonSerializer.Serialize(message, MessageOptions);
                    if (messagesPath == null)
                    {
                        Debug.Log("[Communication] " + line);
                    }
                    else
                    {
                        File.AppendAllText(messagesPath, line + "\n");
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException || e is NotSupportedException)
                {
                    Debug.LogException(e);
                }
            }
            return Task.CompletedTask;
        }

        // Host entry: reads the session (language, parameters, options, translations) at once; once the scene
        // has started (its first Update), the link is marked established and OnInitialization raised once.
        public static void Open(string sessionPath, string messagesPath)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            Dictionary<string, List<string>> options = new Dictionary<string, List<string>>();
            Dictionary<string, string> translations = new Dictionary<string, string>();
            Settings.Language language = Settings.Language.en_US;

            using (JsonDocument session = JsonDocument.Parse(File.ReadAllText(sessionPath)))
            {
                JsonElement root = session.RootElement;
                if (root.TryGetProperty("language", out JsonElement languageElement))
                {
                    Enum.TryParse(languageElement.GetString(), out language);
                }
                if (root.TryGetProperty("parameters", out JsonElement parametersElement))
                {
                    foreach (JsonProperty parameter in parametersElement.EnumerateObject())
                    {
                        parameters[parameter.Name] = ReadValue(parameter.Value);
                    }
                }
                if (root.TryGetProperty("options", out JsonElement optionsElement))
                {
                    foreach (JsonProperty option in optionsElement.EnumerateObject())
                    {
                        List<string> values = new List<string>();
                        foreach (JsonElement value in option.Value.EnumerateArray())
                        {
                            values.Add(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText());
                        }
                        options[option.Name] = values;
                    }
                }
                if (root.TryGetProperty("translations", out JsonElement translationsElement))
                {
                    foreach (JsonProperty translation in translationsElement.EnumerateObject())
                    {
                        translations[translation.Name] = translation.Value.GetString();
                    }
                }
            }

            GPv3.Load(parameters, options, translations);
            Settings.CommonSettings.language = language;
            lock (Sync)
            {
                Communication.messagesPath = messagesPath;
            }
            new GameObject("[Solvira] Link").AddComponent<Link>();
        }

        private class Link : MonoBehaviour
        {
            private void Update()
            {
                if (CommunicationEtablished)
                {
                    return;
                }
                CommunicationEtablished = true;
                OnInitialization.Invoke();
            }
        }

        // Host entry for a new run: forgets the session, the results and the listeners.
        public static void Close()
        {
            GPv3.Clear();
            Settings.CommonSettings.language = Settings.Language.en_US;
            lock (Sync)
            {
                messagesPath = null;
            }
            generateSessionAtEnd = true;
            CommunicationEtablished = false;
            OnInitialization = new UnityEvent();
        }

        // A JSON number is kept as a double, so that it converts to any number type asked for.
        private static object ReadValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Number:
                    return value.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.Null:
                    return null;
                default:
                    return value.Clone();
            }
        }
    }
}
