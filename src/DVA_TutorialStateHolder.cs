/*
 * Tags a tutorial step object with the DVA_TutorialManager.State it represents.
 */
using UnityEngine;

public class DVA_TutorialStateHolder : MonoBehaviour
{
    public DVA_TutorialManager.State state;
}
