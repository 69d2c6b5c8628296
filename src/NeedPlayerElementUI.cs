/*
 * Displays one player's face sprite, taken from that player's object controller.
 */
using UnityEngine;
using UnityEngine.UI;

public class NeedPlayerElementUI : MonoBehaviour
{
    [SerializeField] private Image image;

    public void SetPlayer(Player player)
    {
        image.sprite = player.PlayerObjectController.PlayerFaceSprite;
    }
}
