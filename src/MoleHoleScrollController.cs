/*
 * Fakes endless vertical motion in a shaft. Two copies of a wall prefab, stacked one wall height
 * apart, move up each frame and wrap around, while the floor sprite's material offset shifts
 * downward. Scrolling runs only while this object's Map is the current map.
 */
using UnityEngine;

public class MoleHoleScrollController : MonoBehaviour
{
    [SerializeField] private float _wallScrollSpeed = 1;
    [SerializeField] private float _floorScrollSpeed = 1;
    
    [SerializeField] private GameObject _scrollWallPrefab;
    [SerializeField] private float _scrollWallHeight;
    [SerializeField] private SpriteRenderer _scrollBottomSpriteRenderer;
    
    
    private GameObject[] _scrollWalls;
    
    
    private float _wallOffset;
    
    public static readonly int OffsetHash = Shader.PropertyToID("_Offset");
    
    private Map _map;
    
    private void Start()
    {
        _map = GetComponent<Map>();
        
        // The template stays inactive, so only the instantiated copies show.
        _scrollWallPrefab.SetActive(false);
        _scrollWalls = new GameObject[2];
        for (int i = 0; i < _scrollWalls.Length; i++)
        {
            _scrollWalls[i] = Instantiate(_scrollWallPrefab, transform);
            _scrollWalls[i].transform.localPosition = new Vector3(0, -i * _scrollWallHeight, 0);
            _scrollWalls[i].SetActive(true);
        }
        _wallOffset = _scrollWallHeight;
    }

    private void Update()
    {
        if (MonoSingleton<MapManager>.Instance.CurrentMap != _map) return;
        for (int i = 0; i < _scrollWalls.Length; i++)
        {
            var wall = _scrollWalls[i];
            var wallPos = wall.transform.localPosition;
            wallPos.y += _wallScrollSpeed * Time.deltaTime;
            wall.transform.localPosition = wallPos;
            if (_scrollWalls[i].transform.localPosition.y > _wallOffset)
            {
                // Wrap-around: with height 10 the walls start at 0 and -10, and a wall passing 10
                // drops by 20, to just below the other.
                _scrollWalls[i].transform.localPosition += new Vector3(0, -_wallOffset * 2, 0);
            }
        }
        // Reading .material gives this renderer its own material instance, so the offset change
        // does not touch the shared asset.
        _scrollBottomSpriteRenderer.material.SetFloat(OffsetHash, _scrollBottomSpriteRenderer.material.GetFloat(OffsetHash) - _floorScrollSpeed * Time.deltaTime);
    }
}
