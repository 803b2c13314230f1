public interface IResource
{
    ResourceType Type { get; }
    int Amount { get; set; }
}
