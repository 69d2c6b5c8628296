/*
 * Base for an effect run at a broken item's position; CanExecute filters it, and DrawGizmos
 * previews it in the editor.
 */
using UnityEngine;

public abstract class BreakedEvent : MonoBehaviour
{
    public abstract void Execute(Vector3 position, AttackEvent attackEvent);
    public virtual bool CanExecute() => true;
    public virtual void DrawGizmos(Vector3 position) { }
}
