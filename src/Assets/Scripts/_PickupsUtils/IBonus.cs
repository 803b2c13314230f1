public interface IBonus
{
    void Init(ulong ownerId);
}
