/*
 * Holds a piece's data in a reactive property, and each new value renames the GameObject, in the
 * editor as well as in play.
 */
using R3;
using UI.GameTooltips;
using UnityEngine;
using UnityEngine.UI;

namespace UI.RouletteUI
{
    [ExecuteAlways]
    public class RoulettePiece : MonoBehaviour
    {
        [SerializeField] public Image image;
        
        public readonly ReactiveProperty<RoulettePieceData> Data = new();
        
        private void Awake()
        {
            // The subscription is disposed together with the component.
            Data.Subscribe(OnDataChanged).AddTo(this);
        }
        
        private void OnDataChanged(RoulettePieceData data)
        {
            // Pieces without an image skip updates from Data; RoulettePieces also calls UpdateUI
            // directly.
            if (image == null)
                return;
            
            UpdateUI();
        }
        
        public virtual void UpdateUI()
        {
            if (Data.Value == null)
                return;
            
            // For example, RoulettePiece_Unknown_2 for a null result at index 2.
            gameObject.name = $"RoulettePiece_{Data.Value.result?.ToString() ?? "Unknown"}_{Data.Value.index}";
        }
    }
}
