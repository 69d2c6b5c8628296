using System.Collections.Generic;
using CyvaVan.Data;
using Mirror;
using R3;
using UnityEngine;

namespace Prototype.Boss.DiceBoss.Controller
{
    /// <summary>
    /// Controller for additional dice spawning with custom dice items and face management
    /// </summary>
    public class AdditionalDiceController : BossDiceController
    {
        #region Serialized Fields

        [SerializeField] private string subDiceItemId = "Item_Dice";

        #endregion

        #region Dice Spawning

        protected override void SpawnDices(uint diceCount, List<DiceFace> availableFaces)
        {
            // Array holds main dice in the first half and sub dice in the second half; slots stay
            // null on clients and when a spawn lacks DiceItemEvent.
            Dices = new DiceItemEvent[diceCount*2];

            for (int i = 0; i < diceCount; i++)
            {
                // Only the server spawns; clients leave every slot empty.
                if (!NetworkServer.active)
                    continue;

                // Get dice item from database
                var diceItem = Database.Search<Data.Items.Item>(diceItemId);


                var leftPos = new Vector2(-WorldBound.Collider2D.bounds.extents.x, 0);
                var rightPos = new Vector2(WorldBound.Collider2D.bounds.extents.x, 0);

                // Main dice are spread evenly between the bound edges; with diceCount 2 they sit
                // at 1/3 and 2/3.
                var pos = Vector2.Lerp(leftPos, rightPos, (i + 1) / (float)(diceCount + 1));

                // Spawn dice item
                var spawnedDice = ItemDataExtension.Spawn(diceItem, pos, Quaternion.identity).GetComponent<DiceItemEvent>();
                if (spawnedDice != null)
                {
                    // Set initial face
                    var face = availableFaces[i % availableFaces.Count];
                    spawnedDice.SetInitialFace(face);
                    spawnedDice.RpcSetInitialFace(face);

                    // Subscribe to face changes
                    _disposableBag.Add(spawnedDice.CurrentFace.Skip(1)
                        .Subscribe(_ => UpdateDiceState()));

                    // Store reference
                    Dices[i] = spawnedDice;
                    _currentDiceFaces.Add(face);
                }
            }
            // Second loop fills the sub-dice half using subDiceItemId instead of diceItemId.
            for (int i = (int)diceCount; i < diceCount*2; i++)
            {
                if (!NetworkServer.active)
                    continue;

                // Get dice item from database
                var diceItem = Database.Search<Data.Items.Item>(subDiceItemId);

                var leftPos = new Vector2(-WorldBound.Collider2D.bounds.extents.x, 0);
                var rightPos = new Vector2(WorldBound.Collider2D.bounds.extents.x, 0);

                // Sub dice sit half a step left of each main die, inside the bounds;
                // with diceCount 2, i = 2 and 3 give 1/6 and 1/2.
                var pos = Vector2.Lerp(leftPos, rightPos, (i - (int)diceCount + 0.5f) / (float)(diceCount + 1));

                // Spawn dice item
                var spawnedDice = ItemDataExtension.Spawn(diceItem, pos, Quaternion.identity).GetComponent<DiceItemEvent>();
                if (spawnedDice != null)
                {
                    // Set initial face
                    var face = availableFaces[i % availableFaces.Count];
                    spawnedDice.SetInitialFace(face);
                    spawnedDice.RpcSetInitialFace(face);

                    // Subscribe to face changes
                    _disposableBag.Add(spawnedDice.CurrentFace.Skip(1)
                        .Subscribe(_ => UpdateDiceState()));

                    // Store reference
                    Dices[i] = spawnedDice;
                    _currentDiceFaces.Add(face);
                }
            }
        }

        #endregion
    }
}
