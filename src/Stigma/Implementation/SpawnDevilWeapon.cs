/*
 * Places five weapon stands around the roulette position and completes one frame later. One stand
 * always holds the scythe, and the others hold up to four other randomly chosen weapons from the
 * database. The state starts at 1 and the objective is met at zero or below, so the delayed
 * decrement finishes the stigma after the stands have been placed.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data;
using Data.Weapons;
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;
using ZLinq;

namespace Stigma.Implementation
{
    public class SpawnDevilWeapon : Stigma<int>
    {
        /// <summary>
        /// Loaded lazily from its resource path; if the prefab is missing, no stands are spawned,
        /// but the decrement still runs.
        /// </summary>
        private readonly LazyResource<GameObject> _standPrefab = new("Network/Items/Enviourment/DevilWeaponStand");

        protected override string UpgradeId => "Stigma_SpawnDevilWeapon";
        protected override int InitialState => 1;

        /// <summary>
        /// Five offsets, one per stand, measured from the roulette position.
        /// </summary>
        private static readonly Vector3[] Offsets = new Vector3[]
        {
            new(-3.5f, -3.0f), new(-1.75f, -1.0f), new(0.0f, -2.0f), new(1.75f, -1.0f), new(3.5f, -3.0f),
        };

        protected override bool ConditionObjective(int state)
        {
            return state <= 0;
        }

        protected override void OnCmdApply()
        {
            SpawnStands();
            DecreaseConditionStateDelayed().Forget();
        }

        private void SpawnStands()
        {
            if (_standPrefab.Value == null) return;

            Vector3 roulettePosition = StigmaHolder.GetRoulettePosition();

            List<string> selectedWeapons = Database.GetAll<DarkLegendWeaponStat>()
                .AsValueEnumerable()
                .Where(x => x.Id != "Item_Scythe")
                .Select(x => x.Id)
                .ToList();

            // A Fisher–Yates shuffle, so every order of the non-scythe weapons is equally likely.
            for (int i = selectedWeapons.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (selectedWeapons[i], selectedWeapons[j]) = (selectedWeapons[j], selectedWeapons[i]);
            }

            List<string> weaponsToSpawn = new List<string>();

            // Takes the first four shuffled weapons, or all of them if there are fewer than four.
            for (int i = 0; i < Mathf.Min(4, selectedWeapons.Count); i++)
            {
                weaponsToSpawn.Add(selectedWeapons[i]);
            }

            weaponsToSpawn.Add("Item_Scythe");

            // The list is shuffled again so the scythe's stand position is random as well.
            for (int i = weaponsToSpawn.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (weaponsToSpawn[i], weaponsToSpawn[j]) = (weaponsToSpawn[j], weaponsToSpawn[i]);
            }

            for (int i = 0; i < Offsets.Length; i++)
            {
                Vector3 targetPos = roulettePosition + Offsets[i];
                // Stands are taken from the network pool at each offset; a stand without a
                // DevilWeaponStand component gets no weapon id.
                GameObject standObj = NetworkPoolManager.Get(_standPrefab.Value, targetPos, Quaternion.identity);
                
                if (standObj.TryGetComponent(out DevilWeaponStand stand))
                {
                    stand.SetWeaponId(weaponsToSpawn[i]);
                }
            }
        }
        
        private async UniTaskVoid DecreaseConditionStateDelayed()
        {
            // Waiting one frame lets the stands spawn before the state reaches 0 and the objective
            // is met.
            await UniTask.DelayFrame(1);
            ConditionState--;
        }

        public override bool Weaved() => true;
    }
}
