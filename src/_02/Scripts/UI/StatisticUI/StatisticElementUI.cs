/*
 * Draws one statistic column: a localized header and one pooled row per player, sorted by score.
 * SetStatistic stores the data and UpdateUI rebuilds the rows. A language change also reruns
 * UpdateUI, so the header and units follow the new language.
 */
using System.Collections.Generic;
using R3;
using TMPro;
using UnityEngine;
using ZLinq;
using OrderByType = global::OrderBy;

namespace _02.Scripts.UI.StatisticUI
{
    public class StatisticElementUI: MonoBehaviour
    {
        public StatisticType statisticType;
        public TMP_Text headerText;
        
        public StatisticUserElementUI originElement;
        
        /// <summary>
        /// Stays null until SetStatistic runs, and UpdateUI does nothing before then.
        /// </summary>
        private KeyValuePair<StatisticType, Dictionary<int, float>>? _statistic;
        private readonly List<StatisticUserElementUI> _elementUIs = new();

        private void Awake()
        {
            // The component is passed as state, so the callback reaches UpdateUI without capturing
            // it.
            LanguageManager.ObservableLanguage.Subscribe(this, (_,state) =>
            {
                state.UpdateUI();
            }).AddTo(this);
            
            // The origin element is a hidden template; rows are pooled copies placed under its
            // parent.
            originElement.gameObject.SetActive(false);
        }
        
        private void OnDestroy()
        {
            foreach (var element in _elementUIs)
                PoolManager.Release(element);
            
            _elementUIs.Clear();
        }
        
        public void SetStatistic(KeyValuePair<StatisticType, Dictionary<int, float>> statistic)
        {
            _statistic = statistic;
            UpdateUI();
        }
        
        private void UpdateUI()
        {
            if (!_statistic.HasValue)
                return;

            var statistic = _statistic.Value;
            headerText.text = LanguageManager.Text(statistic.Key.GetDescription());
            var unit = statistic.Key.GetUnit();
            // The statistic type sets the sort direction: ascending when its OrderBy is Ascending,
            // descending otherwise.
            var valueEnumerable = statistic.Key.GetOrderBy() == OrderByType.Ascending ? statistic.Value.OrderBy(x => x.Value) : statistic.Value.OrderByDescending(x => x.Value);
            // All previous rows go back to the pool before the list is rebuilt, so rows do not
            // pile up across updates.
            _elementUIs.ForEach(e => PoolManager.Release(e));
            _elementUIs.Clear();
            
            foreach (var value in valueEnumerable)
            {
                var playerName = GameStatistic.PlayerNames[value.Key];
                // The thresholds test the truncated value. 950 gives "950", 12345 gives "12K" and
                // 3000000 gives "3M". 999.7 truncates to 999, so it takes the plain F0 branch and
                // prints "1000".
                var score = (int)(value.Value) < 1_000_000 ? (int)(value.Value) < 1_000 ? $"{value.Value:F0}" : $"{value.Value / 1_000f:F0}K" : $"{value.Value / 1_000_000f:F0}M";
                var element = PoolManager.Get(originElement, originElement.transform.parent);
                // The row is marked as the viewer's own when its player id equals the local id.
                element.SetPlayer(playerName, $"{score}{unit}", value.Key == PlayerManager.LocalId);
                element.gameObject.SetActive(true);
                _elementUIs.Add(element);
            }
        }
    }
}
