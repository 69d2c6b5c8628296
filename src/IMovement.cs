/// <summary>
/// Two argumentless calls that start and stop an implementer's movement.
/// </summary>
public interface IMovement
{
    void StartMove();
    void StopMove();
}
