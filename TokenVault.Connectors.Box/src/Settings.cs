using TokenVault;

namespace TokenVault.Connectors.Box
{
    /// <summary>
    /// Represents the Box Tool Settings.
    /// </summary>
    public sealed class Settings: PluginSettings
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Settings"/> class.
        /// </summary>
        public Settings(Config config) : base(config)
        {

        }
        #endregion Constructors
    }
}
