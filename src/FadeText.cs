/*
 * Fades a CanvasGroup in when the local player comes within showDistance and fades it out when the
 * player moves away, using 0.3-second LitMotion alpha tweens tied to the group. A new fade starts
 * only when alpha sits at 0 or at 1, so an ongoing fade is not restarted every frame.
 */
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;

public class FadeText : MonoBehaviour
{
    /// <summary>
    /// Measured as a 2D world distance between this object and the local player.
    /// </summary>
    [SerializeField] private float showDistance = 3f; // 보이는 거리

    private CanvasGroup _canvasGroup;
    
    void Start()
    {
        _canvasGroup = GetComponent<CanvasGroup>();
    }

    void Update()
    {
        if (PlayerManager.Local == null)
            return;
        
        Vector2 playerPos = PlayerManager.Local.transform.position;
        float distance = Vector2.Distance(transform.position, playerPos);

        if (distance <= showDistance)
        {
            // This fades in only from fully hidden, while a running tween holds alpha between 0
            // and 1 and blocks new motions.
            if (!Mathf.Approximately(_canvasGroup.alpha, 0))
                return;
            
            if (!_canvasGroup)
                return;
            
            LMotion.Create(0f, 1f, 0.3f)
                .BindToAlpha(_canvasGroup)
                .AddTo(_canvasGroup);
        }
        else
        {
            if (!Mathf.Approximately(_canvasGroup.alpha, 1))
                return;
            
            if (!_canvasGroup)
                return;
            
            LMotion.Create(1f, 0f, 0.3f)
                .BindToAlpha(_canvasGroup)
                .AddTo(_canvasGroup);
        }
    }

    private void OnDisable()
    {
        if (_canvasGroup == null)
            return;
        
        // Disabling starts a fade from 1 down to 0, whatever the current alpha is.
        LMotion.Create(1f, 0f, 0.3f)
            .BindToAlpha(_canvasGroup)
            .AddTo(_canvasGroup);
    }
}
