/*
 * Plays a two-phase warning slide: the sprites fade in while the object eases from local x -5 to
 * 0, then fade out while it eases on to x 5. Awake makes every renderer transparent so nothing
 * shows before ShowAsync.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using LitMotion;
using LitMotion.Extensions;

namespace Prototype.Boss.SnowmanBoss
{
    public class Warning : MonoBehaviour
    {
        [SerializeField] private float duration = 2f;
        [SerializeField] private SpriteRenderer[] renderers = Array.Empty<SpriteRenderer>();

        private void Awake()
        {
            var hasRenderers = renderers.Length > 0;
            if (hasRenderers)
            {
                foreach (var spriteRenderer in renderers)
                {
                    var color = spriteRenderer.color;
                    color.a = 0;
                    spriteRenderer.color = color;
                }
            }
        }

        public async ValueTask ShowAsync()
        {
            // The fade motions are not awaited; they share duration with the awaited slides, so
            // each phase's fade and slide end together and ShowAsync takes twice duration, 4
            // seconds by default.
            LMotion.Create(0f, 1f, duration)
                .Bind(renderers, (value, renderers) =>
                {
                    foreach (var spriteRenderer in renderers)
                    {
                        var color = spriteRenderer.color;
                        color.a = value;
                        spriteRenderer.color = color;
                    }
                });
            await LMotion.Create(-5f, 0f, duration)
                .WithEase(Ease.OutQuad)
                .BindToLocalPositionX(transform);
            
            
            LMotion.Create(1f, 0f, duration)
                .Bind(renderers, (value, renderers) =>
                {
                    foreach (var spriteRenderer in renderers)
                    {
                        var color = spriteRenderer.color;
                        color.a = value;
                        spriteRenderer.color = color;
                    }
                });
            await LMotion.Create(0f, 5f, duration)
                .WithEase(Ease.InQuad)
                .BindToLocalPositionX(transform);
        }
    }
}
