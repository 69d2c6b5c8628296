using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class SessionTests
{
    [SingletonLifeTime(LifeTime.Application)]
    private class ApplicationNetworkSingleton : NetworkSingleton<ApplicationNetworkSingleton>
    {
    }

    private class SceneNetworkSingleton : NetworkSingleton<SceneNetworkSingleton>
    {
    }

    [Fact]
    public void NetworkSingletonOutlivesTheSceneOnlyWithALongerLifeTime()
    {
        var active = SceneManager.GetActiveScene();
        var scene = new GameObject("Scene").AddComponent<SceneNetworkSingleton>();
        var application = new GameObject("Application").AddComponent<ApplicationNetworkSingleton>();

        Assert.Same(scene, SceneNetworkSingleton.Instance);
        Assert.Equal(active, scene.gameObject.scene);
        Assert.NotEqual(active, application.gameObject.scene);
    }
}
