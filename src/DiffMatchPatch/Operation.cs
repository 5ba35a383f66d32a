namespace DiffMatchPatch
{
    /// <summary>
    /// Operation constants.
    /// </summary>
    public enum Operation
    {
        /// <summary>
        /// Edit kinds of a diff; declaration order fixes the values 0, 1 and 2.
        /// </summary>
        DELETE, INSERT, EQUAL
    }
}
