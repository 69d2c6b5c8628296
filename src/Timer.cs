using TMPro;
using UnityEngine;

public class Timer : MonoBehaviour
{
    [SerializeField] private float _time = 60.0f;
    private TMP_Text _timerText;

    private void Awake()
    {
        _timerText = GetComponent<TMP_Text>();
    }

    private void Update()
    {
        _time -= Time.deltaTime;
        // Shows the whole remaining seconds modulo 60, so 75.4 displays as 15.
        _timerText.text = $"{(int)_time % 60:0}";
    }
}
