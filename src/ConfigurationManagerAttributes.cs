namespace TameCompanions
{
    /// <summary>
    /// Tag read by configuration-manager plug-ins: admin-only entries are locked for non-admins.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
