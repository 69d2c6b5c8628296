/*
 * Button that, on submit, activates every object in one serialized list and then deactivates every
 * object in the other.
 */
using UnityEngine;

namespace _02.Scripts.GameMenu
{
    public class SetActiveButton : UIFlatButton
    {
        [SerializeField] private GameObject[] objectsToActivate;
        [SerializeField] private GameObject[] objectsToDeactivate;

        protected override void OnSubmit()
        {
            foreach (var activateObject in objectsToActivate)
            {
                activateObject.SetActive(true);
            }
            
            // This loop runs after activation, so an object listed in both arrays ends up
            // inactive.
            foreach (var deactivateObject in objectsToDeactivate)
            {
                deactivateObject.SetActive(false);
            }
        }
    }
}
