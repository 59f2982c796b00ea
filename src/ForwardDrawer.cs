/*
 * Draws a 10-unit blue gizmo line along the forward axis when the object is selected.
 */
using UnityEngine;

public class ForwardDrawer : MonoBehaviour
{
    void OnDrawGizmosSelected()
    {
	    Gizmos.color = Color.blue;
	    Gizmos.DrawLine(transform.position, transform.position + transform.forward*10);
    }
}
