/// <summary>
/// Three kinds of voice channel: echo, group and positional.
/// </summary>
public enum VoiceChannelType
{
    Echo,
    Group,
    Positional
}
