namespace AdornedControl
{
    /// <summary>
    ///  Describing the placement of the visual inside an adorner
    /// </summary>
    public enum AdornerPlacement
    {
        /// <summary>
        /// inside element bounds
        /// </summary>
        Inside,
        /// <summary>
        /// outside element bounds
        /// </summary>
        Outside
    }
}
