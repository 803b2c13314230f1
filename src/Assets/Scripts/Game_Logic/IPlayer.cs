public interface IPlayer
{
}
