using Mirror;
using UnityEngine;

/// <summary>
/// The face and body drawn on a snake tail segment. A segment that holds a swallowed player shows
/// that player's face (by index in the player list, -1 for none); middle segments draw a body,
/// the last one the tail's end.
/// </summary>
public class SnakeTailFaceControl : NetworkBehaviour
{
    [SerializeField] private SpriteRenderer _faceRenderer;
    [SerializeField] private Sprite[] _playerFaces = System.Array.Empty<Sprite>();
    [SerializeField] private SpriteRenderer _bodyRenderer;
    [SerializeField] private Sprite _bodySprite;
    [SerializeField] private Sprite _tailEndSprite;

    [ClientRpc]
    public void RpcSetFace(int playerIndex)
    {
        bool hasFace = playerIndex >= 0 && playerIndex < _playerFaces.Length;
        _faceRenderer.gameObject.SetActive(hasFace);
        if (hasFace)
        {
            _faceRenderer.sprite = _playerFaces[playerIndex];
        }
    }

    [ClientRpc]
    public void RpcSetBody(bool isBody)
    {
        _bodyRenderer.sprite = isBody ? _bodySprite : _tailEndSprite;
    }
}
