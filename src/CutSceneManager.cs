/*
 * Scene-lifetime singleton that provides two cut scenes. Each one is taken from the pool on its
 * first read, using a prefab held by a lazy resource, and cached in a field. Later reads return
 * the cached instance while that field is non-null.
 */
using CyvaVan.Util;
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class CutSceneManager : MonoSingleton<CutSceneManager>
{
    private LazyResource<CutScene> _fallProductionCutScenePrefab = new("FallProduction");
    private LazyResource<CutScene> _underGroundFallCutScenePrefab = new("UnderGroundFall");
    
    private CutScene _fallProductionCutScene;
    private CutScene _underGroundFallCutScene;

    public CutScene FallProductionCutScene
    {
        get
        {
            // The pool is asked again only when the cached field reads as null, so repeated reads
            // share one pooled instance.
            if (_fallProductionCutScene == null)
            {
                _fallProductionCutScene = PoolManager.Get<CutScene>(_fallProductionCutScenePrefab.Value);
            }
            return _fallProductionCutScene;
        }
    }
    
    public CutScene UnderGroundFallCutScene
    {
        get
        {
            if (_underGroundFallCutScene == null)
            {
                _underGroundFallCutScene = PoolManager.Get<CutScene>(_underGroundFallCutScenePrefab.Value);
            }
            return _underGroundFallCutScene;
        }
    }
}
