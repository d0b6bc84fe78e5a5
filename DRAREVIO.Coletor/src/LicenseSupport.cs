/*
 * Data classes for license replies: device token with lease, lease alone, or error text.
 */
namespace CaldaTor
{
    public sealed class ActivationReply { public string deviceToken { get; set; } public SignedLease lease { get; set; } }
    public sealed class LeaseReply { public SignedLease lease { get; set; } }
    public sealed class ErrorReply { public string error { get; set; } }
}
