/*
 * When disabled, deactivates every listed object and disables every listed script; EnableScript
 * and DisableScript switch a single script by index.
 */
using UnityEngine;

public class Art_ObjectDisabler : MonoBehaviour {

    public GameObject[] objects;
    public MonoBehaviour[] scripts;

	void OnDisable() {
        if(objects != null) {
            for(int i = 0; i < objects.Length; i++) {
                objects[i].SetActive(false);
            }
        }
        if(scripts != null) {
            for(int i = 0; i < scripts.Length; i++) {
                scripts[i].enabled = false;
            }
        }
	}

    /// <summary>
    /// Only the array is checked against null; i must be a valid index.
    /// </summary>
    void EnableScript(int i) {
        if(scripts != null) {
            scripts[i].enabled = true;
        }
    }

    void DisableScript(int i) {
        if(scripts != null) {
            scripts[i].enabled = false;
        }
    }
}
