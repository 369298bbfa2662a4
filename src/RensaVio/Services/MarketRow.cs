namespace RensaVio.Services;

/// <summary>One market row: symbol, exchange, base, LTP, bid and ask, plus the change
/// against the base in percent.</summary>
public sealed record MarketRow(string Symbol, string Exchange, double Base, double Price,
    double Bid, double Ask)
{
    /// <summary>
    /// A zero or negative base or price reports 0. For example, base 200 and price 210 give 5.
    /// </summary>
    public double ChangePct => Base > 0 && Price > 0 ? (Price - Base) / Base * 100 : 0;
}
