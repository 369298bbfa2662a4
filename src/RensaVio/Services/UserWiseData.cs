/*
 * Holds one open per-user position and re-prices it from a live quote. WithLiveQuote passes the
 * quote and side to LiveMarketHub to get an exit price and a revalued P/L. It returns a new row
 * with Cmp, Pl, PlPercent and TotalPl updated and every other property copied unchanged.
 */
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>One row on the User Wise page: an open per-user position with its
/// current MTM (CMP vs average) and P&amp;L % over margin blocked.</summary>
public sealed class UserWiseRow
{
    public DateTime? PositionDate { get; init; }
    public int Days { get; init; }
    public string Username { get; init; } = "";
    public string Parent { get; set; } = "";
    public string Exchange { get; init; } = "";
    public string Symbol { get; init; } = "";
    public string Side { get; init; } = "";
    public double Qty { get; init; }
    public double Avg { get; init; }
    public double Cmp { get; init; }
    public double Pl { get; init; }
    public double PlPercent { get; init; }
    public double Realized { get; init; }
    public double TotalPl { get; init; }
    public double Margin { get; init; }

    public UserWiseRow WithLiveQuote(WatchRow? quote)
    {
        // A frozen row, or a missing quote, returns the same instance unchanged.
        if (Frozen || quote is null) return this;
        var exit = LiveMarketHub.ExitPrice(quote, Side);
        // A nonpositive exit price keeps the old values rather than revaluing against zero.
        if (exit <= 0) return this;
        var pl = LiveMarketHub.Revalue(Side, Qty, Avg, Cmp, Pl, exit, LotSize);
        // Every property must be copied here, including those declared below. An omitted one would
        // silently take its default, such as LotSize reverting to 1 or Frozen to false.
        return new UserWiseRow
        {
            PositionDate = PositionDate,
            Days = Days,
            Username = Username,
            Parent = Parent,
            Exchange = Exchange,
            Symbol = Symbol,
            Side = Side,
            Qty = Qty,
            Avg = Avg,
            Cmp = exit,
            Pl = pl,
            PlPercent = Margin > 0 ? pl / Margin * 100 : PlPercent,
            Realized = Realized,
            TotalPl = pl + Realized,
            Margin = Margin,
            UserId = UserId,
            ContractKey = ContractKey,
            LotSize = LotSize,
            Frozen = Frozen,
        };
    }

    public long UserId { get; init; }
    public string ContractKey { get; init; } = "";
    /// <summary>
    /// Defaults to 1 and is passed to Revalue as the lot size.
    /// </summary>
    public double LotSize { get; init; } = 1;
    public bool Frozen { get; init; }
}
