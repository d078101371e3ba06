namespace NetSQL
{
    /// <summary>
    /// The column types a table can hold. FieldInstance.GetBytes stores the value as a byte, so
    /// the order of the members is part of the file format.
    /// </summary>
    public enum DbDataType
    {
        Byte,
        SByte,
        Char,
        Short,
        Int,
        Long,
        Double,
        String,
        Date,
        DateTime,
        Float
    }
}
