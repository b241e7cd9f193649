namespace Quabetix.Comdex.Fut.Flow
{
    /// <summary>
    /// The type of menu in a CFA flow.
    /// </summary>
    public enum MenuType
    {
        /// <summary>
        /// About menu
        /// </summary>
        About = 0
    }
}
