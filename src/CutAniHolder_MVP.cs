using TMPro;
using UnityEngine;

/// <summary>
/// The MVP cut-in, which names the player who dealt the most damage in the boss fight.
/// </summary>
public class CutAniHolder_MVP : CutAniHolder
{
    [SerializeField] private TMP_Text _nameText;

    public void SetMVP(int playerId)
    {
        var player = PlayerManager.GetPlayer(playerId);
        _nameText.text = player != null ? player.Username : string.Empty;
    }
}
