using UnityEngine;

/// <summary>
/// Both lifecycle methods are empty, so this component has no effect.
/// </summary>
public class DistanceDisplay : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
    }

    private void Update()
    {
    }
}
