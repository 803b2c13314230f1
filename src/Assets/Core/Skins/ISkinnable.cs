public interface ISkinnable
{
    ItemCategory Category { get; }
    SkinItem CurrentSkin { get; }
    void Init(bool presetSkin, PresetStand stand);
    void Apply(SkinItem skin);
}
