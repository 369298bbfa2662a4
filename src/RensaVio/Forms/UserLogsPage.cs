/*
 * Builds a user change-log report page on ReportPageBase. The constructor registers five filter
 * controls and seeds each combo with one default, so the page works before any network call.
 * StartAsync then refills the user list with the signed-in user followed by the fetched users.
 * ViewAsync requests nothing: it only empties the grid and shows a status message. ClearFilters
 * restores the constructor's defaults.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using RensaVio.Services;

namespace RensaVio.Forms;

public sealed class UserLogsPage : ReportPageBase
{
    private readonly ComboBox _type;
    private readonly ComboBox _user;
    private readonly ComboBox _for;
    private readonly DateTimePicker _from;
    private readonly DateTimePicker _to;
    /// <summary>
    /// The signed-in user's option, used as the default user selection by the constructor,
    /// StartAsync and ClearFilters.
    /// </summary>
    private readonly UserOption _me;

    protected override string ReportTitle => "User Logs New";
    protected override int FilterWidthDip => 214;
    protected override int LabelWidthDip => 84;
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs =>
    [
        ("Name", 10, 90),
        ("Old Bet", 8, 78),
        ("New Bet", 8, 80),
        ("Old CloseOnly", 11, 118),
        ("New CloseOnly", 11, 122),
        ("Old Margin SquareOff", 14, 168),
        ("New Margin SquareOff", 14, 172),
        ("Old User Status", 12, 128),
        ("New User Status", 12, 132),
        ("Old % Cash Margin", 13, 148),
        ("% Cash Margin", 11, 118),
        ("Old Fresh StopLoss", 13, 150),
        ("Fresh StopLoss", 12, 128),
        ("Old GroupName", 12, 124),
        ("GroupName", 10, 108),
        ("Old ReadOnly", 11, 112),
        ("ReadOnly", 9, 90),
        ("Intraday SquareOff", 13, 150),
        ("Old Intraday SquareOff", 15, 176),
        ("ExchangeName", 12, 124),
        ("UpdatedOn", 11, 108),
        ("UpdatedBy", 10, 104),
        ("Old UpdatedOn", 12, 124),
        ("Old Updatedby", 12, 124)
    ];

    public UserLogsPage(ApiClient api, Session session) : base(api, session)
    {
        _type = MakeCombo();
        _user = MakeCombo();
        _for = MakeCombo();
        _from = Date(DateTime.Today.AddDays(-1));
        _to = Date(DateTime.Today);
        // The label prefers SystemId and falls back to Name, trimmed and upper-cased, so " ab1 "
        // becomes "AB1". An empty result shows "Select User" instead.
        var label = (string.IsNullOrWhiteSpace(session.SystemId) ? session.Name : session.SystemId).Trim().ToUpperInvariant();
        _me = new UserOption(session.UserId, label.Length > 0 ? label : "Select User");

        AddField("Log Type :", _type);
        AddField("Username :", _user);
        AddField("Log For :", _for);
        AddField("From :", _from);
        AddField("To :", _to);
        Build();
        SetItems(_type, ["Bet"]);
        SetItems(_for, ["Self"]);
        SetItems(_user, [_me]);
    }

    protected override async Task StartAsync()
    {
        try
        {
            var users = await FetchUsersAsync();
            // The page may have closed during the await, so stop before touching its controls.
            if (IsDisposed) return;
            var items = new List<UserOption> { _me };
            foreach (var user in users)
                if (user.Id != _me.Id || !string.Equals(user.Label, _me.Label, StringComparison.OrdinalIgnoreCase))
                    items.Add(user);
            SetItems(_user, items, _me);
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), true); }
    }

    protected override Task ViewAsync()
    {
        Grid.Rows.Clear();
        Grid.ClearSelection();
        SetStatus("Server does not keep this change log.");
        return Task.CompletedTask;
    }

    protected override void ClearFilters()
    {
        if (_type.Items.Count > 0) _type.SelectedIndex = 0;
        if (_for.Items.Count > 0) _for.SelectedIndex = 0;
        // IndexOf returns -1 if _me is absent, and Math.Max turns that into index 0.
        if (_user.Items.Count > 0) _user.SelectedIndex = Math.Max(0, _user.Items.IndexOf(_me));
        _from.Value = DateTime.Today.AddDays(-1);
        _to.Value = DateTime.Today;
        Grid.Rows.Clear();
        SetStatus("");
    }

    /// <summary>
    /// The pickers show month/day/year without leading zeros and reject values later than tomorrow.
    /// </summary>
    private static DateTimePicker Date(DateTime value) => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "M/d/yyyy",
        Value = value,
        MaxDate = DateTime.Today.AddDays(1)
    };
}
