public interface IInitable
{
    void Init();
}
