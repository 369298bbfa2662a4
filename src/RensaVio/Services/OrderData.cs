/*
 * Turns a fetchOrders JSON response into OrderRow records, one per element of its trades array.
 * Each field is read through the Str, Long and Num helpers, which return "" or 0 instead of
 * throwing when a key is missing or has the wrong JSON kind. Parse also joins the symbol with its
 * expiry label, and Sample builds two fixed rows for use without a response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RensaVio.Services;

/// <summary>Parsed Orders response — drives the Orders grid, filters and summary cards.</summary>
public sealed class OrderData
{
	public List<OrderRow> Rows { get; } = new();

	/// <summary>
	/// Fills <see cref="Rows"/> from a <c>fetchOrders</c> response — a <c>trades</c>
	/// array, each element already formatted for display by the server.
	/// </summary>
	public static OrderData Parse(System.Text.Json.JsonElement root)
	{
		var data = new OrderData();
		// A missing or non-array trades value leaves Rows empty rather than failing.
		if (root.TryGetProperty("trades", out var trades) && trades.ValueKind == System.Text.Json.JsonValueKind.Array)
		{
			foreach (var row in trades.EnumerateArray())
			{
				// The text must match this 12-hour invariant pattern exactly, e.g. "05-03-2026
				// 02:15 PM"; anything else leaves OrderTime null.
				DateTime? when = DateTime.TryParseExact(Str(row, "order_time"), "dd-MM-yyyy hh:mm tt",
					CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
					? dt
					: null;
				var symbol = Str(row, "symbol").ToUpperInvariant();
				var expiry = Str(row, "expiry_label");
				var device = Str(row, "device_id");
				// An absent or empty device_id falls back to the device key, and a lone dash
				// placeholder is stored as empty further down.
				if (device.Length == 0) device = Str(row, "device");
				data.Rows.Add(new OrderRow(
					Id: Long(row, "id"),
					UserId: Long(row, "user_id"),
					Username: Str(row, "username").ToUpperInvariant(),
					Symbol: expiry.Length > 0 ? symbol + " " + expiry : symbol,
					BareSymbol: symbol,
					Exchange: Str(row, "exchange").ToUpperInvariant(),
					Type: Str(row, "trade_type").ToUpperInvariant(),
					Quantity: Num(row, "qty"),
					Price: Num(row, "price"),
					Brokerage: Num(row, "brk"),
					OrderTime: when,
					IpAddress: Str(row, "ip_address"),
					DeviceId: device == "—" ? "" : device,
					ReferencePrice: Num(row, "reference_price"),
					Method: Str(row, "method")));
			}
		}
		return data;
	}

	public static OrderData Sample()
	{
		var data = new OrderData();
		// Order times are offsets from the local clock at call time, 35 and 12 minutes earlier.
		var now = DateTime.Now;
		data.Rows.Add(new OrderRow(
			Id: 1, UserId: 3, Username: "TRADER01", Symbol: "GOLD Dec 2026", BareSymbol: "GOLD", Exchange: "MCX",
			Type: "BUY", Quantity: 1, Price: 128500, Brokerage: 40, OrderTime: now.AddMinutes(-35),
			IpAddress: "203.0.113.20", DeviceId: "W-DESK-01", ReferencePrice: 128920, Method: "Self"));
		data.Rows.Add(new OrderRow(
			Id: 2, UserId: 4, Username: "TRADER02", Symbol: "NIFTY Oct 2026", BareSymbol: "NIFTY", Exchange: "NSE",
			Type: "SELL", Quantity: 50, Price: 24700, Brokerage: 20, OrderTime: now.AddMinutes(-12),
			IpAddress: "203.0.113.7", DeviceId: "Android", ReferencePrice: 24610, Method: "Admin"));
		return data;
	}

	// ---- strict field reads (no fallback keys) ----

	private static long Long(System.Text.Json.JsonElement obj, string name) =>
		obj.ValueKind == System.Text.Json.JsonValueKind.Object
		&& obj.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number && p.TryGetInt64(out var n) ? n : 0;

	/// <summary>
	/// A number comes back as its raw JSON text, so an id of 42 reads as "42"; booleans, nulls,
	/// objects and arrays read as "".
	/// </summary>
	private static string Str(System.Text.Json.JsonElement obj, string name) =>
		obj.ValueKind == System.Text.Json.JsonValueKind.Object && obj.TryGetProperty(name, out var p)
			? p.ValueKind switch
			{
				System.Text.Json.JsonValueKind.String => p.GetString() ?? "",
				System.Text.Json.JsonValueKind.Number => p.ToString(),
				_ => ""
			}
			: "";

	/// <summary>
	/// Accepts a JSON number or a numeric string; NumberStyles.Float allows no thousands
	/// separators, so "1,250.5" yields 0.
	/// </summary>
	private static double Num(System.Text.Json.JsonElement obj, string name)
	{
		if (obj.ValueKind != System.Text.Json.JsonValueKind.Object || !obj.TryGetProperty(name, out var p)) return 0;
		if (p.ValueKind == System.Text.Json.JsonValueKind.Number && p.TryGetDouble(out var d)) return d;
		return p.ValueKind == System.Text.Json.JsonValueKind.String
			&& double.TryParse(p.GetString(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out d)
			? d : 0;
	}
}
