/*
 * Computes the final local scale of a transform from two layers: a list of scale entries that is
 * synchronized over the network and a set of local tween-driven virtual transforms. ChangeScale
 * and UndoScale go through a command to a client RPC that edits the list on every client and
 * recomputes its product in ApplyScale. ScaleTweenHandle animates a virtual transform that Update
 * multiplies into the tween layer every frame. The protected ChangeScale multiplies both layers,
 * clamps x and y, applies flipping and writes the result to the transform, raising OnScaleChanged.
 * OnDespawned clears both layers so a pooled object comes back at unit scale.
 */
using System;
using ZLinq;
using System.Collections.Generic;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

public class ScaleController : NetworkBehaviour, IPoolDespawn
{
    [FormerlySerializedAs("_scaleTransform")] [SerializeField]
    protected Transform scaleTransform;
    public Transform ScaleTransform => scaleTransform;

    /// <summary>
    /// Maps each caller's source object to its entry so UndoScaleSource can find the scale value to
    /// remove.
    /// </summary>
    private readonly Dictionary<object, ScaleData> _scaleObjects = new();
    /// <summary>
    /// Entries that make up the networked layer; entries added by the RPC on remote clients carry a
    /// null source.
    /// </summary>
    private readonly List<ScaleData> _scaleList = new();
    
    private readonly Dictionary<object, ScaleTweenVirtualTransform> _scaleTweenObjects = new();
    private readonly List<ScaleTweenVirtualTransform> _scaleTweens = new();

    protected Vector3 Scale = Vector3.one;

    public Vector3 CurrentScale => Scale;

    /// <summary>
    /// Product of the networked entries; _calculatedScaleTween below is the product of the tween
    /// layer.
    /// </summary>
    protected Vector3 _calculatedScale = Vector3.one;
    protected Vector3 _calculatedScaleTween = Vector3.one;
    
    protected ItemHolder _itemHolder;

    public Action<Vector3> OnScaleChanged;
    
    [ReadOnly]
    private bool _isFlipped;

    public bool IsFlipped
    {
        get => _isFlipped;
        set
        {
            _isFlipped = value;
            // Setting the flag rewrites the transform at once rather than waiting for the next
            // scale change.
            ChangeScale();
        }
    }
    
    public class ScaleTweenHandle : IDisposable
    {
        private readonly ScaleTweenVirtualTransform _scaleTweenVirtualTransform;
        private ScaleController scaleController;
        private bool isResetOnDead;
        private const float SpringBackTime = 0.8f;

        public ScaleTweenHandle(ScaleController scaleController, Vector2 targetScale, bool isResetOnDead)
        {
            // The handle itself is the source key, so each handle owns its own virtual transform.
            _scaleTweenVirtualTransform = scaleController.GetScaleTweenVirtualTransform(this);
            // Zero duration jumps straight to the target; auto-kill is off so Dispose can reuse
            // this tween.
            _scaleTweenVirtualTransform.DOScale(targetScale, 0f)
                .SetEase(Ease.Linear).SetAutoKill(false);

            if (isResetOnDead && scaleController._itemHolder != null)
            {
                scaleController._itemHolder.CurrentEntity.OnLivingEntityDead += OnLivingEntityDead;
            }

            this.isResetOnDead = isResetOnDead;
            this.scaleController = scaleController;
        }

        private void OnLivingEntityDead(LivingEntity entity)
        {
            Dispose();
        }

        public void Dispose()
        {
            // Springs back to unit scale over 0.8 seconds, starting from the current value because
            // snapStartValue is true.
            _scaleTweenVirtualTransform.Tweener.ChangeEndValue(Vector3.one
                    , SpringBackTime, true)
                .SetEase(Ease.InOutElastic)
                .SetAutoKill(false).Restart();

            if (isResetOnDead && scaleController._itemHolder != null)
            {
                scaleController._itemHolder.CurrentEntity.OnLivingEntityDead -= OnLivingEntityDead;
            }
        }
    }
    
    protected virtual void Awake()
    {
        _itemHolder = GetComponent<ItemHolder>();
        if(scaleTransform == null)
            scaleTransform = transform;
    }

    /// <summary>isFlip swaps the target's axes, e.g. (0.5, 1) squashes flat as (1, 0.5).</summary>
    public ScaleTweenHandle ApplyScaleAsync(Vector2 targetScale, bool isResetOnDead = false, bool isFlip = false)
    {
        if (isFlip) targetScale = new Vector2(targetScale.y, targetScale.x);
        return new ScaleTweenHandle(this, targetScale, isResetOnDead);
    }
    
    protected void ApplyScale()
    {
        // Sorts entries by descending order before multiplying them together.
        _scaleList.Sort((a, b) => b.order.CompareTo(a.order));

        Vector3 calculatedScale = Vector3.one;
        foreach (ScaleData scale in _scaleList)
        {
            calculatedScale = calculatedScale * scale.scale;
        }

        _calculatedScale = calculatedScale;
        ChangeScale();
    }
    
    void Update()
    {
        ApplyScaleTween();
    }

    void ApplyScaleTween()
    {
        // With no tweens the tween layer keeps its last product and the transform is not rewritten
        // each frame.
        if (_scaleTweens.Count == 0) return;
        
        Vector3 calculatedScale = Vector3.one;
        foreach (ScaleTweenVirtualTransform scale in _scaleTweens)
        {
            // Multiplies component-wise, e.g. (2,1,1) and (1,0.5,1) give (2,0.5,1).
            calculatedScale = Vector3.Scale(calculatedScale, scale.scale);
        }

        _calculatedScaleTween = calculatedScale;
        ChangeScale();
    }

    protected virtual void ChangeScale()
    {
        if (scaleTransform == null) return;
        Vector3 calculatedScale = Vector3.Scale(_calculatedScale, _calculatedScaleTween);
        // Clamps x and y to 0.001..1000 and forces z to 1, e.g. a product of 0 on x becomes 0.001.
        calculatedScale = new Vector3(Mathf.Clamp(calculatedScale.x, 0.001f, 1000f), 
            Mathf.Clamp(calculatedScale.y, 0.001f, 1000f), 1f);
        if (IsFlipped) calculatedScale.x *= -1;

        scaleTransform.localScale = calculatedScale;
        Scale = calculatedScale;
        
        OnScaleChanged?.Invoke(calculatedScale);

        // Resets the held item's scale after every change of the holder's scale.
        if (_itemHolder && _itemHolder.HoldingItem)
            ItemHolder.SetItemScaleOne(_itemHolder.HoldingItem);
    }
    
    public void ChangeScale(Vector3 vector3, object obj, int order = 0)
    {
        // The command runs before local bookkeeping; when the RPC comes back here it finds the
        // local entry by scale value and only updates its order.
        CmdChangeScale(new Vector2(vector3.x, vector3.y), order);
        ScaleData data = new(new Vector2(vector3.x, vector3.y), order, obj);
        
        _scaleObjects[obj] = data;
        
        // Keeps at most one list entry per source, replacing it in place when the source already
        // has one.
        if(_scaleList.Any(x => x.source == obj) == false)
            _scaleList.Add(data);
        else
        {
            for (int i = 0; i < _scaleList.Count; i++)
            {
                if (_scaleList[i].source == obj)
                {
                    _scaleList[i] = data;
                    break;
                }
            }
        }
    }
    
    public ScaleTweenVirtualTransform GetScaleTweenVirtualTransform(object obj)
    {
        if(_scaleTweenObjects.TryGetValue(obj, out var transform))
            return transform;

        ScaleTweenVirtualTransform newTransform = new();
        _scaleTweenObjects.Add(obj, newTransform);
        _scaleTweens.Add(newTransform);
        return newTransform;
    }
    
    /// <summary>
    /// Scale Tween 끝났을 때 호출, 반드시 호출해야 함
    /// </summary>
    public void ReleaseScaleTweenVirtualTransformSource(object source)
    {
        if (_scaleTweenObjects.TryGetValue(source, out var transform))
        {
            ReleaseScaleTweenVirtualTransform(transform);
            _scaleTweenObjects.Remove(source);
        }
        else
        {
            Debug.LogError("ReleaseScaleTweenVirtualTransformSource Error");
        }
    }

    public void ReleaseScaleTweenVirtualTransform(ScaleTweenVirtualTransform scaleTweenVirtualTransform)
    {
        _scaleTweens.Remove(scaleTweenVirtualTransform);
        _scaleTweenObjects.Remove(scaleTweenVirtualTransform);
    }

    [Command(requiresAuthority = false)]
    private void CmdChangeScale(Vector2 vector2, int order)
    {
        RpcChangeScale(vector2, order);
    }

    [ClientRpc]
    private void RpcChangeScale(Vector2 vector2, int order)
    {
        ScaleData data = new(vector2, order, null);

        bool isFind = false;
        // Matches by scale value, not source, so an entry with an equal vector has its order
        // updated instead of a duplicate being added.
        foreach (ScaleData scale in _scaleList)
        {
            if (scale.scale == vector2)
            {
                scale.order = order;
                isFind = true;
                break;
            }
        }

        if (isFind == false) _scaleList.Add(data);

        ApplyScale();
    }
    
    public void UndoScale(Vector2 vector2)
    {
        CmdUndoScale(vector2);
    }
    
    public void UndoScaleSource(object source)
    {
        // Does nothing for a source that has no recorded entry.
        if (!_scaleObjects.TryGetValue(source, out var scaleData)) return;
        
        UndoScale(scaleData.scale);

        _scaleList.RemoveAll(x => x.source == source);
        _scaleObjects.Remove(source);
    }
    
    [Command(requiresAuthority = false)]
    private void CmdUndoScale(Vector2 vector2)
    {
        RpcUndoScale(vector2);
    }

    [ClientRpc]
    private void RpcUndoScale(Vector2 vector2)
    {
        // Removes every entry whose scale equals the value, including entries from other sources
        // with the same vector.
        _scaleList.RemoveAll(x => x.scale == vector2);

        ApplyScale();
    }
    
    [Serializable]
    public class ScaleData
    {
        public Vector2 scale;
        public int order;
        public object source;

        public ScaleData(Vector2 scale, int order, object source)
        {
            this.scale = scale;
            this.order = order;
            this.source = source;
        }
    }

    public void OnDespawned()
    {
        // Resetting the flip already rewrites the transform; the call at the end does so again
        // after the layers are reset.
        IsFlipped = false;
        _scaleObjects.Clear();
        _scaleList.Clear();
        
        _scaleTweenObjects.Clear();
        _scaleTweens.Clear();
        
        _calculatedScale = Vector3.one;
        _calculatedScaleTween = Vector3.one;
        
        // Returns early because the tween list has just been cleared; ChangeScale then writes unit
        // scale.
        ApplyScaleTween();
        ChangeScale();
    }
}
