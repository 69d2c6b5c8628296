/*
 * Mirrors an item collector's session as a list of pooled per-item elements, one for each needed
 * item at the matching index. Awake subscribes to the collector's start, collect and end events.
 * Session start rebuilds the list, each collected item refreshes its element and may flash the
 * panel, and session end hides the panel and releases the elements. Update fades and slides the
 * panel in while the local player is within showDistance or isAlwaysShow is set, and out
 * otherwise. Start caches the CanvasGroup after Awake has run, and OnSpawned repeats Awake's
 * initial check when the object is reused.
 */
using System.Collections.Generic;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;

public class RequiredMaterialUI : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private ItemDetector.ItemCollector itemCollector;
    [SerializeField] private bool isAlwaysShow;
    [SerializeField] private RequiredItemStackUI originElement;
    [SerializeField] private Transform elementParent;
    [SerializeField] private float showDistance = 3f;
    
    /// <summary>
    /// Kept parallel to session.NeededItems, so element i shows needed item i.
    /// </summary>
    private readonly List<RequiredItemStackUI> _elements = new List<RequiredItemStackUI>();
    
    private CanvasGroup _canvasGroup;
    /// <summary>
    /// Resting local X; the slides move between this value and a point 0.5 units to its left.
    /// </summary>
    private float _initialPositionX;
    
    private void Awake()
    {
        itemCollector.OnSessionStarted += OnSessionStarted;
        itemCollector.OnItemCollected += OnItemCollected;
        itemCollector.OnSessionEnded += OnSessionEnded;
        
        // A session already running at creation gets its elements built at once instead of waiting
        // for the start event.
        if (itemCollector.Session.IsAvailable)
        {
            OnSessionStarted(itemCollector.Session);
            return;
        }
        
        Hide();
    }
    private void Start()
    {
        _canvasGroup = GetComponent<CanvasGroup>();
        _initialPositionX = transform.localPosition.x;
    }
    
    private void Update()
    {
        if (PlayerManager.Local == null)
        {
            return;
        }
        
        if (!itemCollector.Detector.IsDetectable.Value)
        {
            return;
        }
        
        var playerPosition = (Vector2)PlayerManager.Local.transform.position;
        
        // Both positions are compared as Vector2, so depth is ignored. With showDistance 3, a
        // player 2.5 units away takes the fade-in branch.
        if (Vector2.Distance(itemCollector.transform.position, playerPosition) <= showDistance || isAlwaysShow)
        {
            // Fade-in starts only from a fully hidden panel; a mid-fade alpha such as 0.4 returns
            // here, so staying in range does not restart the motion every frame.
            if (!Mathf.Approximately(_canvasGroup.alpha, 0))
            {
                return;
            }
            
            if (!_canvasGroup)
            {
                return;
            }
            
            LMotion.Create(0f, 1f, 0.3f)
                .BindToAlpha(_canvasGroup)
                .AddTo(_canvasGroup);
            
            // Slides in from 0.5 units left of the resting X over 0.3 seconds with OutQuad,
            // alongside the fade.
            LMotion.Create(_initialPositionX - 0.5f, _initialPositionX, 0.3f)
                .WithEase(Ease.OutQuad)
                .BindToLocalPositionX(transform);
            
            return;
        }
        
        // Out of range, the fade-out starts only from full opacity, for the same reason as the
        // fade-in check.
        if (!Mathf.Approximately(_canvasGroup.alpha, 1))
        {
            return;
        }
        
        if (!_canvasGroup)
        {
            return;
        }
        
        LMotion.Create(1f, 0f, 0.3f)
            .BindToAlpha(_canvasGroup)
            .AddTo(_canvasGroup);
        
        LMotion.Create(_initialPositionX, _initialPositionX - 0.5f, 0.3f)
            .WithEase(Ease.InQuad)
            .BindToLocalPositionX(transform);
    }
    
    private void OnDestroy()
    {
        itemCollector.OnSessionStarted -= OnSessionStarted;
        itemCollector.OnItemCollected -= OnItemCollected;
        itemCollector.OnSessionEnded -= OnSessionEnded;
    }
    
    private void Show()
    {
        gameObject.SetActive(true);
    }
    
    private void Hide()
    {
        gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Activates the panel and fades it from 1 to 0 over 1.35 seconds, but only when the player is
    /// out of range and isAlwaysShow is off. In range, Update already keeps the panel visible. The
    /// faded panel ends at alpha 0, so Update's fade-out branch leaves it alone.
    /// </summary>
    public void ShowAndFade()
    {
        if (!itemCollector.Detector.IsDetectable.Value)
        {
            return;
        }
        
        if (isAlwaysShow)
        {
            return;
        }
        
        if (Vector2.Distance(itemCollector.transform.position, PlayerManager.Local.transform.position) <= showDistance)
        {
            return;
        }
        
        Show();
        
        if (!_canvasGroup)
        {
            return;
        }
        
        LMotion.Create(1f, 0f, 1.35f)
            .BindToAlpha(_canvasGroup)
            .AddTo(_canvasGroup);
    }
    
    private void OnSessionEnded(ItemCollectSession session)
    {
        Hide();
        
        // Each element returns to the pool, and the list is emptied so a later session starts from
        // nothing.
        foreach (var element in _elements)
        {
            PoolManager.Release(element.gameObject);
        }
        
        _elements.Clear();
    }
    
    private void OnItemCollected(ItemCollectSession session, int index)
    {
        // Indices outside the session's needed items, or beyond the elements built, are ignored.
        if (index < 0 || index >= session.NeededItems.Length)
        {
            return;
        }
        
        if (index >= _elements.Count)
        {
            return;
        }
        
        _elements[index].SetItemStack(session, index);
        ShowAndFade();
    }
    
    private void OnSessionStarted(ItemCollectSession session)
    {
        Show();
        
        // Elements left over from an earlier session are destroyed before the list is rebuilt.
        foreach (var element in _elements)
        {
            Destroy(element.gameObject);
        }
        
        _elements.Clear();
        
        for (int i = 0; i < session.NeededItems.Length; i++)
        {
            var element = PoolManager.Get(originElement, elementParent);
            // If the pooled element was inactive, activating it runs its OnEnable, which restores
            // full alpha before the stack is set.
            element.gameObject.SetActive(true);
            element.SetItemStack(session, i);
            _elements.Add(element);
        }
    }

    /// <summary>
    /// Repeats the Awake check when the object comes back from the pool.
    /// </summary>
    public void OnSpawned()
    {
        if (itemCollector.Session.IsAvailable)
        {
            OnSessionStarted(itemCollector.Session);
            return;
        }
        
        Hide();
    }

    public void OnDespawned()
    {
    }
}
