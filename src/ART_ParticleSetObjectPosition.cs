/*
 * Writes this object's world x and y into the two components of Custom1 custom data on each listed
 * particle system. It does this on enable and, when updateRealTime is set, every LateUpdate, so
 * the position can reach particle vertex streams.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ART_ParticleSetObjectPosition : MonoBehaviour {

    [SerializeField] ParticleSystem[] particleSystems;
    [SerializeField] bool updateRealTime;

    void Start () {
		// An empty array falls back to the particle systems on this object and its children.
		if(particleSystems.Length < 1 || particleSystems == null) {
            particleSystems = GetComponentsInChildren<ParticleSystem> ();
        }
	}

    void OnEnable() {
        // Unity calls OnEnable before Start, so the first call uses only the serialized array.
        SetCustomVertexStreamObjectPosition();
    }

    void SetCustomVertexStreamObjectPosition() {
        for(int i = 0; i < particleSystems.Length; i++) {
            var ptm = particleSystems[i];
            var cd = ptm.customData;
            cd.enabled = true;
            // Constant curves mean every particle sees the position as it was at the latest call.
            cd.SetVectorComponentCount(ParticleSystemCustomData.Custom1, 2);
            cd.SetVector(ParticleSystemCustomData.Custom1, 0, new ParticleSystem.MinMaxCurve(transform.position.x));
            cd.SetVector(ParticleSystemCustomData.Custom1, 1, new ParticleSystem.MinMaxCurve(transform.position.y));
        }
    }

	void LateUpdate () {
        if(updateRealTime) {
            SetCustomVertexStreamObjectPosition();
        }

	}
}
