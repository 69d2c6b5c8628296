/*
 * Fires the Thorn animator trigger while the object is active, and resets the animator to its
 * default pose whenever this component is enabled or disabled.
 */
using UnityEngine;

public class PlayerThorn : MonoBehaviour
{

    private static readonly int Thorn = Animator.StringToHash("Thorn");

    private Animator _animator;
    private void Awake()
    {
        _animator = GetComponent<Animator>();
    }

    public void PlayThorn()
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }
        _animator.SetTrigger(Thorn);
    }

    public void OnEnable()
    {
        // Rebind then Update(0f) applies the default state at once, so no earlier pose or pending
        // trigger carries over.
        _animator.Rebind();
        if (_animator.isActiveAndEnabled) _animator.Update(0f);


    }

    public void OnDisable()
    {
        _animator.Rebind();
        if (_animator.isActiveAndEnabled) _animator.Update(0f);
    }
}
