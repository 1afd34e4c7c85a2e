/*
 * Admin listing of plugin instances, each carrying its ID, display and plugin names, and whether
 * it is enabled.
 */
namespace TokenVault.Models
{
    public class CloudStoragesAdminModel
    {
        public PluginInstanceAdminModel[] PluginInstances { get; init; }
    }

    public class PluginInstanceAdminModel
    {
        public int ID { get; init; }

        public string DisplayName { get; init; }

        public bool Enabled { get; init; }

        public string PluginName { get; init; }
    }
}
