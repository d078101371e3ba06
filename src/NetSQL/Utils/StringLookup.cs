namespace NetSQL.Utils
{
    /// <summary>
    /// Stands for the store of strings that StorageTests reads by key. Those strings are hidden
    /// and not supplied, so every lookup fails with a MyDbException that names the key.
    /// </summary>
    public static class StringLookup
    {
        public static string Get(int key)
        {
            throw new MyDbException("StringLookup: the string for key " + key + " is not supplied");
        }
    }
}
