/*
 * Swaps the Localization term and the child Text for this component's own term, once communication
 * is established and the Alpha optotype is chosen. setupDone makes the swap happen only once.
 * OnEnable runs the same check immediately.
 */
using UnityEngine;
using UnityEngine.UI;
using Solvira;
using PatientManager = Solvira.PatientManager;
using Solvira.Utility.UI;

/// <summary>
/// Correct tutorial instructions for simple optotypes.
/// </summary>
[RequireComponent(typeof(Solvira.Utility.UI.Localization))]
public class Tutorial_InstructionCorrection : MonoBehaviour
{
    private bool setupDone = false;
    public string term;

    void OnEnable()
    {
        Update();
    }

    void Update()
    {
        if (!setupDone && PatientManager.Communication.CommunicationEtablished && Variables.optotypeChoice == OptotypeManager.OptotypeType.Alpha)
        {
            Localization loc = GetComponent<Localization>();
            setupDone = true;
            loc.term = term;
            GetComponentInChildren<Text>().text = Localization.GetTranslation(term);
        }
    }
}
