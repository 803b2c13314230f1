/// <summary>
/// A PlayerMover subclass that adds nothing of its own.
/// </summary>
public class MoverDuplicate : PlayerMover
{
}
