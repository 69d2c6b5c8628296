/*
 * Leaves fading copies of a SpriteRenderer's current sprite while IsOn is set. Update spawns a
 * copy at each interval, and each copy fades along a gradient over AfterimageDuration, then
 * destroys itself. Pool callbacks reset the timer and destroy leftover copies.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

public class SpriteRendererAfterimage : MonoBehaviour, IPoolable
{
    public float AfterimageInterval = 0.1f;
    public float AfterimageDuration = 0.5f;

    /// <summary>
    /// Sampled from 0 at spawn to 1 at the end of the fade.
    /// </summary>
    [SerializeField] protected Gradient AfterimageColor;
    [SerializeField] private bool _useSameParent;
    
    private List<GameObject> _createdAfterimages = new();

    protected SpriteRenderer SpriteRenderer;
    private float _time;

    // Capture Current Animation Info
    public Vector2 CurrentRootOffset;
    public Quaternion CurrentRootRotation;
    public bool IsOn;

    #region IUnityMessage

    private void Awake()
    {
        SpriteRenderer = GetComponent<SpriteRenderer>();
    }

    private void Update()
    {
        // _time advances by whole intervals but never lags more than one frame behind, so a
        // stall does not create a burst of afterimages.
        if (Time.time - _time > AfterimageInterval && IsOn)
        {
            CreateAfterimage();
            // For example, with an interval of 0.1, _time 1.0, a frame at 1.5 and deltaTime 0.02,
            // _time becomes max(1.1, 1.48), which is 1.48.
            _time = Mathf.Max(_time + AfterimageInterval, Time.time - Time.deltaTime);
        }
    }

    #endregion

    #region Unity Custom Method

    public virtual void CreateAfterimage()
    {
        var wrapper = new GameObject("Afterimage", typeof(SortingGroup));
        // The wrapper's sorting group sorts at root level, so the copy ignores the sorting groups
        // of its parents.
        wrapper.GetComponent<SortingGroup>().sortAtRoot = true;
        var afterimage = new GameObject("Sprite", typeof(SpriteRenderer));
        afterimage.transform.SetParent(wrapper.transform);

        if (_useSameParent)
        {
            // Otherwise the wrapper stays at the scene root and does not move with the character.
            wrapper.transform.SetParent(transform.parent);
        }
        
        // Use Last Animation Info
        afterimage.transform.localPosition = CurrentRootOffset;
        if (CurrentRootRotation != Quaternion.identity)
        {
            afterimage.transform.localRotation = CurrentRootRotation;
        }

        var spriteRenderer = afterimage.GetComponent<SpriteRenderer>();

        spriteRenderer.sprite = SpriteRenderer.sprite;
        spriteRenderer.material = SpriteRenderer.material;
        spriteRenderer.color = AfterimageColor.Evaluate(0);
        // One order below the source so the copy draws behind it.
        spriteRenderer.sortingOrder = SpriteRenderer.sortingOrder - 1;
        
        // World position and scale come from the root transform; the child sprite then adds
        // CurrentRootOffset on top.
        wrapper.transform.position = transform.root.position;
        wrapper.transform.localScale = transform.root.localScale;
        Fade(wrapper, spriteRenderer, AfterimageDuration).Forget();
        
        _createdAfterimages.Add(wrapper);
    }

    protected async UniTask Fade(GameObject afterimage, SpriteRenderer renderer, float duration)
    {
        // The token ends the fade loop if the copy is destroyed first, for example by OnDespawned.
        var ct = afterimage.GetCancellationTokenOnDestroy();
        var startTime = Time.time;

        while (Time.time - startTime < duration)
        {
            renderer.color = AfterimageColor.Evaluate((Time.time - startTime) / duration);
            await UniTask.Yield(ct);
        }

        Destroy(afterimage);
    }

    #endregion

    #region IPool

    public void OnSpawned()
    {
        // Resets the timer so the first copy comes one interval after IsOn is set, not at once.
        _time = Time.time;
        IsOn = false;
    }

    public void OnDespawned()
    {
        // Remove Created Afterimage
        IsOn = false;

        // Copies that have already faded are destroyed Unity objects, so the null check skips
        // them.
        foreach (var afterimage in _createdAfterimages)
        {
            if (afterimage != null)
            {
                Destroy(afterimage);
            }
        }

        _createdAfterimages.Clear();
    }

    #endregion
}
