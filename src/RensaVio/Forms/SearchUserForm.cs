/*
 * A modeless window that loads a flat user list from the server once and shows it as a tree rooted
 * at the signed-in login, filtered by the text in the search box. ShowFor keeps at most one live
 * instance in a static field, which FormClosed clears. OnShown fetches the rows unless FillPreview
 * has already supplied sample rows and set _ready. Each search (Enter or the bolt button) rebuilds
 * the whole tree from _rows through ShowTree and the recursive AddChildren, sharing one set of
 * placed usernames. Rows that neither the root nor the "ADMIN" branch reaches are listed flat
 * under the root.
 */
using System.Drawing;
using System.Windows.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>The small modeless "Search User" window - the tree of your chain with a one-line filter.
/// It keeps a single instance and just gets focus again when already open.</summary>
public sealed class SearchUserForm : Form
{
    /// <summary>
    /// The one open window, or null; ShowFor sets it and the FormClosed handler clears it.
    /// </summary>
    private static SearchUserForm? _open;

    private readonly ApiClient _api;
    private readonly Session _session;
    private readonly Panel _top;
    private readonly TextBox _box = new() { BorderStyle = BorderStyle.Fixed3D };
    private readonly Panel _bolt = new() { Cursor = Cursors.Hand, BackColor = Color.White };
    private readonly TreeView _tree = new()
    {
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None,
        ShowLines = true,
        ShowPlusMinus = true,
        ShowRootLines = true,
        HideSelection = false,
        FullRowSelect = true,
        Font = Theme.Ui(9f),
    };
    /// <summary>
    /// Set before the fetch starts so OnShown loads only once; FillPreview sets it first so OnShown
    /// never calls the server.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// The whole list is kept, so every search filters in memory without another request.
    /// </summary>
    private List<UserListRow> _rows = new();

    public SearchUserForm(ApiClient api, Session session)
    {
        _api = api;
        _session = session;

        Text = "Search User";
        AutoScaleMode = AutoScaleMode.None;
        Font = Theme.Ui(9f);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Dpi.S(460), Dpi.S(620));
        MinimumSize = new Size(Dpi.S(360), Dpi.S(420));
        BackColor = Color.White;
        ShowIcon = true;

        _top = new Panel { Dock = DockStyle.Top, Height = Dpi.S(36), BackColor = Color.White };
        var label = new Label { Text = "Search :", TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Ui(9f), BackColor = Color.White };
        _bolt.Paint += (_, e) => DrawBolt(e.Graphics, _bolt.ClientRectangle);
        _bolt.Click += (_, _) => ApplySearch();
        _bolt.MouseDown += (_, _) => _bolt.BackColor = Color.FromArgb(230, 230, 230);
        _bolt.MouseUp += (_, _) => _bolt.BackColor = Color.White;
        new ToolTip().SetToolTip(_bolt, "Search");
        // SuppressKeyPress stops the Enter from going on to the text box after it has run the
        // search.
        _box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ApplySearch(); } };

        _top.Controls.AddRange(new Control[] { label, _box, _bolt });
        void PlaceTop()
        {
            int h = _top.Height;
            label.SetBounds(Dpi.S(8), 0, Dpi.S(62), h);
            // At scale 1 with the panel 460 wide, the bolt sits at Left 424, and the box is 424 -
            // 78 = 346 wide, running from 70 to 416 and leaving an 8 px gap; both are vertically
            // centred at (36 - 22) / 2 = 7.
            _bolt.SetBounds(_top.Width - Dpi.S(36), (h - Dpi.S(22)) / 2, Dpi.S(26), Dpi.S(22));
            _box.SetBounds(Dpi.S(70), (h - Dpi.S(22)) / 2, Math.Max(Dpi.S(40), _bolt.Left - Dpi.S(78)), Dpi.S(22));
        }
        _top.Resize += (_, _) => PlaceTop();
        PlaceTop();

        // The Fill tree is added before the Top panel so the panel is docked first and takes its
        // strip, and the tree fills what is left.
        Controls.Add(_tree);
        Controls.Add(_top);
    }

    /// <summary>Open it once and reuse it - a second click just brings it forward instead of stacking windows.</summary>
    public static void ShowFor(Form owner, ApiClient api, Session session)
    {
        // A reference to a window that has been disposed is not reused; a new one replaces it.
        if (_open is { IsDisposed: false })
        {
            _open.Activate();
            return;
        }

        _open = new SearchUserForm(api, session) { ShowInTaskbar = false };
        _open.FormClosed += (_, _) => _open = null;
        _open.Show(owner);
    }

    /// <summary>A known tree for the offline previews.</summary>
    public void FillPreview()
    {
        _ready = true;
        _rows = UserListData.Sample();
        ShowTree(string.Empty);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_ready)
        {
            return;
        }
        // Set before the await so the load is not started a second time.
        _ready = true;

        try
        {
            // "all": you asked for your own login list, so you see everything you can act on, not just what you've opened.
            using var doc = await _api.GetJsonAsync("api/admin/reports/user-list?scope=all");
            // The window may have closed during the request; in that case nothing is written to
            // its controls.
            if (IsDisposed)
            {
                return;
            }
            _rows = UserListData.Parse(doc.RootElement);
            // Uses whatever was typed while the list was loading.
            ShowTree(_box.Text);
        }
        catch (Exception)
        {
            if (!IsDisposed)
            {
                _tree.Nodes.Clear();
                _tree.Nodes.Add("Cannot reach the server.");
            }
        }
    }

    private void ApplySearch() => ShowTree(_box.Text);

    /// <summary>
    /// SystemId when it is not blank, else Name, upper-cased; it labels the root and is the parent
    /// name the first level of rows is matched against, ignoring case.
    /// </summary>
    private string Me => (string.IsNullOrWhiteSpace(_session.SystemId) ? _session.Name : _session.SystemId).ToUpperInvariant();

    /// <summary>
    /// Any role other than the two named ones, null included, shows as MASTER.
    /// </summary>
    private string MeKind => _session.Role switch { "customer" => "CLIENT", "super_admin" => "ADMIN", _ => "MASTER" };

    /// <summary>Walk down the chain from you, the way the browser's tree reads, drilling through every level.</summary>
    private void ShowTree(string query)
    {
        string q = query.Trim();
        _tree.BeginUpdate();
        _tree.Nodes.Clear();

        var root = new TreeNode($"{Me} ({MeKind})");
        // Seeded with your own name so a row for yourself is never placed again; comparison
        // ignores case.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Me };
        AddChildren(root, Me, q, used);

        // Super admin sits outside a master's chain, so the "ADMIN" children hang off the root as well.
        if (_session.Role == "super_admin")
        {
            AddChildren(root, "ADMIN", q, used);
        }

        // Rows not claimed by either walk are matched on their own and hang flat off the root,
        // with no children.
        foreach (var row in _rows.Where(r => !used.Contains(r.Username)))
        {
            if (q.Length == 0 || Hit(row, q))
            {
                root.Nodes.Add($"{row.Username} ({(row.IsMaster ? "MASTER" : "CLIENT")})");
            }
        }

        _tree.Nodes.Add(root);
        // A filtered tree opens at the root; an unfiltered one starts collapsed.
        if (q.Length > 0)
        {
            root.Expand();
        }
        _tree.EndUpdate();
    }

    private void AddChildren(TreeNode parent, string parentName, string q, HashSet<string> used)
    {
        // OrderBy buffers the whole Where before the loop starts, so used.Add claims every child
        // of this parent before any grandchild is walked; a name already claimed is skipped, which
        // places each user once and stops a cycle such as A under B and B under A. Masters come
        // before clients, then by name.
        foreach (var kid in _rows.Where(r => r.Parent.Equals(parentName, StringComparison.OrdinalIgnoreCase) && used.Add(r.Username))
                                 .OrderBy(r => r.IsMaster ? 0 : 1)
                                 .ThenBy(r => r.Username, StringComparer.OrdinalIgnoreCase))
        {
            var node = new TreeNode($"{kid.Username} ({(kid.IsMaster ? "MASTER" : "CLIENT")})");
            AddChildren(node, kid.Username, q, used);

            // A node that misses the query is still kept if any descendant matched, so the path to
            // a hit stays visible: with ME → ALICE → BOB and query "bo", ALICE stays with BOB as
            // its only child. A dropped node stays in used, so it never turns up among the
            // leftovers either.
            if (q.Length == 0 || Hit(kid, q) || node.Nodes.Count > 0)
            {
                parent.Nodes.Add(node);
                if (q.Length > 0)
                {
                    node.Expand();
                }
            }
        }
    }

    /// <summary>
    /// Substring match on either Username or Name, ignoring case.
    /// </summary>
    private static bool Hit(UserListRow r, string q)
        => r.Username.Contains(q, StringComparison.OrdinalIgnoreCase) || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>The small lightning glyph, so the button reads as "search" without trying to render it as an emoji.</summary>
    private static void DrawBolt(Graphics g, Rectangle r)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The polygon is built around the centre with fixed offsets of at most 8 px, not scaled
        // through Dpi.S.
        float x = r.X + r.Width / 2f, y = r.Y + r.Height / 2f;
        using var fill = new SolidBrush(Color.FromArgb(25, 25, 25));
        g.FillPolygon(fill, new[] { new PointF(x + 1, y - 8), new PointF(x - 5, y + 1), new PointF(x - 1, y + 1), new PointF(x - 2, y + 8), new PointF(x + 6, y - 1), new PointF(x + 2, y - 1) });
    }
}
