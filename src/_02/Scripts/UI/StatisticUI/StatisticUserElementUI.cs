/*
 * Fills one statistic row with a player's name and formatted score. The self image and highlight
 * are shown only on the local player's row.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace _02.Scripts.UI.StatisticUI
{
    public class StatisticUserElementUI: MonoBehaviour
    {
        [SerializeField] private Sprite[] playerImages = Array.Empty<Sprite>();
        
        public TMP_Text playerNameText;
        public TMP_Text scoreText;
        
        [SerializeField]
        private Image selfImage;
        [SerializeField]
        private Image highlightImage;
        
        private void Awake()
        {
            
        }
        
        public void SetPlayer(string playerName, string score, bool isSelf)
        {
            playerNameText.text = playerName;
            scoreText.text = score;
            selfImage.enabled = isSelf;
            // The sprite index is the local player id, so the array needs an entry for each id in
            // use.
            selfImage.sprite = playerImages[PlayerManager.LocalId];
            highlightImage.enabled = isSelf;
        }
    }
}
