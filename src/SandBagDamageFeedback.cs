/*
 * Gives a training dummy visible and audible reactions to client-side damage and shows a rolling
 * damage-per-second figure. Start subscribes to the sibling LivingEntity's damage event, and
 * OnDestroy removes that subscription. Each hit is logged with its time, may play a random sound,
 * plays particles turned away from the hit, and kicks a rotation velocity. FixedUpdate turns that
 * velocity into a damped, clamped sway. Update recomputes the DPS text at a fixed interval from
 * hits inside a sliding window, dropping older hits from the log as it goes.
 */
using DG.Tweening;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

[RequireComponent(typeof(LivingEntity))]
public class SandBagDamageFeedback : MonoBehaviour
{
    [Header("Rotation Settings")]
    [SerializeField]
    private float maxRotationAngle = 30f;

    [SerializeField]
    private float rotationDamping = 0.9f;

    [SerializeField]
    private float rotationForceMultiplier = 30f;

    [Header("DPS Calculation")]
    [SerializeField]
    private float dpsMeasurementDuration = 5f;

    [SerializeField]
    private float dpsUpdateInterval = 0.5f;

    [SerializeField]
    private ParticleSystem damageParticles;

    [SerializeField]
    private Transform bodyTransform;

    [SerializeField]
    private TMP_Text dpsText;

    /// <summary>
    /// One logged hit: the damage amount and the Time.time at which it arrived.
    /// </summary>
    private readonly struct DamageEntry
    {
        public readonly float Damage;
        public readonly float Time;

        public DamageEntry(float damage, float time)
        {
            Damage = damage;
            Time = time;
        }
    }

    /// <summary>
    /// Ordered oldest to newest because entries are only appended; UpdateDpsDisplay relies on this
    /// to trim the expired prefix in one call.
    /// </summary>
    private readonly List<DamageEntry> _damageHistory = new();
    private LivingEntity _currentEntity;
    private float _lastDpsUpdateTime;
    private string _lastDpsText = "0 DPS";
    private float _rotateVelocity;
    private float _timeSinceLastDamage;

    [SerializeField]
    private List<SoundEnum> _soundList = new();

    private void Awake()
    {
        _currentEntity = GetComponent<LivingEntity>();
    }

    private void Start()
    {
        if (_currentEntity == null)
        {
            Debug.LogError("SandBagDamageFeedback: LivingEntity component not found!");
            // Disabling the component stops Update and FixedUpdate, so the missing entity is never
            // touched.
            enabled = false;
            return;
        }

        _currentEntity.OnClientDamageTaken += OnClientDamageTaken;
    }

    private void Update()
    {
        _timeSinceLastDamage += Time.deltaTime;

        // Update DPS display periodically
        if (Time.time - _lastDpsUpdateTime >= dpsUpdateInterval)
        {
            UpdateDpsDisplay();
            _lastDpsUpdateTime = Time.time;
        }
    }

    private void FixedUpdate()
    {
        UpdateRotation();
    }

    private void OnDestroy()
    {
        if (_currentEntity != null) _currentEntity.OnClientDamageTaken -= OnClientDamageTaken;
    }

    private void UpdateRotation()
    {
        // The sway stops only when velocity reaches about zero; the pull-back term below keeps it
        // oscillating until damping wears it down.
        if (Mathf.Approximately(_rotateVelocity, 0f)) return;

        _rotateVelocity *= rotationDamping;

        float currentZ = bodyTransform.localEulerAngles.z;
        // Euler angles come back as 0 to 360, so 350 becomes -10 to let the clamp work on signed
        // angles.
        if (currentZ > 180f) currentZ -= 360f;

        float newZ = Mathf.Clamp(currentZ + _rotateVelocity, -maxRotationAngle, maxRotationAngle);
        bodyTransform.localRotation = Quaternion.Euler(0f, 0f, newZ);
        // Acts as a spring toward upright. Example: velocity 10 with damping 0.9 and z at 0 gives
        // velocity 9, newZ 9, then velocity 9 - 0.9 = 8.1.
        _rotateVelocity -= newZ * 0.1f;
    }

    private void OnClientDamageTaken(AttackEvent e)
    {
        _damageHistory.Add(new DamageEntry(e.damage, Time.time));
        _timeSinceLastDamage = 0f;

        // Thrown-item hits are logged and animated but make no sound here.
        if(e.damageType != DamageType.ItemThrow)
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = _soundList.RandomPick(),
                AudioType = AudioType.SFX,
                Volume = 1f,
                MinDistance = 0.2f,
                MaxDistance = 8f,
                Position = e.position
            });
        }

        if (damageParticles != null)
        {
            damageParticles.Play();
            if(e.direction != Vector2.zero)
            {
                var direction = e.direction.normalized;
                // Negating the direction points the particles back the way the hit came from. A
                // hit travelling along +x gives an angle of 180 degrees.
                var angle = Mathf.Atan2(-direction.y, -direction.x) * Mathf.Rad2Deg;
                damageParticles.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            }
        }
        // A hit along +x with multiplier 30 subtracts 30, so the body tips to negative z. A zero
        // direction still logs damage and plays sound, but adds no sway.
        _rotateVelocity -= e.direction.x * rotationForceMultiplier;
    }

    private void UpdateDpsDisplay()
    {
        // With fewer than two logged hits the display is blanked instead of showing a rate.
        if (_damageHistory.Count < 2)
        {
            dpsText.text = "";
            return;
        }

        var currentTime = Time.time;
        var totalDamage = 0f;
        var validEntries = 0;
        var earliestTime = float.MaxValue;
        var latestTime = float.MinValue;

        // Walks from newest to oldest, so the first expired entry found marks where every older
        // entry starts. That entry and all before it are removed at once.
        for (var i = _damageHistory.Count - 1; i >= 0; i--)
        {
            var entry = _damageHistory[i];
            if (currentTime - entry.Time > dpsMeasurementDuration)
            {
                _damageHistory.RemoveRange(0, i + 1);
                break;
            }

            totalDamage += entry.Damage;
            validEntries++;

            earliestTime = Mathf.Min(earliestTime, entry.Time);
            latestTime = Mathf.Max(latestTime, entry.Time);
        }

        // The span has a floor of one second so that close or simultaneous hits can't divide by
        // near zero. Example: 10 damage at t=2 and 20 at t=4, read at t=5 with a 5 s window, gives
        // 30 / 2 = 15.0. If every entry has expired, the log is emptied, the span falls to 1 and
        // the text reads 0.0.
        var timeSpan = Mathf.Max(latestTime - earliestTime, 1f);
        var dps = totalDamage / timeSpan;

        _lastDpsText = $"DPS: {dps:F1}";

        dpsText.text = _lastDpsText;
    }
}
