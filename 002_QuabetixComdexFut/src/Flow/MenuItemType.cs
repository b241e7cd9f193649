namespace Quabetix.Comdex.Fut.Flow
{
    /// <summary>
    /// The menu item type.
    /// </summary>
    public enum MenuItemType
    {
        /// <summary>
        /// The about window.
        /// </summary>
        About = 0,

        /// <summary>
        /// The user guide.
        /// </summary>
        UserGuide = 1,

        /// <summary>
        /// Check for updates.
        /// </summary>
        Update = 2,

        /// <summary>
        /// Performs the upgrades automatically.
        /// </summary>
        Automatic = 3,

        /// <summary>
        /// Downloads drivers
        /// </summary>
        Driver = 4,

        /// <summary>
        /// Exit the application.
        /// </summary>
        Exit = 5,
    }
}
