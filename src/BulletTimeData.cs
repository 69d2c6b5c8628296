/// <summary>
/// A controller's record of one bullet it slows, speeds or clears: the bullet's speed when it was
/// added, when it was added, how long until it is cleared, and its speed when a change began. A
/// class, so a record can drop its bullet (set to null) where it stands in the list.
/// </summary>
public class BulletTimeData
{
    public Bullet Bullet;
    public float OriginSpeed;
    public float StartTime;
    public float Delay;
    public float Speed;
}
