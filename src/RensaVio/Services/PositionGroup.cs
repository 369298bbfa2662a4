using System;
using System.Collections.Generic;
using System.Linq;

namespace RensaVio.Services;

/// <summary>
/// One user's leg of a position: the raw per-user slice of an instrument's net
/// position (own shares, own margin, own P&amp;L). Legs are never netted against
/// the instrument's other legs.
/// </summary>
public sealed record PositionLeg(long UserId, string Username, double Qty, double AvgRate, double Pl, double Margin)
{
	public string Side { get; init; } = "BUY";
	/// <summary>Lot size for shares→lots conversion (MCX/NCDEX positions store shares).</summary>
	public double LotSize { get; init; } = 1;
	public string Exchange { get; init; } = "";
}

/// <summary>
/// A position-book row: one position per instrument, with each user's leg keeping
/// its own average rate, P&amp;L and margin; the header aggregates.
/// </summary>
public sealed record PositionGroup(string Exchange, string Symbol, string Side, double Quantity,
	double AvgRate, double Cmp, double Pl, double PlPercent, IReadOnlyList<PositionLeg> Legs)
{
	/// <summary>Bare symbol with the expiry dropped (first word of <see cref="Symbol"/>).</summary>
	public string BareSymbol => Symbol.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Symbol;
	/// <summary>The instrument's unique live key (e.g. "mcx_sil").</summary>
	public string InstrumentKey { get; init; } = "";
	/// <summary>Full script symbol (e.g. "SIL Feb 26 2027 FUT").</summary>
	public string ScriptSymbol { get; init; } = "";
	/// <summary>Lot size for shares→lots qty display (MCX/NCDEX positions count shares).</summary>
	public double LotSize { get; init; } = 1;

	/// <summary>
	/// True when the position has run past its validity; live quotes then only update
	/// Bid/Ask and the row keeps its last CMP and P&amp;L.
	/// </summary>
	public bool Frozen { get; init; }

	// Live top-of-book (bid = the price you get for a SELL leg, ask = the price you pay
	// for a BUY leg). 0 = no live quote.
	public double Bid { get; init; }
	public double Ask { get; init; }

	/// <summary>
	/// Applies a live watch-list tick: Bid/Ask carried when positive, CMP taken from the
	/// group's exit price (falling back to the Ltp), and P&amp;L re-derived per leg at
	/// that leg's exit price using <see cref="PositionData.Shares"/> and
	/// <see cref="PositionData.Mtm"/>. Total = sum of per-leg values.
	/// P&amp;L % = P&amp;L ÷ total margin.
	/// </summary>
	public PositionGroup WithLiveQuote(WatchRow quote)
	{
		if (quote is null) return this;
		// Bid/Ask are carried before the frozen check, so expired rows still show live
		// top-of-book. A non-positive side keeps the previous value.
		PositionGroup g = this with
		{
			Bid = quote.Bid > 0 ? quote.Bid : Bid,
			Ask = quote.Ask > 0 ? quote.Ask : Ask
		};
		if (Frozen) return g; // expired — keep the last values as-is
		// CMP is the group side's exit price, or the Ltp when there is none. If both are
		// non-positive, CMP and P&L stay unchanged.
		var ltpCmp = LiveMarketHub.ExitPrice(quote, Side); // ≤0 when no exit level
		if (ltpCmp <= 0) ltpCmp = quote.Ltp;
		if (ltpCmp <= 0) return g;
		var pl = 0.0;
		foreach (var leg in Legs)
		{
			var exit = LiveMarketHub.ExitPrice(quote, leg.Side);
			// A leg whose side has no exit level is valued at the group CMP.
			if (exit <= 0) exit = ltpCmp;
			pl += PositionData.Mtm(leg.Side, leg.AvgRate, exit, PositionData.Shares(leg.Qty, leg.Exchange, leg.LotSize));
		}
		var margin = Legs.Sum(l => l.Margin);
		// With P&L 500 and total margin 10000, PlPercent is 5. Zero margin keeps the previous
		// percent.
		return g with { Cmp = ltpCmp, Pl = pl, PlPercent = margin > 0 ? pl / margin * 100 : PlPercent };
	}
}
