/*
 * Empty sealed class with only a parameterless constructor and no state.
 */
using NetSQL;

internal sealed class EmptyPlaceholder
{
    public EmptyPlaceholder()
    {
    }
}
