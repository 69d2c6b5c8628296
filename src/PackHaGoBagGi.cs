/*
 * Flies a copy of a UI image from a source image's position and size to a target image's. Each
 * PackGoGo call takes an idle Image from _notUsingImage or creates a hidden child, then starts an
 * async tween that runs alongside any others. The tween follows the target as it moves, adds a
 * curved vertical lift, and then hides the copy and returns it to the idle list. _images keeps
 * every created copy so that OnDestroy can remove them all.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Object = UnityEngine.Object;

[SingletonLifeTime(LifeTime.Scene)]
public class PackHaGoBagGi : MonoSingleton<PackHaGoBagGi>
{
    public float SecDuration
    {
        get => secDuration;
        set => secDuration = value;
    }

    public float Duration
    {
        get => duration;
        set => duration = value;
    }

    /// <summary>
    /// An idle image is in both lists; an image in flight is only in _images.
    /// </summary>
    private readonly List<Image> _images = new();
    private readonly List<Image> _notUsingImage = new();

    [FormerlySerializedAs("_moveTweenCurve")] [SerializeField] private AnimationCurve moveTweenCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    [FormerlySerializedAs("_heightTweenCurve")] [SerializeField] private AnimationCurve heightTweenCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    [FormerlySerializedAs("_yHeightTweenCurve")] [SerializeField] private AnimationCurve yHeightTweenCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    /// <summary>
    /// World units added to y, scaled by yHeightTweenCurve.
    /// </summary>
    [FormerlySerializedAs("_yMove")] [SerializeField] private float yMove = 1f;

    [FormerlySerializedAs("_duration")] [SerializeField] private float duration = 1f;
    [FormerlySerializedAs("_secDuration")] [SerializeField] private float secDuration = 1f;

    public void PackGoGo(Image image, Image targetImage)
    {
        if (image == null)
        {
            Debug.LogError("Image is null. Cannot pack.");
            return;
        }

        Image packImage = GetImage();
        PackImageAsync(packImage, image, targetImage, duration).Forget();
    }
    
    private Image GetImage()
    {
        // not using 이미지가 있다면 그 이미지를 반환
        if (_notUsingImage.Count > 0)
        {
            // A reused image keeps its old sprite and size until PackImageAsync sets them.
            Image reusedImage = _notUsingImage[0];
            _notUsingImage.RemoveAt(0);
            return reusedImage;
        }

        // 없다면 새로 생성 후 반환
        Image newImage = CreateNewImage();
        _images.Add(newImage);
        return newImage;
    }


    private Image CreateNewImage()
    {
        GameObject imageObject = new("PackImage");
        // Kept inactive so it stays hidden until its first flight has placed it.
        imageObject.SetActive(false);
        
        Image packImage = imageObject.AddComponent<Image>();
        imageObject.transform.SetParent(transform);
        packImage.gameObject.layer = LayerMask.NameToLayer("UI");

        return packImage;
    }

    private async UniTask PackImageAsync(Image image, Image startImage, Image targetImage, float duration)
    {
        // The start is captured once, so later moves of the source don't affect the flight.
        Vector3 startPos = startImage.rectTransform.position;
        Vector2 startSize = startImage.rectTransform.sizeDelta;
        
        image.sprite = startImage.sprite;
        image.transform.localScale = Vector3.one;
        image.rectTransform.position = startPos;
        
        float elapsedTime = 0f;
        image.gameObject.SetActive(true);
        
        while (elapsedTime < duration)
        {
            // Unscaled time keeps the tween running when timeScale is 0. The clamp lands the final
            // frame on the curve end: duration 1 and elapsed 1.02 give t = 1.
            elapsedTime += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsedTime / duration);

            // The target is read every frame, so the copy follows a moving target.
            Vector3 targetPos = targetImage.rectTransform.position;
            Vector2 targetSize = targetImage.rectTransform.sizeDelta;

            Vector2 currentPos = Vector2.LerpUnclamped(startPos, targetPos, moveTweenCurve.Evaluate(t));
            // With yMove 1 and the curve at 0.5, the copy sits 0.5 units above the straight path.
            currentPos.y += yHeightTweenCurve.Evaluate(t) * yMove;
            
            Vector2 currentSize = Vector2.LerpUnclamped(startSize, targetSize, heightTweenCurve.Evaluate(t));

            image.rectTransform.position = new Vector3(currentPos.x, currentPos.y, image.transform.parent.position.z);
            image.rectTransform.sizeDelta = currentSize;

            // If duration is 0 or less, the loop is skipped and the image goes straight back to
            // the idle list.
            await UniTask.Yield(PlayerLoopTiming.TimeUpdate);
        }
        
        image.gameObject.SetActive(false);
        _notUsingImage.Add(image);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        foreach (Image image in _images)
        {
            if (image != null)
            {
                Destroy(image.gameObject);
            }
        }
    }
}
