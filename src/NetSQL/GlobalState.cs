namespace NetSQL
{
    /// <summary>
    /// Settings shared by the whole process.
    /// </summary>
    public static class GlobalState
    {
        /// <summary>
        /// The page size in bytes that a RowStore is made with.
        /// </summary>
        public static long PageSize = 65536;
    }
}
