/*
 * Shows one child object at a time and rotates through them on a timer. Every _changeTime seconds
 * it fires the animator's Change trigger and activates the next child, wrapping back to the first
 * one.
 */
using System.Collections.Generic;
using UnityEngine;

public class UnderGroundBookOutSine : MonoBehaviour
{
    private static readonly int ChangeHash = Animator.StringToHash("Change");
    [SerializeField] private Animator _animator;
    [SerializeField] private float _changeTime = 1f;
    private float _startTime;
    
    private List<Transform> _children = new();

    private void OnEnable()
    {
        // Restarting the timer on enable gives a full interval before the first switch.
        _startTime = Time.time;
    }

    void Awake()
    {
        foreach (Transform child in transform)
        {
            _children.Add(child);
        }
    }

    private int _currentIndex = 0;

    private void Update()
    {
        // Without an animator, the children do not cycle either.
        if (_animator == null) return;
        
        if (Time.time - _startTime > _changeTime)
        {
            _animator.SetTrigger(ChangeHash);
            _startTime = Time.time;
            _currentIndex++;
            
            // The first switch shows the second child. With three children the index runs 1, 2, 0,
            // 1; with none it stays 0.
            if (_currentIndex >= _children.Count)
            {
                _currentIndex = 0;
            }

            for (var index = 0; index < _children.Count; index++)
            {
                _children[index].gameObject.SetActive(index == _currentIndex);
            }
            
            if (_children.Count == 0)
            {
                Debug.LogWarning("No children found in UnderGroundBookOutSine.");
            }
        }
    }
}
