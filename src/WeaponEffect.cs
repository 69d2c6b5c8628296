/*
 * Scales the top particle system of an Effect to a weapon's reach by linear interpolation over the
 * serialized WeaponEffectDatas samples. Awake takes the entry with the smallest Dist as the base.
 * For size, start speed, shape position and velocity over lifetime, it computes a slope equal to
 * the summed offsets from that base divided by the summed Dist offsets. SetWeaponDist then sets
 * each value to base plus slope times (dist minus base Dist). With no samples, Awake only runs
 * base.Awake and SetWeaponDist returns at once.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;

[PrefabLabel("Effect")]
public class WeaponEffect : Effect
{
    [Serializable]
    private struct WeaponEffectData
    {
        public float Dist;
        public float Size;
        public float StartSpeed;
        public float VelocityOverLifetime;
        public Vector3 Position;
    }
    
    [SerializeField] private List<WeaponEffectData> WeaponEffectDatas = new();
    [SerializeField] private WeaponEffectData _minDistData;
    [SerializeField] private WeaponEffectData _nomalAverageData;
    
    protected override void Awake()
    {
        if (WeaponEffectDatas.Count == 0)
        {
            base.Awake();
            return;
        }
         
        _minDistData.Dist = WeaponEffectDatas.Min(data => data.Dist);
        // Find returns the first entry with that Dist, so when several entries share the minimum
        // distance, the earliest one supplies the base values.
        _minDistData.Size = WeaponEffectDatas.Find((data) => data.Dist == _minDistData.Dist).Size;
        _minDistData.Position = WeaponEffectDatas.Find((data) => data.Dist == _minDistData.Dist).Position;
        _minDistData.StartSpeed = WeaponEffectDatas.Find((data) => data.Dist == _minDistData.Dist).StartSpeed;
        _minDistData.VelocityOverLifetime = WeaponEffectDatas.Find((data) => data.Dist == _minDistData.Dist).VelocityOverLifetime;
        
        for (int i = 0; i < WeaponEffectDatas.Count; i++)
        {
            var data = WeaponEffectDatas[i];
            // data is a copy of the struct, so these subtractions change only the local value and
            // leave the list as configured.
            data.Dist -= _minDistData.Dist;    
            data.Size -= _minDistData.Size;
            data.Position -= _minDistData.Position;
            data.StartSpeed -= _minDistData.StartSpeed;
            data.VelocityOverLifetime -= _minDistData.VelocityOverLifetime;
            
            _nomalAverageData.Dist += data.Dist;
            _nomalAverageData.Size += data.Size;
            _nomalAverageData.Position += data.Position;
            _nomalAverageData.StartSpeed += data.StartSpeed;
            _nomalAverageData.VelocityOverLifetime += data.VelocityOverLifetime;
        }
        
        // Example: entries (Dist 2, Size 1) and (Dist 4, Size 2) give offsets (0,0) and (2,1), so
        // Size slope = 1/2 = 0.5. With a single entry the summed Dist is 0 and every slope is zero.
        if (_nomalAverageData.Dist > 0)
        {
            _nomalAverageData.Size /= _nomalAverageData.Dist;
            _nomalAverageData.Position /= _nomalAverageData.Dist;
            _nomalAverageData.StartSpeed /= _nomalAverageData.Dist;
            _nomalAverageData.VelocityOverLifetime /= _nomalAverageData.Dist;
        }
        else
        {
            _nomalAverageData.Size = 0f;
            _nomalAverageData.Position = Vector3.zero;
            _nomalAverageData.StartSpeed = 0f;
            _nomalAverageData.VelocityOverLifetime = 0f;
        }
        
        base.Awake();
    }
    
    public void SetWeaponDist(float dist)
    {
        if (WeaponEffectDatas.Count == 0) return;
        
        var main = TopParticleSystem.main;
        // Example: base Dist 2, base Size 1 and a Size slope of 0.5 give dist 6 a start size of
        // 0.5 * 4 + 1 = 3; a dist below the base Dist extrapolates downward.
        main.startSize = _nomalAverageData.Size * (dist - _minDistData.Dist) + _minDistData.Size;
        main.startSpeed = _nomalAverageData.StartSpeed * (dist - _minDistData.Dist) + _minDistData.StartSpeed;
        
        var shape = TopParticleSystem.shape;
        shape.position = _nomalAverageData.Position * (dist - _minDistData.Dist) + _minDistData.Position;
        
        // The x velocity is written only for a positive slope; a zero or negative slope leaves the
        // module's x as configured.
        if (_nomalAverageData.VelocityOverLifetime > 0)
        {
            var velocity = TopParticleSystem.velocityOverLifetime;
            velocity.x = _nomalAverageData.VelocityOverLifetime * (dist - _minDistData.Dist) + _minDistData.VelocityOverLifetime;
        }
    }
}
