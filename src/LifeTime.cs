/// <summary>
/// Scene objects follow the scene, Network the network world, Application the whole run.
/// </summary>
public enum LifeTime
{
    Scene, // 씬에서 따라감
    Network, // 네트워크 월드에서 따라감
    Application,
}
