/*
 * Names the setting key recording how far local changes have been sent.
 */
namespace IxroVio.Cloud;

internal static class CloudKeys
{
    /// <summary>The newest local change this counter has already sent.</summary>
    internal const string PushedThrough = "cloud_pushed_through_v1";
}
