/*
 * Shows a long leaderboard by keeping all entry data but creating rows only for indices near the
 * viewport, reusing hidden rows from a queue. Content height is count × ENTRY_HEIGHT, so the
 * ScrollRect scrolls as if every row existed. Each scroll change recomputes the index range, pools
 * rows outside it and binds pooled rows to new indices through their LeaderboardEntry property.
 * The cached first and last indices let an unchanged range skip all work.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Steam.UI
{
	[RequireComponent(typeof(ScrollRect))]
	public class LeaderboardVirtualScrollView : MonoBehaviour
	{
		[SerializeField] private LeaderboardEntryUI entryPrefab;
		[SerializeField] private RectTransform content;
		[SerializeField] private RectTransform viewport;
		
		/// <summary>
		/// Every row is exactly this tall, and row i sits at y = -i × 100 from the content top.
		/// </summary>
		private const float ENTRY_HEIGHT = 100f;
		/// <summary>
		/// Extra rows kept before the visible range, and twice this many after it.
		/// </summary>
		private const int BUFFER_SIZE = 2;
		
		private ScrollRect _scrollRect;
		private readonly List<LeaderboardEntry> _allEntries = new ();
		/// <summary>
		/// Maps a data index to the row currently showing it.
		/// </summary>
		private readonly Dictionary<int, LeaderboardEntryUI> _activeEntries = new ();
		private readonly Queue<LeaderboardEntryUI> _entryPool = new ();
		
		/// <summary>
		/// -1 means no range is cached, so the next update cannot take the early return.
		/// </summary>
		private int _firstVisibleIndex = -1;
		private int _lastVisibleIndex = -1;

		private void Awake()
		{
			_scrollRect = GetComponent<ScrollRect>();
			
			// Position content at top (anchor top, stretched horizontally)
			content.anchorMin = new Vector2(0, 1);
			// Top anchoring makes anchoredPosition.y 0 at the top and growing as the list scrolls
			// down, which UpdateVisibleEntries relies on.
			content.anchorMax = new Vector2(1, 1);
			content.pivot = new Vector2(0.5f, 1);
			content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0);
		}

		private void Start()
		{
			_scrollRect.onValueChanged.AddListener(OnScrollValueChanged);
			
			// Hide the original prefab
			if (entryPrefab != null)
			{
				// Clones copy this inactive state, but UpdateVisibleEntries activates every row it
				// places.
				entryPrefab.gameObject.SetActive(false);
			}
		}

		public void SetEntries(List<LeaderboardEntry> entries)
		{
			_allEntries.Clear();
			_allEntries.AddRange(entries);
			
			// Set content height
			float contentHeight = _allEntries.Count * ENTRY_HEIGHT;
			content.sizeDelta = new Vector2(content.sizeDelta.x, contentHeight);
			
			// Reset scroll position to top using anchoredPosition
			content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0);
			_scrollRect.verticalNormalizedPosition = 1f;
			
			// Clear existing entries
			foreach (var kvp in _activeEntries)
			{
				ReturnToPool(kvp.Value);
			}
			// The dictionary is cleared only after the loop, because changing it during
			// enumeration throws.
			_activeEntries.Clear();
			
			_firstVisibleIndex = -1;
			_lastVisibleIndex = -1;
			
			// Force rebuild to ensure proper sizing
			Canvas.ForceUpdateCanvases();
			UpdateVisibleEntries();
		}

		public void AddEntry(LeaderboardEntry entry)
		{
			_allEntries.Add(entry);
			// Scroll and cache are kept, so the new row is built only if it falls inside the
			// recomputed range.
			float contentHeight = _allEntries.Count * ENTRY_HEIGHT;
			content.sizeDelta = new Vector2(content.sizeDelta.x, contentHeight);
			UpdateVisibleEntries();
		}

		public void ClearEntries()
		{
			_allEntries.Clear();
			
			// Return all active entries to pool
			foreach (var kvp in _activeEntries)
			{
				ReturnToPool(kvp.Value);
			}
			_activeEntries.Clear();
			
			content.sizeDelta = new Vector2(content.sizeDelta.x, 0);
			_firstVisibleIndex = -1;
			_lastVisibleIndex = -1;
		}

		private void OnScrollValueChanged(Vector2 scrollPosition)
		{
			UpdateVisibleEntries();
		}

		private void UpdateVisibleEntries()
		{
			if (_allEntries.Count == 0)
				return;

			// Calculate visible range
			// content.anchoredPosition.y is positive when scrolled down
			float viewportHeight = viewport.rect.height;
			float scrollY = Mathf.Abs(content.anchoredPosition.y);
			
			// Example: viewport 550 and scrollY 730 give visibleCount ceil(5.5)+1 = 7,
			// firstVisible 7-2 = 5, lastVisible min(count-1, 5+7+4) = 16.
			int visibleCount = Mathf.CeilToInt(viewportHeight / ENTRY_HEIGHT) + 1;
			int firstVisible = Mathf.Max(0, Mathf.FloorToInt(scrollY / ENTRY_HEIGHT) - BUFFER_SIZE);
			int lastVisible = Mathf.Min(_allEntries.Count - 1, firstVisible + visibleCount + (BUFFER_SIZE * 2));

			// If range hasn't changed, return early
			if (firstVisible == _firstVisibleIndex && lastVisible == _lastVisibleIndex)
				return;

			// Remove entries that are no longer visible
			var toRemove = new List<int>();
			foreach (var kvp in _activeEntries)
			{
				if (kvp.Key < firstVisible || kvp.Key > lastVisible)
				{
					toRemove.Add(kvp.Key);
					ReturnToPool(kvp.Value);
				}
			}
			
			foreach (var index in toRemove)
			{
				_activeEntries.Remove(index);
			}

			// Add new entries that are now visible
			for (int i = firstVisible; i <= lastVisible; i++)
			{
				if (!_activeEntries.ContainsKey(i))
				{
					var entry = GetFromPool();
					entry.gameObject.SetActive(true);
					
					// Position the entry
					var rectTransform = entry.GetComponent<RectTransform>();
					// Passing false keeps the local layout values instead of preserving world
					// position.
					rectTransform.SetParent(content, false);
					rectTransform.anchorMin = new Vector2(0, 1);
					rectTransform.anchorMax = new Vector2(1, 1);
					rectTransform.pivot = new Vector2(0.5f, 1);
					// Negative y because rows stack downward from the top pivot.
					rectTransform.anchoredPosition = new Vector2(0, -i * ENTRY_HEIGHT);
					rectTransform.sizeDelta = new Vector2(0, ENTRY_HEIGHT);
					
					// Set the entry data
					entry.LeaderboardEntry.Value = _allEntries[i];
					_activeEntries[i] = entry;
				}
			}

			_firstVisibleIndex = firstVisible;
			_lastVisibleIndex = lastVisible;
		}

		private LeaderboardEntryUI GetFromPool()
		{
			if (_entryPool.Count > 0)
			{
				return _entryPool.Dequeue();
			}
			
			return Instantiate(entryPrefab);
		}

		private void ReturnToPool(LeaderboardEntryUI entry)
		{
			// The row's data is cleared before it is hidden and queued, so a reused row never
			// shows stale data.
			entry.ResetEntry();
			entry.LeaderboardEntry.Value = null;
			entry.gameObject.SetActive(false);
			_entryPool.Enqueue(entry);
		}

		private void OnDestroy()
		{
			_scrollRect.onValueChanged.RemoveListener(OnScrollValueChanged);
			
			// Clean up all entries
			foreach (var kvp in _activeEntries)
			{
				// Skips rows Unity has already destroyed.
				if (kvp.Value != null)
				{
					Destroy(kvp.Value.gameObject);
				}
			}
			
			foreach (var entry in _entryPool)
			{
				if (entry != null)
				{
					Destroy(entry.gameObject);
				}
			}
		}
	}
}
