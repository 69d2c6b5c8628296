/*
 * Sets spring bone forces for a character. Each frame, every spring bone under this object gets
 * Perlin noise wind plus a small downward gravity, and an optional single bone is pushed along the
 * object's local forward axis. Burstwind starts a coroutine that replaces those forces for
 * burstTime seconds with a decaying up-and-back gust. Coroutines resume after Update, so the gust
 * wins in every frame it runs.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityChan
{
	public class RandomWind : MonoBehaviour
	{

		//Declaration of Object-Scope Variables
		public bool isWindActive = true;
		public bool isGravityActive = true;
		public float windXValue = 1f;
		public float windYValue = 1f;
		public float windZValue = 1f;
		public float gravityValue = 1f;
		public float burstTime = 1f;
		public float burstHorizontal = 1f;
		public float breastTension = 1f;

		private SpringBone[] springBones;
		private float burstPower = 0f;
		public SpringBone breastBone;
		private float burstRate;

		// Use this for initialization
		void Start ()
		{
			var springs = GetComponentsInChildren<SpringManager>();
			// Distinct removes bones that more than one SpringManager lists.
			springBones = springs.SelectMany(x => x.springBones).Distinct().ToArray();
			
			burstPower = 1f;
		}

		// Update is called once per frame
		void Update ()
		{
			var forceWind = Vector3.zero;
			var forceGravity = Vector3.zero;
			if (isWindActive) {
				// Perlin noise in the range 0 to 1 is mapped to -1 to 1, then scaled by 0.001 and
				// by the value for each axis.
				forceWind = new Vector3 (
					(Mathf.PerlinNoise (Time.time, 0f) * 2 - 1) * 0.001f * windXValue,
					(Mathf.PerlinNoise (Time.time, 0.3f) * 2 - 1) * 0.001f * windYValue,
					(Mathf.PerlinNoise (Time.time, 0.6f) * 2 - 1) * 0.001f * windZValue
				);
			}
			
			if (isGravityActive) {
				forceGravity = new Vector3 (
					0,
					-0.0001f * gravityValue,
					0);
			}

			for (int i = 0; i < springBones.Length; i++) {
				springBones[i].springForce = forceWind + forceGravity;
			}
			PullBreast();

		}

		/// <summary>
		/// Runs after the shared force is set, so it overrides the breast bone's force if that bone
		/// is also in the list.
		/// </summary>
		void PullBreast()
		{
			if(breastBone != null){
				Vector3 breastBoneForce = new Vector3(0f, 0f, 0.01f * breastTension);
				breastBoneForce = transform.TransformVector(breastBoneForce);
				breastBone.springForce = breastBoneForce;
			}
		}

		public void Burstwind (float windpower)
		{
			StartCoroutine (WindBurst (windpower));
		}

		IEnumerator WindBurst (float windpower)
		{
			burstPower = 1.0f;
			Vector3 force = Vector3.zero;
			// burstPower falls from 1 to 0 at this rate. For example, a burstTime of 2 gives 0.5
			// per second, so the gust lasts about 2 seconds. Overlapping bursts share the field:
			// each new one resets it, and all of them drain it.
			burstRate = 1.0f / burstTime;
			while (burstPower > 0) {
				force = new Vector3 (0,
					    0.001f * windpower * burstPower,
					    - 0.001f * windpower * burstPower * burstHorizontal);
				force = transform.TransformVector (force);
	
				//set spring's forece
				for (int i = 0; i < springBones.Length; i++) {
					springBones [i].springForce = force;
				}
				
				PullBreast();
				burstPower -= burstRate * Time.deltaTime;
				if (burstPower <= 0) {
					burstPower = 0;
				}				

				yield return null;

			}
		}
	}
}
