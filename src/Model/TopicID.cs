/*
 * Identifiers for the help topics a user can choose, covering licensing, installation, protection,
 * account and billing issues.
 */
namespace seltevan.Model
{
    public enum TopicID
    {
        LicenseKey,
        InstallProduct,
        ActivateProduct,
        ConfigureProduct,
        RealTimeProtection,
        RemoveInfection,
        WebsiteBlock,
        BlockedExploit,
        AccountPortal,
        BillingIssue,
        KeyExceeded,
        TransferLicense,
        OtherIssue
    }
}
