/*
 * Pairs a numeric id with a text label, which ToString returns.
 */
namespace RensaVio.Services;

public sealed record UserOption(long Id, string Label)
{
    public override string ToString() => Label;
}
