/*
 * Applies a watch skin by copying meshes and materials from a SkinInfo onto this object's
 * Renderers list, pairing them by position and choosing the path by the current View. The
 * third-view path first checks that the counts match. It then writes each non-null renderer and
 * reports the skin and the SkinInfo's GameObject through onSuccess. A count mismatch goes to
 * onError instead and changes nothing.
 */
using System;
using UnityEngine;


public class WatchSkin : PlayerSkin

{
    protected override void ProcessApply(SkinItem skin, SkinInfo skinInfo, Action<string> onError, Action<SkinItem, GameObject> onSuccess)
    {
        if (View == PersonViews.Third)
        {
            ProcessThirdView(skin, skinInfo, onError, onSuccess);
            return;
        }
        ProcessFirstView(skin, skinInfo, onError, onSuccess);
    }

    private void ProcessFirstView(SkinItem skin, SkinInfo skinInfo, Action<string> onError, Action<SkinItem, GameObject> onSuccess)
    {
    }

    private void ProcessThirdView(SkinItem skin, SkinInfo skinInfo, Action<string> onError, Action<SkinItem, GameObject> onSuccess)
    {
        var infoRenderers = skinInfo.GetInfoForView(View);

        // Third view needs one info entry per renderer, while first view expects the Renderers
        // list to hold two sets: 6 renderers need 3 entries.
        if (View == PersonViews.Third ? infoRenderers.Count != Renderers.Count : infoRenderers.Count != Renderers.Count / 2)
        {
            onError?.Invoke($"Renderers check is false! Count: {Renderers.Count}; infoRenderers count: {infoRenderers.Count}");
            return;
        }

        var index = 0;

        for (; index < infoRenderers.Count; index++)
        {
            if (Renderers[index] == null) continue;

            // A MeshRenderer takes its mesh through the MeshFilter on its own GameObject;
            // renderers of any other type are left as they are.
            if (Renderers[index] is SkinnedMeshRenderer skinned)
            {
                skinned.sharedMesh = infoRenderers[index].Mesh;
                skinned.materials = infoRenderers[index].Materials;
            }
            else if (Renderers[index] is MeshRenderer mesh)
            {
                mesh.GetComponent<MeshFilter>().sharedMesh = infoRenderers[index].Mesh;
                mesh.materials = infoRenderers[index].Materials;
            }
        }

        if (View == PersonViews.First)
        {
            var i = 0;
            // Carries on from where the first loop stopped and feeds the second half from entry 0
            // again. A null renderer is skipped without advancing i, so the next renderer takes
            // the entry the null one would have used.
            for (; index < Renderers.Count; index++)
            {
                if (Renderers[index] == null) continue;

                if (Renderers[index] is SkinnedMeshRenderer skinned)
                {
                    skinned.sharedMesh = infoRenderers[i].Mesh;
                    skinned.materials = infoRenderers[i].Materials;
                }
                else if (Renderers[index] is MeshRenderer mesh)
                {
                    mesh.GetComponent<MeshFilter>().sharedMesh = infoRenderers[i].Mesh;
                    mesh.materials = infoRenderers[i].Materials;
                }

                i++;
            }
        }

        onSuccess?.Invoke(skin, skinInfo.gameObject);
    }
}
