/*
 * Grants the player an extra trait slot on level-ups that reach a multiple of AddSlotLevel, up to
 * the MaxSlotCount stat. The server announces each new slot with NPC text, and the local player
 * also hears a sound.
 */
using UnityEngine;
using CyvaVan.Util.Preset;
using Mirror;

namespace Traits
{
    [RequireComponent(typeof(TraitHolder), typeof(Player))]
    public class TraitSlotAdder : MonoBehaviour
    {
        Player _player;
        TraitHolder _traitHolder;

        private int _highestLevel;
        private int _previousLevel;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _traitHolder = GetComponent<TraitHolder>();
        }

        private void Start()
        {
            _player.PlayerLevel.OnLevelUp += AddTraitSlotWithLevel;
        }

        private void AddTraitSlotWithLevel(int level)
        {
            // A slot is added only while MaxTraitCount is below MaxSlotCount, e.g. a cap of 4 lets
            // a count of 3 become 4 and stops there.
            int currentMaxSlots = _traitHolder.MaxTraitCount + 1;
            var requiredMaxSlots = _player.PlayerStat.MaxSlotCount.Value;
            if (currentMaxSlots > requiredMaxSlots)
                return;

            float requiredSlotLevel = _player.PlayerStat.AddSlotLevel.Value;

            _highestLevel = Mathf.Max(_highestLevel, level);

            // Checks the highest level reached so far, so each qualifying level grants at most
            // once. With AddSlotLevel 5, reaching levels 5 and 10 each adds a slot, and a second
            // level-5 event is blocked by _previousLevel.
            if (_highestLevel % requiredSlotLevel != 0)
                return;

            if (_previousLevel == _highestLevel)
                return;

            _previousLevel = _highestLevel;

            _traitHolder.SetMaxTraitCount(_traitHolder.MaxTraitCount + 1);

            if (NetworkServer.active)
                NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(transform.position,
                    new LanguageNetworkString("Script_AddTraitSlot"), 1.0f, NPCTextType.Normal);

            if (!_player.isLocalPlayer)
                return;

            var data = new SoundData
            {
                SoundEnum = SoundEnum.TraitSlotAdd,
                AudioType = AudioType.UISFX,
                Volume = 1.0f,
                IsRandomPitch = false,
            };

            SoundManager.Instance.PlaySound(data);
        }
    }
}
