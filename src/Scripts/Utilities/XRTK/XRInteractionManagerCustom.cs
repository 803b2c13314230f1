/*
 * Runs the interaction manager's fixed-step processing once per rendered frame, just before its
 * normal update, and turns off the separate physics-step call.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class XRInteractionManagerCustom : XRInteractionManager
{
    protected override void Update()
    {
        base.FixedUpdate();
        base.Update();
    }

    protected override void FixedUpdate()
    {
        //no-op
    }

}
