/*
 * Base for networked parts of an entity that find and keep a reference to the LivingEntity in
 * their parent hierarchy. Awake stops the object with an exception if no such entity is found.
 */
using Mirror;
using UnityEngine;

public class LivingEntityComponent : NetworkBehaviour
{
    private LivingEntity _currentEntity;

    public LivingEntity CurrentEntity
    {
        get
        {
            // `is null` skips Unity's destroyed-object check, so a cached entity that has since
            // been destroyed is still returned.
            if (_currentEntity is null)
            {
                _currentEntity = GetComponentInParent<LivingEntity>();
            }
            return _currentEntity;
        }
        protected set => _currentEntity = value;
    }

    protected virtual void Awake()
    {
        // This uses Unity's `==`, which also treats destroyed objects as missing.
        if (CurrentEntity == null)
        {
            CurrentEntity = GetComponentInParent<LivingEntity>();
        }

        if (CurrentEntity == null)
        {
            throw new System.NullReferenceException("LivingEntityComponent requires a LivingEntity component in the parent hierarchy.");
        }
    }

    protected virtual void OnDestroy() { }
}
