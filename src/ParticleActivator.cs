/*
 * Drives particle systems, groups of them, spawned prefabs and effect objects by array index
 * through public methods. Start stops every listed system and clears playOnAwake, and OnDisable
 * deactivates the effect objects. The play methods differ in how they treat a system that is
 * already emitting: ParticleGroupPlay and ParticleForcePlay stop and restart it, ParticlePlay
 * leaves it running, and ParticleGroupForcePlay returns at the first emitting system it meets.
 */
using UnityEngine;

public class ParticleActivator : MonoBehaviour {

    public ParticleGroup[] particleGroup;
    public ParticleSystem[] particlesys;
    public GameObject[] particlePrefabs;
    public GameObject[] effectObjects;

    void Start() {
        if (particlesys.Length != 0) {
            for (int i = 0; i < particlesys.Length; i++) {
                if (particlesys[i] != null)
                {
                    var ptm = particlesys[i].main;
                    // With playOnAwake off, a system does not start by itself when later activated
                    // through SetActive.
                    ptm.playOnAwake = false;
                    particlesys[i].Stop();
                }
            }
        }
        if (particleGroup.Length != 0) {
            for (int i = 0; i < particleGroup.Length; i++) {
                // Group entries get no null check, unlike the particlesys entries above.
                for (int j = 0; j < particleGroup[i].particlesys.Length; j++) {
                    var ptm = particleGroup[i].particlesys[j].main;
                    ptm.playOnAwake = false;
                    particleGroup[i].particlesys[j].Stop();
                }
            }
        }
    }
    void OnDisable() {
        for (int j = 0; j < effectObjects.Length; j++) {
            effectObjects[j].SetActive(false);
        }
    }

    public void ParticleGroupPlay(int i) {
        for (int j = 0; j < particleGroup[i].particlesys.Length; j++) {
            ParticleSystem ptm = particleGroup[i].particlesys[j];
            ptm.gameObject.SetActive(true);
            // Stopping and then playing starts a new emission cycle even if the system is already
            // running.
            if (ptm.isEmitting) {
                ptm.Stop();
            }
            ptm.Play();
        }
    }

    public void ParticleGroupForcePlay(int i) {
        for (int j = 0; j < particleGroup[i].particlesys.Length; j++) {
            ParticleSystem ptm = particleGroup[i].particlesys[j];
            ptm.gameObject.SetActive(true);
            if (ptm.isEmitting) {
                // This return leaves the whole method, so the systems after the first emitting one
                // are not started on this call.
                return;
            }
            ptm.Play();
        }
    }

    public void ParticleGroupStop(int i) {
        for (int j = 0; j < particleGroup[i].particlesys.Length; j++) {
            particleGroup[i].particlesys[j].Stop();
        }
    }

    public void ParticlePlay(int i) {

        var ptm = particlesys[i];
        if(ptm == null) {
            return;
        }
        
        ptm.gameObject.SetActive(true);
        
        // An emitting system keeps running untouched.
        if(ptm.isEmitting) {
            return;
        }
        ptm.Play();
    }

    public void ParticleForcePlay(int i) {
        var ptm = particlesys[i];
        if (ptm == null) {
            return;
        }

        ptm.gameObject.SetActive(true);
        if (ptm.isEmitting) {
            ptm.Stop();
        }
        ptm.Play();
    }

    public void ParticleStop(int i) {
        // Unlike ParticlePlay, this does not check for a null entry.
        particlesys[i].Stop();
    }

    public void ParticlePauseResume(int i)
    {

        var ptm = particlesys[i];
        if (ptm == null)
        {
            return;
        }
        ptm.gameObject.SetActive(true);
        // Emitting systems pause and paused ones resume; a stopped system is only activated.
        if (ptm.isEmitting)
        {
            ptm.Pause();
        }
        else if (ptm.isPaused)
        {
            ptm.Play();
        }
    }

    public void ParticleSpawnPlay(int i) {
        // The spawned copy is not tracked here.
        Instantiate(particlePrefabs[i], this.transform.position, this.transform.rotation);
    }

    public void ParticleSpawnNoRotationPlay(int i) {
        Instantiate(particlePrefabs[i], this.transform.position, Quaternion.identity);
    }

    public void EnableEffectObject(int i) {
        if (!effectObjects[i].activeInHierarchy) {
            effectObjects[i].SetActive(true);
        }
    }

    public void ForceEnableEffectObject(int i) {
        if (!effectObjects[i].activeInHierarchy) {
            effectObjects[i].SetActive(true);
        } else {
            // Switching off and on again reruns the object's enable logic even when it is already
            // active.
            effectObjects[i].SetActive(false);
            effectObjects[i].SetActive(true);
        }
    }

    public void DisableEffectObject(int i) {
        if (effectObjects[i].activeInHierarchy) {
            effectObjects[i].SetActive(false);
        }
    }

    [System.Serializable]
    public class ParticleGroup {
        public ParticleSystem[] particlesys;
    }
}
