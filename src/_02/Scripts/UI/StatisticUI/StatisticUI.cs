/*
 * Finds every StatisticElementUI among its children, including inactive ones, and passes each one
 * the statistic of its type. This runs once in Awake with the current statistics and again on each
 * GameStatistic update. The static handler is removed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace _02.Scripts.UI.StatisticUI
{
    public class StatisticUI: MonoBehaviour
    {
        private StatisticElementUI[] _elements = Array.Empty<StatisticElementUI>();
        
        private void Awake()
        {
            _elements = GetComponentsInChildren<StatisticElementUI>(true);
            SetStatistics(GameStatistic.Statistics);
            GameStatistic.OnUpdated += OnUpdated;
        }

        private void OnDestroy()
        {
            GameStatistic.OnUpdated -= OnUpdated;
        }

        private void OnUpdated()
        {
            SetStatistics(GameStatistic.Statistics);
        }

        private void SetStatistics(Dictionary<StatisticType, Dictionary<int, float>> statistics)
        {
            foreach (var statistic in statistics)
            {
                // A null statistic is logged and skipped rather than passed on.
                if (statistic.Value == null)
                {
                    Debug.LogWarning($"Statistic {statistic.Key} is null");
                    continue;
                }
                // A type with no matching child gets null from Array.Find and is ignored.
                var element = Array.Find(_elements, (e) => e.statisticType == statistic.Key);
                if (element != null)
                    element.SetStatistic(statistic);
            }
        }
    }
}
