/*
 * Swaps between an upward and a downward body by whether the object's right axis points up,
 * lifting the spin sprite 0.036 while the upward body shows.
 */
using UnityEngine;

public class MonsterBulletSpriteSetter : MonoBehaviour
{
    [SerializeField] private Transform _spinSpriteTransform;
    
    [SerializeField] private GameObject _upBody;
    [SerializeField] private GameObject _downBody;

    private void Update()
    {
        if (transform.right.y > 0)
        {
            _upBody.SetActive(true);
            _downBody.SetActive(false);
            _spinSpriteTransform.localPosition = new Vector3(0, 0.036f, 0);
        }
        else
        {
            _upBody.SetActive(false);
            _downBody.SetActive(true);
            _spinSpriteTransform.localPosition = Vector2.zero;
        }
    }
}
