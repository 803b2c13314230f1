/// <summary>
/// Two-call contract for switching something on and off.
/// </summary>
public interface IActivatable
{
    void Activate();
    void Deactivate();
}
