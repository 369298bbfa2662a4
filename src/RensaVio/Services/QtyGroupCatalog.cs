/*
 * Holds fixed tables of quantity groups for each exchange and looks a group up by id or label. For
 * picks a table with a case-insensitive match on the exchange name. Any other name gets a single
 * generated DEFAULT group. Find builds on For and falls back to the table's first entry, so the
 * order of each table decides the default. IsUnitBook classifies four exchanges separately and
 * does not depend on the tables.
 */
namespace RensaVio.Services;

/// <summary>
/// Lots and MaxCap default to 0, which is what entries that set neither carry.
/// </summary>
public sealed record QtyGroupDef(string Id, string Label, int Lots = 0, int MaxCap = 0);

/// <summary>
/// Exchange lot-size buckets. Most exchanges use lot counts;
/// NSE, BSE, OTHERS and CDS are unit books.
/// </summary>
public static class QtyGroupCatalog
{
    /// <summary>Unit quantities, no lot multiplier.</summary>
    public static bool IsUnitBook(string exchange)
    {
        // Trims and treats null as empty, unlike For, which compares the name untrimmed.
        var u = (exchange ?? "").Trim().ToUpperInvariant();
        return u is "NSE" or "BSE" or "OTHERS" or "CDS";
    }

    public static IReadOnlyList<QtyGroupDef> For(string exchange)
    {
        if (StringComparer.OrdinalIgnoreCase.Equals(exchange, "NSE")) return Nse;
        if (StringComparer.OrdinalIgnoreCase.Equals(exchange, "MCX")) return Mcx;
        if (StringComparer.OrdinalIgnoreCase.Equals(exchange, "CALLPUT")) return CallPut;
        if (StringComparer.OrdinalIgnoreCase.Equals(exchange, "DGCX")) return Dgcx;
        if (StringComparer.OrdinalIgnoreCase.Equals(exchange, "OTHERS")) return Others;
        if (StringComparer.OrdinalIgnoreCase.Equals(exchange, "CDS")) return Cds;
        if (StringComparer.OrdinalIgnoreCase.Equals(exchange, "MINI")) return Mini;
        if (StringComparer.OrdinalIgnoreCase.Equals(exchange, "MCX-OPT")) return McxOpt;
        if (StringComparer.OrdinalIgnoreCase.Equals(exchange, "NCDEX")) return Ncdex;
        if (StringComparer.OrdinalIgnoreCase.Equals(exchange, "SGX")) return Sgx;
        if (StringComparer.OrdinalIgnoreCase.Equals(exchange, "COMEX")) return Comex;
        if (StringComparer.OrdinalIgnoreCase.Equals(exchange, "BSE")) return Bse;
        // Only exchanges without a table reach this line, e.g. "lme" yields one group labelled
        // "LME Default".
        return [new QtyGroupDef("DEFAULT", $"{exchange.ToUpperInvariant()} Default")];
    }

    public static QtyGroupDef Find(string exchange, string idOrLabel)
    {
        var groups = For(exchange);
        // Every table and the generated fallback hold at least one entry, so index 0 always
        // exists.
        var first = groups[0];
        var raw = (idOrLabel ?? "").Trim();
        // Blank or null input selects the first group; for MCX that is "MCX 5 Lot", not the 1 lot
        // group.
        if (raw.Length == 0) return first;
        var upper = raw.ToUpperInvariant();
        // Find("mcx", "3") matches id "3" and returns MCX 3 LOT. Find("MCX", "mcx 3 lot") matches
        // by label. Find("MCX", "3 lot") matches nothing and returns MCX 5 Lot.
        return groups.FirstOrDefault(g =>
            g.Id.Equals(upper, StringComparison.OrdinalIgnoreCase) ||
            g.Label.Equals(raw, StringComparison.OrdinalIgnoreCase) ||
            g.Label.ToUpperInvariant() == upper) ?? first;
    }

    /// <summary>Exchanges offered in Scrip Group mode.</summary>
    public static readonly string[] Exchanges =
        ["NSE", "MCX", "CALLPUT", "DGCX", "OTHERS", "CDS", "MINI", "MCX-OPT", "NCDEX", "SGX", "COMEX", "BSE"];

    /// <summary>
    /// Several entries share a lot count (5, LS_5 and S_5 all have 5 lots), so only the id tells
    /// them apart.
    /// </summary>
    private static readonly QtyGroupDef[] Nse =
    [
        new("DEFAULT", "NSE DEFAULT"),
        new("1", "NSE 1 LOT", Lots: 1),
        new("2", "NSE 2 LOT", Lots: 2),
        new("3", "NSE 3 LOT", Lots: 3),
        new("4", "NSE 4 LOT", Lots: 4),
        new("5", "NSE 5 LOT", Lots: 5),
        new("6", "NSE 6 LOT", Lots: 6),
        new("7", "NSE 7 LOT", Lots: 7),
        new("8", "NSE 8 LOT", Lots: 8),
        new("9", "NSE 9 LOT", Lots: 9),
        new("10", "NSE 10 LOT", Lots: 10),
        new("F", "NSE F"),
        new("INDEX_5K", "INDEX 5K", MaxCap: 5000),
        new("MINI", "NSE MINI"),
        new("MAX", "NSE MAX"),
        new("INDEX_10K", "INDEX 10k", MaxCap: 10000),
        new("EXTRA_LARGE", "NSE EXTRA LARGE"),
        new("LS_5", "LS 5 LOT", Lots: 5),
        new("NTS", "NSE NTS"),
        new("S_2", "NSE - S- 2", Lots: 2),
        new("S_3", "NSE - S- 3", Lots: 3),
        new("S_5", "NSE - S- 5", Lots: 5),
    ];

    private static readonly QtyGroupDef[] Mcx =
    [
        new("5", "MCX 5 Lot", Lots: 5),
        new("3", "MCX 3 LOT", Lots: 3),
        new("10", "MCX 10 LOT", Lots: 10),
        new("7", "MCX 7 LOT", Lots: 7),
        new("1", "MCX 1 LOT", Lots: 1),
        new("2", "MCX 2 LOT", Lots: 2),
    ];

    private static readonly QtyGroupDef[] CallPut =
    [
        new("10", "CALLPUT 10 Lot", Lots: 10),
        new("50", "CALLPUT 50 Lot", Lots: 50),
        new("100", "CALLPUT 100 Lot", Lots: 100),
        new("200", "CALLPUT 200 LOT", Lots: 200),
    ];

    private static readonly QtyGroupDef[] Dgcx =
    [
        new("DEFAULT", "DGCX Default"),
        new("40", "DGCX 40 LOT", Lots: 40),
    ];

    private static readonly QtyGroupDef[] Others =
    [
        new("250", "OTHERS 250", MaxCap: 250),
        new("500", "OTHERS 500", MaxCap: 500),
        new("1000", "OTHERS 1000", MaxCap: 1000),
        new("2500", "OTHERS 2500", MaxCap: 2500),
    ];

    private static readonly QtyGroupDef[] Cds =
    [
        new("25", "CDS 25 Lot", Lots: 25),
        new("50", "CDS 50 Lot", Lots: 50),
    ];

    private static readonly QtyGroupDef[] Mini =
    [
        new("10", "MINI 10 Lot", Lots: 10),
        new("5", "MINI 5 Lot", Lots: 5),
        new("3", "MINI 3 Lot", Lots: 3),
        new("7", "MINI 7 Lot", Lots: 7),
        new("1", "MINI 1 Lot", Lots: 1),
        new("2", "MINI 2 Lot", Lots: 2),
    ];

    private static readonly QtyGroupDef[] McxOpt =
    [
        new("DEFAULT", "MCX-OPT Default"),
        new("5", "MCX-OPT 5 Lot", Lots: 5),
        new("3", "MCX-OPT 3 Lot", Lots: 3),
        new("10", "MCX-OPT 10 Lot", Lots: 10),
        new("7", "MCX-OPT 7 Lot", Lots: 7),
        new("1", "MCX-OPT 1 Lot", Lots: 1),
        new("2", "MCX-OPT 2 Lot", Lots: 2),
    ];

    private static readonly QtyGroupDef[] Ncdex =
    [
        new("5", "NCDEX 5 Lot", Lots: 5),
        new("10", "NCDEX 10 Lot", Lots: 10),
        new("2", "NCDEX 2 LOT", Lots: 2),
        new("3", "NCDEX 3 LOT", Lots: 3),
        new("30", "NCDEX 30 LOT", Lots: 30),
        new("KASTURI", "kasturi"),
        new("KASTURI_200", "KASTURI 200 LOT", Lots: 200),
        new("50", "NCDEX 50 LOT", Lots: 50),
    ];

    /// <summary>
    /// These groups, like OTHERS and two NSE index groups, set MaxCap instead of Lots.
    /// </summary>
    private static readonly QtyGroupDef[] Sgx =
    [
        new("500", "SGX 500", MaxCap: 500),
        new("1000", "SGX 1000", MaxCap: 1000),
        new("2500", "SGX 2500", MaxCap: 2500),
        new("5000", "SGX 5000", MaxCap: 5000),
    ];

    private static readonly QtyGroupDef[] Comex =
    [
        new("DEFAULT", "COMEX Default"),
    ];

    private static readonly QtyGroupDef[] Bse =
    [
        new("DEFAULT", "BSE DEFAULT"),
    ];
}

public readonly record struct QtyLimit(double Max, double Breakup);
