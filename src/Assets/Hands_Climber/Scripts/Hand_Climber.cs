/*
 * On an XR select event, moves the collider matching the interactor's tag ("Left" or "Right") to
 * that interactor's position and enables it; on select exit it disables that collider again.
 * Interactors with any other tag are ignored.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class Hand_Climber : MonoBehaviour
{
    public Collider leftShelf, rightShelf;

    public void spawnShelf(SelectEnterEventArgs args)
    {
        if (args.interactor.tag == "Left")

        {
            leftShelf.gameObject.transform.position = args.interactor.transform.position;
            leftShelf.enabled = true;
        }

        if (args.interactor.tag == "Right")
        {
            rightShelf.gameObject.transform.position = args.interactor.transform.position;
            rightShelf.enabled = true;
        }

    }

    public void deactivateShelf(SelectExitEventArgs args)
    {
        if (args.interactor.tag == "Left") leftShelf.enabled = false;
        if (args.interactor.tag == "Right") rightShelf.enabled = false;

    }
}
