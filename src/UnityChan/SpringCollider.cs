/*
 * Holds a radius and, when the object is selected in the editor, draws a green wire sphere of that
 * radius at its position.
 */
using UnityEngine;

namespace UnityChan
{
	public class SpringCollider : MonoBehaviour
	{
		//Declaration of Object-Scope Variables
		public float radius = 0.5f;

		//Optional
		void OnDrawGizmosSelected ()
		{
			Gizmos.color = Color.green;
			Gizmos.DrawWireSphere (transform.position, radius);
		}
	}
}
