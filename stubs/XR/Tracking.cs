// Stand-in for UnityEngine.SpatialTracking (XR Legacy Input Helpers) and Unity.XR.CoreUtils (XR Core Utilities): pose driver, inspector attribute.
namespace UnityEngine.SpatialTracking
{
    public class TrackedPoseDriver : MonoBehaviour
    {
    }
}

namespace Unity.XR.CoreUtils
{
    public class ReadOnlyAttribute : UnityEngine.PropertyAttribute
    {
    }
}
