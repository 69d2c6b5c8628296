/*
 * A coroutine builds a 10x10 grid of Image dots from the sliced logo sprites and fades in. It
 * changes one dot and plays a breathing sound with text, then fades out. It then destroys the
 * dots, shows the flash warning, and loads the "NewMenu" scene.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;
using Setting;

public class IntroController : MonoBehaviour
{
    [FormerlySerializedAs("_gridLayout")] [SerializeField] private GridLayoutGroup gridLayout;
    [FormerlySerializedAs("_text")] [SerializeField] private TMP_Text text;
    [FormerlySerializedAs("_fade")] [SerializeField] private Image fade;
    [FormerlySerializedAs("_audioSource")] [SerializeField] private AudioSource audioSource;
    [SerializeField] private TMP_Text flashWarning;

    private Vector2Int DotCount { get; } = new(10, 10);

    /// <summary>
    /// Indexed as [x, y], with the same size as DotCount.
    /// </summary>
    private IntroDot[,] IntroDots { get; } = new IntroDot[10, 10];

    private System.Collections.IEnumerator Start()
    {
        text.enabled = false;
        flashWarning.enabled = false;

        var sprites = Resources.LoadAll<Sprite>("Sprite/LorbeRoLogo");

        //인트로 시작
        for (var y = 0; y < DotCount.y; y++)
        {
            for (var x = 0; x < DotCount.x; x++)
            {
                var index = new Vector2Int(x, y);
                // Inside the loop y never equals DotCount.y, so the index is always (2+y)*10+x.
                // Sprite rows 0 and 1 are skipped, and the highest index used is 119.
                var spriteIndex =
                    y == DotCount.y ? x :
                    (2 + y) * DotCount.x + x;
                var dot = CreateDot(index, sprites[spriteIndex]);
                IntroDots[dot.Index.x, dot.Index.y] = dot;
            }
        }
        // This dot starts with sprites[24] from the loop. It is switched to sprites[23] here and
        // back to sprites[24] when the sound plays.
        var lastDot = IntroDots[4, 0];
        lastDot.SetSprite(sprites[2 * DotCount.x + 3]);

        yield return fade.DOFade(0, 1).WaitForCompletion();
        yield return new WaitForSeconds(0.7f);

        //숨소리 재생
        audioSource.volume = Settings.Game.Audio.Effects.Value.CurrentValue / 100f;
        audioSource.Play();

        lastDot.SetSprite(sprites[2 * DotCount.x + 4]);
        text.enabled = true;
        yield return new WaitForSeconds(1);

        yield return fade.DOFade(1, 0.5f).WaitForCompletion();
        text.enabled = false;

        //인트로 삭제
        var data = IntroDots;
        // GetUpperBound is inclusive, so the loops below use <=.
        var row = data.GetUpperBound(0);
        var column = data.GetUpperBound(1);

        for (var rowIndex = data.GetLowerBound(0); rowIndex <= row; rowIndex++)
        {
            for (var colIndex = data.GetLowerBound(1); colIndex <= column; colIndex++)
            {
                Destroy(data[rowIndex, colIndex].gameObject);
            }
        }

        flashWarning.enabled = true;
        yield return fade.DOFade(0, 0.5f).WaitForCompletion();

        yield return new WaitForSeconds(3);
        SceneLoader.LoadScene("NewMenu", false);
    }

    /// <summary>
    /// The Image must be added before Initialize runs, because Initialize looks it up with
    /// GetComponent. Parenting with worldPositionStays false lets the grid layout place the dot.
    /// </summary>
    private IntroDot CreateDot(Vector2Int index, Sprite sprite)
    {
        var obj = new GameObject();
        var dot = obj.AddComponent<IntroDot>();
        _ = obj.AddComponent<Image>();

        dot.transform.SetParent(gridLayout.transform, false);
        dot.Initialize(index, sprite);

        return dot;
    }
}
