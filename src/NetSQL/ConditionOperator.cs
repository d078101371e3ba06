namespace NetSQL
{
    /// <summary>
    /// The comparison of a condition leaf. None marks a node that is not a comparison.
    /// </summary>
    public enum ConditionOperator
    {
        None,
        Equal,
        NotEqual,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual,
        Like,
        In
    }
}
