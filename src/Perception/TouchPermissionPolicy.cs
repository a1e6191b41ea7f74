/*
 * Maps an object's origin tag to whether it may be touched.
 */
using Veldetix.Core;

namespace Veldetix.Perception;

/// <summary>
/// Origin-tag touch-permission check (policy pura).
/// </summary>
public static class TouchPermissionPolicy
{
    /// <summary>
    /// Frozen is denied, and any tag not listed here requires approval.
    /// </summary>
    public static TouchDecision Check(OriginTag origin) => origin switch
    {
        OriginTag.Frozen => TouchDecision.Denied,
        OriginTag.AiCreated => TouchDecision.Allowed,
        OriginTag.Speculative => TouchDecision.Allowed,
        _ => TouchDecision.RequiresApproval,
    };
}
