/*
 * A roulette piece that holds one stigma id, shows that stigma's icon once the id is set, and asks
 * StigmaHolder to apply the id when requested.
 */
using Data.Stigma;
using CyvaVan.Data;
using Stigma;
using UnityEngine;

namespace UI.RouletteUI
{
    public class StigmaRoulettePiece : RoulettePiece
    {
        private string _stigmaId = string.Empty;
        
        public void RequestApply()
        {
            NetworkSingleton<StigmaHolder>.Instance.ApplyNewStigma(_stigmaId);
        }

        public void SetStigmaId(string id)
        {
            // Null becomes empty, and the change handler ignores an empty id, so the current
            // sprite stays.
            _stigmaId = id ?? string.Empty;
            OnStigmaIdChanged(string.Empty, _stigmaId);
        }

        public void OnStigmaIdChanged(string oldId, string newId)
        {
            if (string.IsNullOrEmpty(newId))
                return;
            // Lookup or icon errors are only logged, not rethrown.
            try
            {
                var stigma = Database.Search<Data.Stigma.Stigma>(newId);
                if (stigma != null && image != null)
                {
                    image.sprite = stigma.Icon.Value;
                    UpdateUI();
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"Failed to load stigma icon on change: {ex.Message}");
            }
        }
    }
}
