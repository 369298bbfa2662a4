using System.Security.Cryptography;

namespace TradingServer;

/// <summary>Quotes (a small random walk per call), option prices from the spot, chart candles, TOTP.</summary>
public static class Market
{
    static readonly Random Rnd = new(20240611);
    static DateTime _lastTick = DateTime.MinValue;

    public static double Tick(Script s) => s.Ex is "NSE" or "CALLPUT" || s.Base < 10000 ? 0.05 : 1;
    static double Round(double v, double tick) => Math.Round(Math.Round(v / tick) * tick, 2);

    public static void Init()
    {
        foreach (var s in Scripts.Where(s => s.Opt == null))
        {
            double drift = (H(s.Sym) % 11 - 5) / 1000.0;
            s.Open = Round(s.Base * (1 + drift / 2), Tick(s));
            s.Ltp = Round(s.Base * (1 + drift), Tick(s));
            s.High = Math.Max(s.Open, s.Ltp);
            s.Low = Math.Min(s.Open, s.Ltp);
            s.Volume = 1000 + H(s.Sym) % 50000;
        }
        foreach (var s in Scripts.Where(s => s.Opt != null))
        {
            s.Base = OptPrice(s, Db.Sc(s.SpotId).Base, 1);
            s.Open = OptPrice(s, Db.Sc(s.SpotId).Open, 0.5);
            s.Ltp = OptPrice(s, Db.Sc(s.SpotId).Ltp, 0);
            s.High = Math.Max(s.Open, s.Ltp);
            s.Low = Math.Min(s.Open, s.Ltp);
            s.Volume = Math.Max(500, 120000 - Math.Abs(s.Strike - Db.Sc(s.SpotId).Base) * 300);
        }
        foreach (var s in Scripts) { s.Ltt = DateTime.UtcNow; s.BidQty = 1 + H(s.Sym) % 40; s.AskQty = 1 + H(s.Sym + "a") % 40; }
    }

    static List<Script> Scripts => Db.Scripts;

    /// <summary>Moves every price a little (at most every 200 ms), so live pages tick between calls.</summary>
    public static void Step()
    {
        var now = DateTime.UtcNow;
        if ((now - _lastTick).TotalMilliseconds < 200) return;
        _lastTick = now;
        foreach (var s in Scripts.Where(s => s.Opt == null))
        {
            if (Rnd.NextDouble() < 0.3) continue; // not every script trades on every tick
            s.Ltp = Round(s.Ltp * (1 + (Rnd.NextDouble() - 0.5) * 0.0008), Tick(s));
            Touch(s, now);
        }
        foreach (var s in Scripts.Where(s => s.Opt != null))
        {
            double px = OptPrice(s, Db.Sc(s.SpotId).Ltp, 0);
            if (px != s.Ltp) { s.Ltp = px; Touch(s, now); }
        }
    }

    static void Touch(Script s, DateTime now)
    {
        s.High = Math.Max(s.High, s.Ltp);
        s.Low = Math.Min(s.Low, s.Ltp);
        s.Volume += Rnd.Next(1, 20);
        s.BidQty = Rnd.Next(1, 60);
        s.AskQty = Rnd.Next(1, 60);
        s.Ltt = now;
    }

    public static (double Bid, double Ask) BidAsk(Script s) => (Math.Max(Tick(s), Db.R(s.Ltp - Tick(s))), Db.R(s.Ltp + Tick(s)));

    /// <summary>Exit-side price: a long closes at the bid, a short at the ask.</summary>
    public static double Exit(Script s, double signedQty) => signedQty >= 0 ? BidAsk(s).Bid : BidAsk(s).Ask;

    public static object Quote(Script s)
    {
        var (bid, ask) = BidAsk(s);
        return new
        {
            id = s.Id, symbol = s.Sym, category = s.Ex, exchange = s.Ex, expiry = s.Expiry.ToString("yyyy-MM-dd", Db.Inv),
            expiry_label = Db.ExpLabel(s), lot_size = s.Lot, instrument_key = Key(s), bid_price = bid, ask_price = ask,
            bid_qty = s.BidQty, ask_qty = s.AskQty, current_price = s.Ltp, ltp = s.Ltp, change = Db.R(s.Ltp - s.Base),
            change_percent = s.Base > 0 ? Db.R((s.Ltp - s.Base) / s.Base * 100) : 0, open_price = s.Open, high_price = s.High,
            low_price = s.Low, close_price = s.Base, base_price = s.Base, volume = Math.Round(s.Volume),
            last_trade_time = Db.Utc(s.Ltt), updated_at = Db.Utc(DateTime.UtcNow), trade_banned = s.Banned,
            underlying = s.Under ?? s.Sym, strike = s.Strike, option_type = s.Opt ?? "",
        };
    }

    public static string Key(Script s) => $"{s.Ex}:{s.Sym}:{s.Expiry.ToString("ddMMMyyyy", Db.Inv).ToUpperInvariant()}";

    // ---------------------------------------------------------------- options
    /// <summary>Black-Scholes (r = 0, 14% vol) at the given spot; extraDays widens the time left (for yesterday's close).</summary>
    public static double OptPrice(Script s, double spot, double extraDays)
    {
        double days = Math.Max((s.Expiry.Date.AddHours(15.5) - DateTime.Now).TotalDays, 0) + extraDays;
        double t = Math.Max(days, 0.05) / 365, v = 0.14 * Math.Sqrt(t);
        double d1 = (Math.Log(spot / s.Strike) + v * v / 2) / v, d2 = d1 - v;
        double px = s.Opt == "CE" ? spot * N(d1) - s.Strike * N(d2) : s.Strike * N(-d2) - spot * N(-d1);
        return Round(Math.Max(0.05, px), 0.05);
    }

    static double N(double x)
    {
        double z = Math.Abs(x) / Math.Sqrt(2), t = 1 / (1 + 0.3275911 * z);
        double erf = 1 - ((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-z * z);
        return 0.5 * (1 + (x >= 0 ? erf : -erf));
    }

    // ---------------------------------------------------------------- candles
    /// <summary>Session minutes from midnight per exchange.</summary>
    static (int Open, int Close) Session(string ex) => ex switch
    {
        "MCX" => (9 * 60, 23 * 60 + 30),
        "NSE" or "CALLPUT" or "BSE" => (9 * 60 + 15, 15 * 60 + 30),
        _ => (9 * 60, 23 * 60),
    };

    /// <summary>Deterministic candles: each day's path is a seeded random walk from a smooth daily level
    /// around the base price, so the same request always gives the same candles.</summary>
    public static List<object>? Candles(Script s, string interval)
    {
        int step = interval switch { "minute" => 1, "5minute" => 5, "15minute" => 15, "30minute" => 30, "60minute" => 60, "day" => 1440, _ => 0 };
        if (step == 0) return null;
        var (open, close) = Session(s.Ex);
        var days = new List<DateTime>();
        for (var d = DateTime.Today; days.Count < (step == 1440 ? 60 : 5); d = d.AddDays(-1))
            if (d.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday) days.Add(d);
        var list = new List<object>();
        foreach (var day in days.OrderBy(d => d))
        {
            var bars = DayPath(s, day, open, close);
            for (int i = 0; i < bars.Count; i += step)
            {
                var chunk = bars.Skip(i).Take(step == 1440 ? bars.Count : step).ToList();
                list.Add(new
                {
                    time = Db.Wall(day.AddMinutes(open + i)), open = chunk[0].O, high = chunk.Max(b => b.H), low = chunk.Min(b => b.L),
                    close = chunk[^1].C, volume = chunk.Sum(b => b.V),
                });
                if (step == 1440) break;
            }
        }
        return list;
    }

    static List<(double O, double H, double L, double C, double V)> DayPath(Script s, DateTime day, int open, int close)
    {
        long n = day.Ticks / TimeSpan.TicksPerDay;
        double a = H01(s.Sym, n / 5), b = H01(s.Sym, n / 5 + 1), f = n % 5 / 5.0;
        var rnd = new Random(H(s.Sym + n));
        double px = s.Base * (1 + 0.06 * (a + (b - a) * f - 0.5)), tick = Tick(s);
        int end = day == DateTime.Today ? Math.Min(close, (int)DateTime.Now.TimeOfDay.TotalMinutes + 1) : close;
        var bars = new List<(double, double, double, double, double)>();
        for (int m = open; m < end; m++)
        {
            double o = Round(px, tick), c = Round(px * (1 + (rnd.NextDouble() - 0.5) * 0.0016), tick);
            bars.Add((o, Round(Math.Max(o, c) * (1 + rnd.NextDouble() * 0.0004), tick), Round(Math.Min(o, c) * (1 - rnd.NextDouble() * 0.0004), tick), c, rnd.Next(1, 60)));
            px = c;
        }
        return bars;
    }

    /// <summary>Stable string hash (string.GetHashCode changes per process).</summary>
    public static int H(string s)
    {
        uint h = 2166136261;
        foreach (char c in s) h = (h ^ c) * 16777619;
        return (int)(h & 0x7fffffff);
    }

    static double H01(string s, long n) => H(s + "#" + n) % 10000 / 10000.0;

    // ---------------------------------------------------------------- TOTP (RFC 6238, SHA-1, 30 s, 6 digits)
    public static bool TotpOk(string secret, string code)
    {
        var key = Base32(secret);
        long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        for (long i = -1; i <= 1; i++)
            if (Totp(key, step + i) == code.Trim()) return true;
        return false;
    }

    static string Totp(byte[] key, long counter)
    {
        var msg = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian) Array.Reverse(msg);
        var h = HMACSHA1.HashData(key, msg);
        int o = h[^1] & 15;
        int bin = (h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3];
        return (bin % 1_000_000).ToString("D6", Db.Inv);
    }

    static byte[] Base32(string s)
    {
        int bits = 0, val = 0;
        var bytes = new List<byte>();
        foreach (char ch in s.TrimEnd('=').ToUpperInvariant())
        {
            int idx = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(ch);
            if (idx < 0) continue;
            val = val << 5 | idx;
            bits += 5;
            if (bits >= 8) { bits -= 8; bytes.Add((byte)(val >> bits & 0xff)); val &= (1 << bits) - 1; }
        }
        return bytes.ToArray();
    }
}
