using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>One CE or PE leg of an option-chain row.</summary>
public sealed record OptionLeg(double Ltp, double ChangePercent, double Volume);

/// <summary>A strike row: strike price plus its Call (CE) and Put (PE) legs.</summary>
public sealed record ChainRow(double Strike, OptionLeg? Call, OptionLeg? Put);

/// <summary>One selectable expiry: the raw API value plus a display label.</summary>
public sealed record ExpiryOption(string Raw, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Normalised option-chain snapshot built from the mirror
///   GET /api/option_chain?symbol=&exchange=&expiry=   ->   { success, data:{...} }
/// Expiries, underlyings and the list of exchange markets that currently publish option data
/// all arrive in the same response, so the drop-downs index the real data instead of hard-coding it.
/// </summary>
public sealed class OptionChainData
{
    public string Underlying { get; private set; } = "";
    public double Spot { get; private set; }
    public string SelectedExpiry { get; private set; } = "";

    /// <summary>All available expiries, each already carrying its human-readable label.</summary>
    public List<ExpiryOption> Expiries { get; } = new();

    /// <summary>Underlyings available per the response. Empty when the mirror omits the field.</summary>
    public List<string> Underlyings { get; } = new();

    /// <summary>Markets/exchanges currently publishing option data.</summary>
    public List<string> Markets { get; } = new();

    /// <summary>Strike rows in ascending strike order.</summary>
    public List<ChainRow> Rows { get; } = new();

    public static OptionChainData Parse(JsonElement root)
    {
        // Accepts both the { success, data:{...} } envelope and a bare payload. A "data" value
        // that is not an object falls back to the root.
        var data = root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : root;
        var chain = new OptionChainData
        {
            Underlying = Str(data, "underlying"),
            Spot = Num(data, "spot"),
            SelectedExpiry = Str(data, "expiry"),
        };

        // The mirror lists expiries as raw ISO dates ("2026-10-29"). Clients label them as
        // "29 Oct 2026", which is how users read an expiry.
        foreach (var raw in Strings(data, "expiries"))
            chain.Expiries.Add(new ExpiryOption(raw, ExpiryLabel(raw)));

        chain.Underlyings.AddRange(Strings(data, "underlyings"));

        // Each market can be a plain string or an object carrying the key.
        if (data.TryGetProperty("markets", out var m) && m.ValueKind == JsonValueKind.Array)
            foreach (var mkt in m.EnumerateArray())
            {
                // A null string, or an object without "key", yields "", which the next line drops.
                // Keys are upper-cased, and duplicates are kept.
                var key = mkt.ValueKind == JsonValueKind.String ? mkt.GetString() ?? "" : Str(mkt, "key");
                if (key.Length > 0) chain.Markets.Add(key.ToUpperInvariant());
            }

        if (data.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
                chain.Rows.Add(new ChainRow(
                    Num(row, "strike"),
                    Leg(row, "ce"),
                    Leg(row, "pe")));
            // Rows missing "strike" parse as 0 and sort first. List.Sort is not stable, so rows
            // with equal strikes may swap order.
            chain.Rows.Sort((a, b) => a.Strike.CompareTo(b.Strike));
        }

        return chain;
    }

    /// <summary>Strike closest to current spot — the at-the-money row.</summary>
    public double? AtmStrike()
    {
        // Spot reads as 0 when the field is missing or does not parse, so with no spot there is no
        // ATM row.
        if (Spot <= 0 || Rows.Count == 0) return null;
        // OrderBy is stable, so with Rows in ascending order a tie goes to the lower strike: spot
        // 24725 picks 24700 over 24750.
        return Rows.OrderBy(r => Math.Abs(r.Strike - Spot)).First().Strike;
    }

    /// <summary>Offline sample shown when the mirror cannot be reached.</summary>
    public static OptionChainData Sample()
    {
        var chain = new OptionChainData
        {
            Underlying = "NIFTY",
            Spot = 24712,
            SelectedExpiry = "2026-10-29",
        };
        chain.Expiries.Add(new ExpiryOption("2026-10-29", ExpiryLabel("2026-10-29")));
        chain.Expiries.Add(new ExpiryOption("2026-11-05", ExpiryLabel("2026-11-05")));
        chain.Underlyings.AddRange(new[] { "BANKNIFTY", "FINNIFTY", "NIFTY", "SENSEX" });
        chain.Markets.AddRange(RejectionData.KnownExchanges);
        // Seventeen strikes from 24300 to 25100 in steps of 50 around spot 24712. Each premium is
        // its intrinsic gap plus 90, less a tenth of the distance, floored at 2.5: strike 24700
        // gives a call of 12 + 90 - 1.2 = 100.8 and a put of -12 + 90 - 1.2 = 76.8.
        for (var step = -8; step <= 8; step++)
        {
            double strike = 24700 + step * 50;
            var distance = Math.Abs(strike - 24712);
            chain.Rows.Add(new ChainRow(strike,
                new OptionLeg(Math.Round(Math.Max(2.5, 24712 - strike + 90 - distance * .1), 2), Math.Round(-4.2 + step * .9, 2), 120000 - Math.Abs(step) * 9000),
                new OptionLeg(Math.Round(Math.Max(2.5, strike - 24712 + 90 - distance * .1), 2), Math.Round(3.1 - step * .7, 2), 98000 - Math.Abs(step) * 7000)));
        }
        return chain;
    }

    /// <summary>Formats a raw API expiry (ISO date) as "29 Oct 2026".</summary>
    private static string ExpiryLabel(string raw) =>
        DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && raw.Any(char.IsDigit) && raw.Contains('-')
            ? d.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
            : raw; // values that are not ISO dates are shown as they are

    /// <summary>
    /// A missing or non-object "ce"/"pe" gives a null leg, so a strike can carry one side only.
    /// </summary>
    private static OptionLeg? Leg(JsonElement row, string name) =>
        row.TryGetProperty(name, out var leg) && leg.ValueKind == JsonValueKind.Object
            ? new OptionLeg(Num(leg, "ltp"), Num(leg, "percent_change"), Num(leg, "volume"))
            : null;

    /// <summary>Reads a JSON array of strings, skipping blank entries.</summary>
    private static IEnumerable<string> Strings(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var item in arr.EnumerateArray())
        {
            // Non-string and blank entries are skipped, and kept values are trimmed.
            if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                yield return item.GetString()!.Trim();
        }
    }

    /// <summary>
    /// Numbers come back as their raw JSON text. Other kinds give "".
    /// </summary>
    private static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var el)
            ? el.ValueKind switch { JsonValueKind.String => el.GetString() ?? "", JsonValueKind.Number => el.ToString(), _ => "" }
            : "";

    private static double Num(JsonElement obj, string name)
    {
        // Missing, null or unparseable values read as 0, so callers cannot tell an absent value
        // from a real zero. Numeric strings are parsed with the invariant culture ("24712.5", not
        // "24712,5").
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var el)) return 0;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var n)) return n;
        return el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0;
    }
}
