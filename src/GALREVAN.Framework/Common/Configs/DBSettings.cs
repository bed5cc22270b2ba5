namespace GALREVAN.Framework.Common.Configs
{
    /// <summary>
    /// The "DBSettings" configuration section.
    /// </summary>
    public class DBSettings
    {
        public string ConnectionString { get; set; }
    }
}
