// Equipment categories come before PaintballShell: the preset stand stops at PaintballShell.
public enum ItemCategory
{
    Weapon,
    Pod,
    PaintballShell,
    PaintballPaint
}
