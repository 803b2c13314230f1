/// <summary>
/// Exposes a read-only capacity and a read-only current amount.
/// </summary>
public interface IShakeable
{
    int Capacity { get; }
    int CurrentAmount { get; }
}
