/*
 * Thin wrapper letting other code set the string and color of one serialized TextMeshPro label.
 */
using TMPro;
using UnityEngine;

namespace Scripts.Room.Event.Devil
{
    public class PlayerMoveText : MonoBehaviour
    {
        [SerializeField] private TMP_Text text;

        public void SetText(string text)
        {
            this.text.text = text;
        }

        public void SetColor(Color color)
        {
            text.color = color;
        }
    }
}
