/*
 * Shows a charge meter that follows the mouse. StartCharge begins filling a slider over _maxTime
 * seconds, LateUpdate advances and recolours it each frame, and StopCharge or a pool despawn
 * empties it.
 */
using UnityEngine;
using UnityEngine.UI;
using Input = UnityEngine.Input;

public class ChargeBar : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private Slider _slider;
    [SerializeField] private Image _fillImage;
    [SerializeField] private Color _nomalColor;
    [SerializeField] private Color _chargedColor;
    private float _maxTime = 1f;
    private float _currentTime;

    private Transform _transform;
    private bool _isCharging;
    internal void SetMaxTime(float time)
    {
        _maxTime = time;
    }

    public void StartCharge() {
        _currentTime = 0f;
        _slider.value = 0;
        _isCharging = true;
    }

    public void StopCharge()
    {
        _currentTime = 0f;
        _slider.value = 0;
        _isCharging = false;
    }

    private void LateUpdate()
    {
        // The fill colour switches to _chargedColor once the time reaches _maxTime, and also
        // whenever charging is off.
        if (_currentTime < _maxTime && _isCharging)
        {
            _currentTime += Time.deltaTime;
            _fillImage.color = _nomalColor;
        }
        else
        {
            _fillImage.color = _chargedColor;
        }

        // Turns the mouse's screen pixels into an offset from the screen centre: on a 1920x1080
        // screen, a mouse at (1060, 540) gives (100, 0). _transform is assigned only in OnSpawned,
        // so this step needs the object to have been spawned first.
        _transform.localPosition = Input.mousePosition - new Vector3(Screen.width / 2f, Screen.height / 2f, 0); 
        _slider.value = _currentTime / _maxTime;
    }

    public void OnSpawned()
    {
        _currentTime = 0f;
        _isCharging = false;

        _maxTime = 1f;

        StopCharge();
        
        _transform = transform.GetChild(0);
    }

    public void OnDespawned()
    {
        StopCharge();
    }
}
