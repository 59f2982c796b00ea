// Stand-in for the platform SDK's session store: the patient's parameters (read from the session file),
// the results the application keeps, the parameters' options and the translations of the session's language.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Solvira.PatientManager
{
    public static class GPv3
    {
        // The options of one parameter, keyed by the option, in the session's order.
        public class ParameterConstraint
        {
            public OrderedDictionary<string, string> options = new OrderedDictionary<string, string>();
        }

        // Results are kept from the main thread and listed from the task that sends them.
        private static readonly object Sync = new object();
        private static readonly OrderedDictionary<string, object> Parameters = new OrderedDictionary<string, object>();
        private static readonly OrderedDictionary<string, object> Results = new OrderedDictionary<string, object>();
        private static readonly Dictionary<string, List<string>> Options = new Dictionary<string, List<string>>();
        private static readonly Dictionary<string, string> Translations = new Dictionary<string, string>();

        public static T TryGetParameter<T>(string key, T defaultValue)
        {
            object value;
            lock (Sync)
            {
                if (key == null || !Parameters.TryGetValue(key, out value))
                {
                    return defaultValue;
                }
            }
            if (value is T same)
            {
                return same;
            }
            try
            {
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException || e is ArgumentNullException)
            {
                return defaultValue;
            }
        }

        public static bool TrySetParameter<T>(string key, T value)
        {
            if (key == null)
            {
                return false;
            }
            lock (Sync)
            {
                Parameters[key] = value;
            }
            return true;
        }

        // The value itself is kept, so a raw-result list is sent with its content at that time.
        public static bool TrySetResult(string key, object value)
        {
            if (key == null)
            {
                return false;
            }
            lock (Sync)
            {
                Results[key] = value;
            }
            return true;
        }

        public static List<KeyValuePair<string, object>> GetParameterTuples()
        {
            lock (Sync)
            {
                return new List<KeyValuePair<string, object>>(Parameters);
            }
        }

        public static List<KeyValuePair<string, object>> GetResultTuples()
        {
            lock (Sync)
            {
                return new List<KeyValuePair<string, object>>(Results);
            }
        }

        public static ParameterConstraint GetParameterConstraint(string key)
        {
            ParameterConstraint constraint = new ParameterConstraint();
            lock (Sync)
            {
                if (key != null && Options.TryGetValue(key, out List<string> options))
                {
                    foreach (string option in options)
                    {
                        constraint.options[option] = option;
                    }
                }
            }
            return constraint;
        }

        public static string GetTranslation(string key)
        {
            lock (Sync)
            {
                if (key != null && Translations.TryGetValue(key, out string text))
                {
                    return text;
                }
            }
            return key;
        }

        // Called by Communication.Open: the session's parameters, options and translations replace the current ones.
        internal static void Load(Dictionary<string, object> parameters, Dictionary<string, List<string>> options, Dictionary<string, string> translations)
        {
            lock (Sync)
            {
                Parameters.Clear();
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    Parameters[parameter.Key] = parameter.Value;
                }
                Options.Clear();
                foreach (KeyValuePair<string, List<string>> option in options)
                {
                    Options[option.Key] = option.Value;
                }
                Translations.Clear();
                foreach (KeyValuePair<string, string> translation in translations)
                {
                    Translations[translation.Key] = translation.Value;
                }
            }
        }

        // Called by Communication.Close: forgets the session and the results.
        internal static void Clear()
        {
            lock (Sync)
            {
                Parameters.Clear();
                Results.Clear();
                Options.Clear();
                Translations.Clear();
            }
        }
    }
}
