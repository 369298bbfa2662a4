/*
 * Shows a user's profit/loss and brokerage share chain as two group boxes of read-only tiles, and
 * reloads each time the panel becomes visible. LoadAsync either fills both boxes with fixed sample
 * values in preview mode or fetches the sharing JSON for the user. Read, Txt and Pct turn each
 * array into ShareSlot records, and FillSlots rebuilds the tiles from them. A shared _busy flag
 * stops loads from overlapping, and a caught request failure empties both boxes and shows the
 * error in the status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// Share Details: the commission chain (profit/loss percentages and brokerage amounts for each level).
/// Read: GET api/user/{id}/sharing, two blocks:
/// pl_sharing: {"person":"Admin ( DEMO90 )","share":"1%"}.
/// brokerage_sharing: {"person":"Admin ( DEMO90 )","share":"400"}.
/// Each entry is shown as label(person) + read-only input(share).
/// Rows are kept in the order they arrive.
/// </summary>
public sealed class ShareDetailsPage : Panel
{
    private readonly ApiClient _api;
    private readonly bool _preview;
    private readonly UserListRow _user;
    /// <summary>
    /// Set for the whole of a load, including the awaited request, so a second visibility change
    /// during a fetch returns early instead of rebuilding the tiles twice.
    /// </summary>
    private bool _busy;

    public ShareDetailsPage(ApiClient api, bool preview, UserListRow user)
    {
        _api = api;
        _preview = preview;
        _user = user;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Font = Theme.Ui(9f);
        Padding = new Padding(Dpi.S(10));
        // _pl and _brk are field initializers, which run before this constructor body, so they
        // already exist when they are wrapped here.
        var plBox = Box("P & L Sharing", _pl);
        var brkBox = Box("Brk Sharing", _brk);
        plBox.Dock = DockStyle.Top;
        plBox.Height = Dpi.S(150);
        brkBox.Dock = DockStyle.Top;
        brkBox.Height = Dpi.S(150);
        _status.Dock = DockStyle.Top;
        _status.Height = Dpi.S(24);
        // Top-docked controls added later take the top edge first, so adding status, brokerage,
        // then P&L stacks them from top to bottom as P&L, brokerage, status.
        Controls.Add(_status);
        Controls.Add(brkBox);
        Controls.Add(plBox);
        // Loads on every show rather than once, so returning to the page refreshes the figures;
        // hiding the page does nothing.
        VisibleChanged += async (_, _) =>
        {
            if (Visible)
            {
                await LoadAsync();
            }
        };
    }

    private readonly FlowLayoutPanel _pl = Row();
    private readonly FlowLayoutPanel _brk = Row();
    private readonly Label _status = new()
    {
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Color.FromArgb(170, 30, 30)
    };

    private async Task LoadAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        // Clears any earlier error before the new attempt.
        _status.Text = "";
        try
        {
            if (_preview)
            {
                // Preview mode makes no request and gives both boxes the same sample values, e.g.
                // "10.00" shown as "10.00%".
                FillSlots(_pl, Sample("10.00", "90.00", "0.00"));
                FillSlots(_brk, Sample("10.00", "90.00", "0.00"));
                return;
            }
            // The id is formatted with the invariant culture so the request path does not depend
            // on the machine's culture settings.
            using var doc = await _api.GetJsonAsync("api/user/" + _user.Id.ToString(CultureInfo.InvariantCulture) + "/sharing");
            var root = doc.RootElement;
            // A missing block yields an empty list, which leaves that box empty rather than
            // failing.
            FillSlots(_pl, Read(root, "pl_sharing"));
            FillSlots(_brk, Read(root, "brokerage_sharing"));
        }
        catch (Exception ex) when (ex is ApiException or System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            // Only API, HTTP and cancellation failures are caught. An ApiException shows its own
            // message and the others show a generic one, and both boxes are emptied so tiles from
            // an earlier load do not remain.
            _status.Text = ex is ApiException ae ? ae.Message : "Cannot reach the server.";
            FillSlots(_pl, []);
            FillSlots(_brk, []);
        }
        finally
        {
            // Reset in finally so the preview return and caught failures still allow the next
            // load.
            _busy = false;
        }
    }

    /// <summary>
    /// Replaces every tile in host with one tile per slot, in list order; an empty list just clears
    /// the host.
    /// </summary>
    private static void FillSlots(FlowLayoutPanel host, List<ShareSlot> slots)
    {
        // Layout is suspended so the flow panel arranges all the tiles once at ResumeLayout rather
        // than after each add.
        host.SuspendLayout();
        host.Controls.Clear();
        foreach (var s in slots)
        {
            var tile = new Panel
            {
                Width = Dpi.S(168),
                Height = Dpi.S(72),
                Margin = new Padding(Dpi.S(8), Dpi.S(8), Dpi.S(16), Dpi.S(8)),
                BackColor = Color.White
            };
            var caption = new Label
            {
                Text = s.Person,
                AutoSize = false,
                Font = Theme.Ui(8.5f),
                ForeColor = Color.FromArgb(60, 64, 72)
            };
            // The caption spans the full tile width on the top strip, and the share box sits below
            // it at a narrower fixed width.
            caption.SetBounds(0, 0, tile.Width, Dpi.S(20));
            var box = new TextBox
            {
                Text = s.Share,
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(245, 246, 248),
                Font = Theme.Ui(9f),
                TextAlign = HorizontalAlignment.Left
            };
            box.SetBounds(0, Dpi.S(24), Dpi.S(118), Dpi.S(26));
            tile.Controls.Add(caption);
            tile.Controls.Add(box);
            host.Controls.Add(tile);
        }
        host.ResumeLayout();
    }

    /// <summary>
    /// Person is the tile caption and Share the already formatted text for its box.
    /// </summary>
    private readonly record struct ShareSlot(string Person, string Share);

    /// <summary>
    /// Returns an empty list when the property is absent or not an array; otherwise it returns one
    /// slot per element, in array order.
    /// </summary>
    private static List<ShareSlot> Read(JsonElement root, string name)
    {
        var slots = new List<ShareSlot>();
        if (!root.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return slots;
        }
        foreach (var node in arr.EnumerateArray())
        {
            // No spaces inside the brackets.
            var person = Txt(node, "person");
            // For example "Admin ( DEMO90 )" becomes "Admin (DEMO90)".
            person = person.Replace(" ( ", " (")
                           .Replace(" )", ")");
            var share = Txt(node, "share");
            // Only P&L values go through Pct; brokerage values such as "400" are shown exactly as
            // read, with no percent sign.
            slots.Add(new ShareSlot(person, name == "brokerage_sharing" ? share : Pct(share)));   // brokerage is an amount
        }
        return slots;
    }

    /// <summary>
    /// Builds the three fixed preview rows, passing each value through Pct.
    /// </summary>
    private static List<ShareSlot> Sample(string admin, string master, string client) => new()
    {
        new ShareSlot("Admin", Pct(admin)),
        new ShareSlot("Master (DEMO90)", Pct(master)),
        new ShareSlot("Client (CL90)", Pct(client))
    };

    /// <summary>Bare numbers get a percent sign; "1%" passes through unchanged.</summary>
    private static string Pct(string raw)
    {
        // Examples: "1%" is returned unchanged, "1" becomes "1.00%", "" becomes "0.00%", and an
        // unparsable "n/a" becomes "n/a%".
        if (raw.EndsWith('%'))
        {
            return raw;
        }
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d.ToString("0.00", CultureInfo.InvariantCulture) + "%"
            : raw + (raw.Length > 0 ? "%" : "0.00%");
    }

    /// <summary>
    /// Reads name from an object node as text. Strings come back as they are (null becomes empty)
    /// and numbers in their raw JSON form such as 400. Other kinds, a missing property or a
    /// non-object node give an empty string.
    /// </summary>
    private static string Txt(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            _ => ""
        } : "";

    /// <summary>
    /// Flows left to right and wraps, so tiles continue on the next line when the box is too
    /// narrow.
    /// </summary>
    private static FlowLayoutPanel Row() => new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = true,
        Padding = new Padding(Dpi.S(8)),
        BackColor = Color.White
    };

    /// <summary>
    /// Docks body to fill the group box; the caller sets the box's own docking and height.
    /// </summary>
    private static GroupBox Box(string title, Control body)
    {
        var g = new GroupBox
        {
            Text = title,
            Font = Theme.Ui(8.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(40, 44, 52),
            Padding = new Padding(Dpi.S(8))
        };
        body.Dock = DockStyle.Fill;
        g.Controls.Add(body);
        return g;
    }
}
