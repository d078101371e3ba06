namespace NetSQL
{
    /// <summary>
    /// The operator between two conditions. None marks a node that is not a logical operator.
    /// </summary>
    public enum LogicalOperator
    {
        None,
        And,
        Or
    }
}
