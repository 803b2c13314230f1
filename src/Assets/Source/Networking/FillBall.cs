/*
 * Holds a fill amount and two color skins for readers and destroys its own GameObject one second
 * after Start, so Init and any reads must happen within that second.
 */
using System.Collections;
using UnityEngine;

public class FillBall : MonoBehaviour
{
    [SerializeField]
    private Rigidbody _rb;

    private int _fillAmount;

    private ColorSkinItem _shellSkin;
    private ColorSkinItem _paintSkin;

    public Rigidbody Rigidbody => _rb;
    public int FillAmount => _fillAmount;
    public ColorSkinItem ShellSkin => _shellSkin;
    public ColorSkinItem PaintSkin => _paintSkin;

    private IEnumerator Start()
    {
        yield return Utils.WaitForSeconds(1f);
        Destroy(gameObject);
    }

    public void Init(int fillAmount, ColorSkinItem shellSkin, ColorSkinItem paintSkin)
    {
        _fillAmount = fillAmount;
        _shellSkin = shellSkin;
        _paintSkin = paintSkin;
    }
}
