// Stand-in for the platform SDK's localization component: the term an object shows, and the lookup of a
// term's text in the session's translations.
using Solvira.PatientManager;
using UnityEngine;

namespace Solvira.Utility.UI
{
    public class Localization : MonoBehaviour
    {
        public string term;

        public static string GetTranslation(string key)
        {
            return GPv3.GetTranslation(key);
        }
    }
}
