namespace TokenVault.Connectors.Box
{
    /// <summary>
    /// Box Connector Config
    /// </summary>
    public sealed class Config : TokenVault.PluginConfig
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Config"/> class.
        /// </summary>
        public Config()
        {

        }
        #endregion Constructors
    }
}
