// Stands in for MSAL's AzureCloudInstance: which Microsoft cloud signs users in.
namespace Microsoft.Identity.Client
{
    public enum AzureCloudInstance
    {
        AzurePublic,
    }
}
