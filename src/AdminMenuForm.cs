/*
 * Builds the administrator's main window: a themed, collapsible sidebar on the left, a title bar
 * on top, and a content panel that hosts one page at a time. Clicking a sidebar item or a
 * dashboard tile goes through ShowPage, which checks a permission for some pages, clears the
 * content panel, and embeds a form made by CreateForm. The home page (ShowDashboard) builds four
 * sales cards and a grid of shortcut tiles, and LayoutDashboard positions them again whenever the
 * content panel resizes. The colour fields are shared state: ApplyTheme fills them and repaints
 * the controls that already exist, so the theme must be loaded before the sidebar is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>
    /// Top-level admin form, built for one logged-in Cashier whose Id and Name drive the permission
    /// checks and are passed to several child forms.
    /// </summary>
    internal class AdminMenuForm : Form
    {
        /// <summary>
        /// Logged-in user; ShowPage treats null as "skip the permission check", while CreateForm
        /// and OpenDaily read its members directly.
        /// </summary>
        readonly Cashier admin;
        /// <summary>
        /// Sidebar, content and top bar panels, each docked to the form by its own Build method.
        /// </summary>
        Panel pnlSidebar, pnlContent, pnlTopBar;
        Label lblPageTitle;
        /// <summary>
        /// Holds the home button and every group header button, but not the submenu buttons, which
        /// sit inside groupPanels; HighlightBtn and ApplyTheme walk this list.
        /// </summary>
        List<Button> allMenuBtns = new List<Button>();
        /// <summary>
        /// The three group dictionaries are keyed by the group's display name, so AddGroup relies
        /// on each name being unique; a repeated name would overwrite the earlier entry.
        /// </summary>
        Dictionary<string, Panel> groupPanels = new Dictionary<string, Panel>();
        Dictionary<string, bool> groupOpen = new Dictionary<string, bool>();
        Dictionary<string, Button> groupHeaders = new Dictionary<string, Button>();
        // 配色
        int _themeIdx;
        /// <summary>
        /// Current palette, filled by ApplyTheme; the initial values match the default theme so
        /// controls built before any theme change still look right.
        /// </summary>
        Color _cSidebar = Color.FromArgb(30, 41, 59), _cSub = Color.FromArgb(22, 33, 50);
        Color _cAccent = Color.FromArgb(59, 130, 246), _cLogo = Color.FromArgb(15, 23, 42);
        Color _cText = Color.FromArgb(148, 163, 184);
        Panel _pnlLogo;
        Button _btnHome;
        // dashboard live refs
        List<System.Windows.Forms.Panel> _dashCards = new List<System.Windows.Forms.Panel>();
        /// <summary>
        /// Tiles and cards of the current dashboard, kept so LayoutDashboard can reposition them;
        /// ShowDashboard clears and refills them each time it runs.
        /// </summary>
        List<System.Windows.Forms.Control> _dashTiles = new List<System.Windows.Forms.Control>();
        System.Windows.Forms.Label _dashQuick;
        /// <summary>
        /// Guards against attaching the Resize handler again each time the dashboard is rebuilt.
        /// </summary>
        bool _dashResizeHooked;

        /// <summary>
        /// Order matters: docked controls added later are laid out first, so adding the Fill panel
        /// first and the Left sidebar last gives the sidebar the full height, with the top bar
        /// across the remaining width.
        /// </summary>
        public AdminMenuForm(Cashier c)
        {
            admin = c;
            Text = "系统管理 - " + c.Name;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1400, 900);
            MinimumSize = new Size(1000, 600);
            Font = new Font("Microsoft YaHei", 10f);
            BackColor = Color.FromArgb(240, 242, 245);

            LoadTheme();   // 先设 _cSidebar 等配色（BuildSidebar/BuildTopBar 都用）
            BuildContent();     // Fill — 先加
            BuildTopBar();      // Top
            BuildSidebar();     // Left — 最后加，确保在最上层
            ShowDashboard();
        }

        /// <summary>
        /// The title label is reused by ShowPage and ShowDashboard to show the current page name.
        /// </summary>
        void BuildTopBar()
        {
            pnlTopBar = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.White };
            lblPageTitle = new Label { Text = "首页", Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30,41,59), AutoSize = false, Location = new Point(20, 13), Size = new Size(400, 24) };
            pnlTopBar.Controls.Add(lblPageTitle);

            // The timestamp is formatted once when the bar is built and is not refreshed
            // afterwards.
            var lblUser = new Label { Text = admin.Name + "  |  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                Font = new Font("Microsoft YaHei", 9f), ForeColor = Color.FromArgb(100,116,139),
                AutoSize = false, Dock = DockStyle.Right, Width = 350,
                TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 16, 0) };
            pnlTopBar.Controls.Add(lblUser);

            Controls.Add(pnlTopBar);
        }

        /// <summary>
        /// AutoScroll lets the dashboard tile grid or an embedded page scroll when it is larger
        /// than the window.
        /// </summary>
        void BuildContent()
        {
            pnlContent = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(240, 242, 245), AutoScroll = true };
            Controls.Add(pnlContent);
        }

        void BuildSidebar()
        {
            // All groups, the home button and the logo are Top-docked in the same panel; later
            // additions sit higher, so the final order from the top is logo, home, then the groups
            // in reverse call order (商品 first, 系统 last).
            pnlSidebar = new Panel { Dock = DockStyle.Left, Width = 220, BackColor = _cSidebar, AutoScroll = true };

            // 分组菜单
            AddGroup("系统", new[,] { {"标签打印","LabelPrintForm"},{"电子发票","FacturaForm"},{"Venta Global","FacturaGlobalForm"},{"高级管理","AdvAdminForm"} });
            AddGroup("设置", new[,] { {"收银机设置","CashierMachineForm"},{"店铺设置","StoreSetForm"},{"服务器设置","ServerForm"},{"连接服务器","ServerFindForm"},{"导航栏设置","NavSetForm"} });
            AddGroup("数据", new[,] { {"今日营业/结账","DailyForm"},{"实时数据","RealTimeForm"},{"销售数据","SalesForm"},{"分店数据","XcmPanelForm"},{"审计记录","AuditForm"} });
            AddGroup("财务", new[,] { {"供应商财务","ProvFinanceForm"} });
            AddGroup("会员", new[,] { {"客户管理","MemberForm"},{"积分制度","PointsRuleForm"},{"代金券管理","CuponForm"} });
            AddGroup("员工", new[,] { {"员工管理","PermForm"} });
            AddGroup("商品", new[,] { {"商品编辑","PriceForm"},{"商品导入","ImportForm"},{"导入图片","ImgImportForm"},{"供应商管理","SupplierForm"},{"分类管理","CategoryForm"},{"库存管理","StockForm"} });

            // 首页按钮
            var btnHome = MakeMenuBtn("  ⌂  首页", "Dashboard", true);
            // Tagged "Dashboard" rather than "grp_…", so ApplyTheme and HighlightBtn treat it as a
            // normal item.
            btnHome.Dock = DockStyle.Top;
            btnHome.BackColor = _cAccent;
            btnHome.ForeColor = Color.White;
            btnHome.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            // The sender cast gives HighlightBtn the clicked button itself, so the home button
            // becomes the active one.
            btnHome.Click += (s2, e2) => { ShowDashboard(); HighlightBtn((Button)s2); };
            pnlSidebar.Controls.Add(btnHome);
            allMenuBtns.Add(btnHome);
            // Kept so ApplyTheme can give it the accent colour and keep its white text.
            _btnHome = btnHome;

            // Logo 区
            var pnlLogo = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = _cLogo };
            _pnlLogo = pnlLogo;
            // The logo image is looked for next to the executable; if the file is missing or
            // cannot be loaded, the text logo is shown instead.
            string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.jpeg");
            if (File.Exists(logoPath))
            {
                // Image.FromFile throws on unreadable or invalid image files; the catch falls back
                // to the text logo so the sidebar still builds.
                try
                {
                    var pb = new PictureBox { Image = Image.FromFile(logoPath),
                        SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(8, 4), Size = new Size(204, 52) };
                    // The right anchor stretches the picture if the panel gets wider.
                    pb.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    pnlLogo.Controls.Add(pb);
                }
                catch { AddLogoText(pnlLogo); }
            }
            else
            {
                AddLogoText(pnlLogo);
            }
            // Added after the home button so it docks above it at the very top of the sidebar.
            pnlSidebar.Controls.Add(pnlLogo);

            // 底部换色按钮 — 直接放 Sidebar，Dock Bottom
            var btnTheme = new Button { Text = "  🎨  配色风格", Dock = DockStyle.Bottom, Height = 40,
                Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), ForeColor = _cText, BackColor = _cLogo,
                FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
            // Bottom-docked, so it stays at the foot of the sidebar whatever the stacking of the
            // Top-docked items.
            btnTheme.FlatAppearance.BorderSize = 0;
            btnTheme.Click += (s2, e2) => NextTheme();
            pnlSidebar.Controls.Add(btnTheme);   // 直接到 Sidebar

            // Added to the form last, so it is laid out first and gets the full left edge.
            Controls.Add(pnlSidebar);
        }

        // ---- 换色系统 ----
        void AddLogoText(Panel parent)
        {
            // Fill-docked so the text centres vertically in the 60-pixel logo panel.
            var lbl = new Label { Text = "  QUANEVIO", Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold),
                ForeColor = Color.White, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            parent.Controls.Add(lbl);
        }
        /// <summary>
        /// A missing, non-numeric or out-of-range saved value (outside 0–7), or an exception from
        /// Db.IniGet, leaves _themeIdx at 0. ApplyTheme then runs once, before any control exists,
        /// so only the colour fields are set.
        /// </summary>
        void LoadTheme()
        {
            try
            {
                var s = Db.IniGet("admin_theme");
                int tid; if (int.TryParse(s, out tid) && tid >= 0 && tid < 8) _themeIdx = tid;
            }
            catch { }
            ApplyTheme();
        }
        /// <summary>
        /// Cycles through the eight themes, for example 7 wraps to 0, applies the change at once,
        /// and then saves the index; a failed save is ignored and only affects the next start.
        /// </summary>
        void NextTheme()
        {
            _themeIdx = (_themeIdx + 1) % 8;
            ApplyTheme();
            try { Db.IniSet("admin_theme", _themeIdx.ToString()); } catch { }
        }
        /// <summary>
        /// Maps _themeIdx to the five colour fields, then repaints the existing controls. The null
        /// checks let it run from LoadTheme before the sidebar exists.
        /// </summary>
        void ApplyTheme()
        {
            switch (_themeIdx)
            {
                // The default branch handles index 0 and also any value outside 1–7.
                default: // '原版'
                    _cSidebar = Color.FromArgb(30,41,59); _cSub = Color.FromArgb(22,33,50);
                    _cAccent = Color.FromArgb(59,130,246); _cLogo = Color.FromArgb(15,23,42);
                    _cText = Color.FromArgb(148,163,184);
                    break;
                case 1: // Red
                    _cSidebar = Color.FromArgb(127,29,29); _cSub = Color.FromArgb(99,21,21);
                    _cAccent = Color.FromArgb(220,38,38); _cLogo = Color.FromArgb(69,10,10);
                    _cText = Color.FromArgb(200,180,180);
                    break;
                case 2: // Green
                    _cSidebar = Color.FromArgb(6,78,59); _cSub = Color.FromArgb(5,60,46);
                    _cAccent = Color.FromArgb(16,185,129); _cLogo = Color.FromArgb(2,44,34);
                    _cText = Color.FromArgb(170,200,185);
                    break;
                case 3: // Purple
                    _cSidebar = Color.FromArgb(49,46,129); _cSub = Color.FromArgb(38,35,100);
                    _cAccent = Color.FromArgb(124,58,237); _cLogo = Color.FromArgb(30,27,75);
                    _cText = Color.FromArgb(185,175,220);
                    break;
                case 4: // Black
                    _cSidebar = Color.FromArgb(24,24,27); _cSub = Color.FromArgb(16,16,19);
                    _cAccent = Color.FromArgb(82,82,91); _cLogo = Color.FromArgb(9,9,11);
                    _cText = Color.FromArgb(150,150,155);
                    break;
                case 5: // White
                    _cSidebar = Color.FromArgb(248,250,252); _cSub = Color.FromArgb(241,245,249);
                    _cAccent = Color.FromArgb(59,130,246); _cLogo = Color.White;
                    _cText = Color.FromArgb(71,85,105);
                    break;
                case 6: // Blue
                    _cSidebar = Color.FromArgb(240,249,255); _cSub = Color.FromArgb(224,242,254);
                    _cAccent = Color.FromArgb(14,165,233); _cLogo = Color.White;
                    _cText = Color.FromArgb(51,65,85);
                    break;
                case 7: // Green White
                    _cSidebar = Color.FromArgb(240,253,244); _cSub = Color.FromArgb(220,252,231);
                    _cAccent = Color.FromArgb(22,163,74); _cLogo = Color.White;
                    _cText = Color.FromArgb(22,101,52);
                    break;
            }
            // 应用到控件
            if (pnlSidebar != null) pnlSidebar.BackColor = _cSidebar;
            if (_pnlLogo != null) _pnlLogo.BackColor = _cLogo;
            if (_btnHome != null) _btnHome.BackColor = _cAccent;
            // Group headers get the sidebar background, and the home button gets the accent colour
            // with its text left white. The background of any other button in the list is left
            // unchanged.
            foreach (var b in allMenuBtns)
            {
                if (b == null) continue;
                if (b != _btnHome) b.ForeColor = _cText;
                // The "grp_" tag prefix set in AddGroup is how headers are told apart from item
                // buttons here and in HighlightBtn.
                if (((b.Tag as string) ?? "").StartsWith("grp_"))
                    b.BackColor = _cSidebar;
                else if (b == _btnHome)
                    b.BackColor = _cAccent;
            }
            // Submenu panels and every button inside them get the darker sub colour. This also
            // resets any submenu button colour that a click had changed.
            foreach (var kv in groupPanels)
            {
                if (kv.Value != null)
                {
                    kv.Value.BackColor = _cSub;
                    foreach (Control c in kv.Value.Controls)
                    { c.BackColor = _cSub; c.ForeColor = _cText; }
                }
            }
        }

        /// <summary>
        /// Shared factory for sidebar buttons; the Tag carries either a page key or a "grp_" header
        /// name, and the bold flag only switches the font size between 12 and 11 points.
        /// </summary>
        Button MakeMenuBtn(string text, string tag, bool bold)
        {
            var btn = new Button { Text = text, Font = new Font("Microsoft YaHei", bold ? 12f : 11f, FontStyle.Bold),
                ForeColor = _cText, BackColor = _cSidebar, FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft, Height = 36, Tag = tag,
                Padding = new Padding(8, 0, 0, 0) };
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        /// <summary>
        /// Each row of items is {display text, page key}. The submenu panel is added before its
        /// header so the header docks above it, and the panel starts hidden and closed.
        /// </summary>
        void AddGroup(string name, string[,] items)
        {
            // Submenu panel (DockStyle.Top so they stack vertically)
            var subPanel = new Panel { Dock = DockStyle.Top, BackColor = _cSub, Visible = false };
            // The panel height is the sum of fixed 34-pixel rows, for example 6 items give 204,
            // because Top-docked children do not size their parent.
            int totalH = 0;
            // Items are added in reverse because later Top-docked buttons sit higher; iterating
            // backwards puts the first array row at the top.
            for (int i = items.GetLength(0) - 1; i >= 0; i--)
            {
                string itemName = items[i, 0];
                string pageName = items[i, 1];
                var submBtn = MakeMenuBtn("    " + itemName, pageName, false);
                submBtn.Dock = DockStyle.Top;
                submBtn.Height = 34;
                // pageName and itemName are declared inside the loop, so each lambda captures its
                // own item's values.
                submBtn.Click += (s2, e2) => { ShowPage(pageName, itemName); HighlightBtn((Button)s2); };
                subPanel.Controls.Add(submBtn);
                totalH += 34;
            }
            subPanel.Height = totalH;
            pnlSidebar.Controls.Add(subPanel);   // 同一 Dock Top → 垂直堆叠
            groupPanels[name] = subPanel;
            groupOpen[name] = false;

            // Header button (DockStyle.Top)
            var hdrBtn = MakeMenuBtn("  " + name + "  ▸", "grp_" + name, true);
            hdrBtn.Dock = DockStyle.Top;
            // The name is captured so the click toggles this group only; groups open and close
            // independently.
            hdrBtn.Click += (s, e) => ToggleGroup(name);
            pnlSidebar.Controls.Add(hdrBtn);
            allMenuBtns.Add(hdrBtn);
            groupHeaders[name] = hdrBtn;
        }

        /// <summary>
        /// Returns silently for an unknown name. Otherwise it flips the open state, shows or hides
        /// the submenu panel, and updates the arrow and text colour on the header.
        /// </summary>
        void ToggleGroup(string name)
        {
            Panel sp;
            if (!groupPanels.TryGetValue(name, out sp)) return;
            Button hdr;
            if (!groupHeaders.TryGetValue(name, out hdr)) return;
            bool nowOpen = !groupOpen[name];
            sp.Visible = nowOpen;
            groupOpen[name] = nowOpen;
            // Update header text with arrow
            hdr.Text = "  " + name + "  " + (nowOpen ? "▾" : "▸");
            // An open header is shown in white; a closed one returns to the theme text colour.
            hdr.ForeColor = nowOpen ? Color.White : _cText;
        }

        /// <summary>
        /// Walks only allMenuBtns and skips "grp_" headers. The active button gets the accent
        /// colour and every other listed item gets the sidebar colour, so clicking a submenu item
        /// resets the home button to the sidebar colour.
        /// </summary>
        void HighlightBtn(Button active)
        {
            foreach (var b in allMenuBtns)
            {
                // skip group header buttons (they have grp_ tags)
                var bTag = (b.Tag as string) ?? "";
                // only change color for child buttons (not group headers)
                if (!bTag.StartsWith("grp_"))
                {
                    if (b == active)
                    {
                        b.BackColor = _cAccent; b.ForeColor = Color.White;
                    }
                    else
                    {
                        b.BackColor = _cSidebar; b.ForeColor = _cText;
                    }
                }
            }
        }

        // ---- 权限控制 ----
        static string PagePerm(string page)
        {
            // Only two pages need a named permission; the empty string for all other pages makes
            // ShowPage skip the check.
            switch (page)
            {
                case "FacturaGlobalForm": return "VentaGlobal";
                case "AdvAdminForm":      return "AdvAdmin";
                default: return "";
            }
        }

        /// <summary>
        /// The controls are copied before Clear because the collection is empty afterwards. Only
        /// embedded Forms are disposed; labels, cards and tiles are just detached.
        /// </summary>
        void ClearContent()
        {
            var old = new List<Control>();
            foreach (Control c in pnlContent.Controls) old.Add(c);
            pnlContent.Controls.Clear();
            foreach (var c in old) if (c is Form) c.Dispose();
        }

        void ShowPage(string page, string title)
        {
            string perm = PagePerm(page);
            // The check runs only for pages with a permission key and a non-null admin. A denial
            // replaces the content with a message and returns before CreateForm, so the page's
            // form is never constructed.
            if (perm.Length > 0 && admin != null && !HipPerm.Allowed(admin.Id, perm))
            {
                lblPageTitle.Text = title;
                ClearContent();
                var lblNo = new Label();
                lblNo.Text = "无权限: 需要「" + HipPerm.NameOf(perm) + "」权限\r\n请让初始管理员在「员工管理」里开通。";
                lblNo.Font = new Font("Microsoft YaHei", 13f);
                lblNo.ForeColor = Color.FromArgb(192, 57, 43);
                lblNo.Dock = DockStyle.Fill;
                lblNo.TextAlign = ContentAlignment.MiddleCenter;
                pnlContent.Controls.Add(lblNo);
                return;
            }
            lblPageTitle.Text = title;
            ClearContent();

            // A null result means the key has no case in CreateForm, and a placeholder label is
            // shown instead.
            var frm = CreateForm(page);
            if (frm != null)
            {
                // A form can only be added to a panel once it is no longer top-level; removing the
                // border and filling the panel makes it look like part of this window.
                frm.TopLevel = false;
                frm.FormBorderStyle = FormBorderStyle.None;
                frm.Dock = DockStyle.Fill;
                pnlContent.Controls.Add(frm);
                frm.BringToFront();
                frm.Show();
            }
            else
            {
                var lbl = new Label();
                lbl.Text = "功能开发中: " + page;
                lbl.Font = new Font("Microsoft YaHei", 14f);
                lbl.ForeColor = Color.FromArgb(100, 116, 139);
                lbl.Dock = DockStyle.Fill;
                lbl.TextAlign = ContentAlignment.MiddleCenter;
                pnlContent.Controls.Add(lbl);
            }
        }

        /// <summary>
        /// Maps a page key to a new form instance. Some forms receive the admin and others take no
        /// arguments. The keys here must match the page keys used in AddGroup and the dashboard
        /// tools list.
        /// </summary>
        Form CreateForm(string page)
        {
            switch (page)
            {
                case "PriceForm":
                    return new PriceForm(admin);
                case "ImportForm":
                    return new ImportForm(admin);
                case "ImgImportForm":
                    return new ImgImportForm(admin);
                case "SupplierForm":
                    // The supplier page reuses a generic catalog editor, configured by a title and
                    // two further strings.
                    return new CatalogEditForm("供应商管理", "proveedor", "EmpresaID");
                case "CategoryForm":
                    return new CategoryTreeForm();
                case "StockForm":
                    return new StockForm();
                case "MemberForm":
                    return new MemberForm(admin);
                case "PointsRuleForm":
                    return new PointsRuleForm();
                case "CuponForm":
                    return new CuponForm(admin);
                case "PermForm":
                    return new PermForm(admin);
                case "DailyForm":
                    var dlg = new DailyForm();
                    // When the embedded daily page closes, OpenDaily receives this same instance
                    // and only checks WantCierre, without showing the dialog again.
                    dlg.FormClosed += (s2, e2) => OpenDaily(dlg);
                    return dlg;
                case "RealTimeForm":
                    return new RealTimeForm();
                case "SalesForm":
                    return new SalesForm();
                case "ProvFinanceForm":
                    return new ProvFinanceForm();
                case "XcmPanelForm":
                    return new XcmPanelForm();
                case "AuditForm":
                    return new AuditForm();
                case "CashierMachineForm":
                    return new CashierMachineForm();
                case "StoreSetForm":
                    return new StoreSetForm();
                case "ServerForm":
                    return new ServerForm();
                case "ServerFindForm":
                    return new ServerFindForm();
                case "NavSetForm":
                    return new NavSetForm();
                case "BackupForm":
                    return new BackupForm(admin);
                case "AutoBackupForm":
                    return new AutoBackupForm(admin);
                case "LabelPrintForm":
                    return new LabelPrintForm(admin);
                case "FacturaForm":
                    return new FacturaForm();
                case "FacturaGlobalForm":
                    return new FacturaGlobalForm();
                case "AdvAdminForm":
                    return new AdvAdminForm(admin.Id, admin.Name, admin);
                // Unknown keys fall through to null, which ShowPage turns into the placeholder
                // label.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Rebuilds the home page from scratch on every call: the content is cleared, both tracking
        /// lists are emptied, and the cards and tiles are created again before a single layout
        /// pass.
        /// </summary>
        void ShowDashboard()
        {
            lblPageTitle.Text = "首页";
            ClearContent();
            _dashCards.Clear();
            _dashTiles.Clear();

            // ---- 货币符号 ----
            string cur = "$";
            // Falls back to "$" when loading fails or returns an empty value; a loaded symbol is
            // trimmed before use.
            try { var c = Store.LoadCurrency(); if (!string.IsNullOrEmpty(c)) cur = c.Trim(); } catch { }

            // ---- 今日/昨日数据 ----
            var todayData = new[] {
                new[] { "今日销售", cur + "0.00", "今日营业额", "59,130,246" },
                new[] { "今日订单", "0", "今日订单数", "168,85,247" },
                new[] { "昨日销售", cur + "0.00", "昨日营业额", "46,125,50" },
                new[] { "昨日订单", "0", "昨日订单数", "239,68,68" },
            };
            // Each row is {title, value, caption, "r,g,b" icon colour}. The queries sum and count
            // non-voided tickets for today and yesterday. If one query throws, the values already
            // set are kept and the rest keep their "0" defaults.
            try {
                todayData[0][1] = cur + Db.Text("SELECT CONVERT(ROUND(COALESCE(SUM(Total),0),2),CHAR) FROM ticket WHERE Fecha=CURDATE() AND Anulado=0");
                todayData[1][1] = Db.Text("SELECT CONVERT(COUNT(*),CHAR) FROM ticket WHERE Fecha=CURDATE() AND Anulado=0");
                todayData[2][1] = cur + Db.Text("SELECT CONVERT(ROUND(COALESCE(SUM(Total),0),2),CHAR) FROM ticket WHERE Fecha=CURDATE()-INTERVAL 1 DAY AND Anulado=0");
                todayData[3][1] = Db.Text("SELECT CONVERT(COUNT(*),CHAR) FROM ticket WHERE Fecha=CURDATE()-INTERVAL 1 DAY AND Anulado=0");
            } catch { }

            // ---- 统计卡片 ----
            for (int i = 0; i < 4; i++)
            {
                var pnlS = new Panel { BackColor = Color.White };
                // Title
                var lblT = new Label { Text = todayData[i][0], Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 41, 59), Location = new Point(16, 12), Size = new Size(150, 24) };
                pnlS.Controls.Add(lblT);
                // Icon circle
                var pnlIcon = new Panel { Location = new Point(16, 44), Size = new Size(48, 48) };
                // The icon colour is stored as text and parsed here, for example "59,130,246"
                // gives Color.FromArgb(59, 130, 246).
                var cc = todayData[i][3].Split(',');
                pnlIcon.BackColor = Color.FromArgb(int.Parse(cc[0]), int.Parse(cc[1]), int.Parse(cc[2]));
                var lblIc = new Label { Text = "●", Font = new Font("Segoe UI", 20f),
                    ForeColor = Color.White, Location = new Point(0,8), Size = new Size(48,32), TextAlign = ContentAlignment.MiddleCenter };
                pnlIcon.Controls.Add(lblIc);
                pnlS.Controls.Add(pnlIcon);
                // Value (初始隐藏 + 小眼睛)
                string realVal = todayData[i][1];
                // The amount starts masked; the Name values "val", "sub" and "eye" are what
                // LayoutDashboard looks for when placing the card's children.
                var lblVal = new Label { Text = "•••••", Font = new Font("Microsoft YaHei", 24f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30,41,59), TextAlign = ContentAlignment.MiddleLeft, Name = "val" };
                pnlS.Controls.Add(lblVal);
                var sub = new Label { Text = todayData[i][2], Font = new Font("Microsoft YaHei", 9f),
                    ForeColor = Color.FromArgb(100,116,139), TextAlign = ContentAlignment.MiddleLeft, Name = "sub" };
                pnlS.Controls.Add(sub);
                var eye = new Button { Text = "👁", Font = new Font("Segoe UI Emoji", 11f),
                    FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(241,245,249),
                    ForeColor = Color.FromArgb(71,85,105), Cursor = Cursors.Hand, Name = "eye" };
                eye.FlatAppearance.BorderSize = 0;
                // shown and realVal are declared inside the loop, so each card's eye button
                // toggles its own state and reveals only its own value.
                bool shown = false;
                eye.Click += (s2, e2) =>
                {
                    shown = !shown;
                    lblVal.Text = shown ? realVal : "•••••";
                    eye.BackColor = shown ? Color.FromArgb(219,234,254) : Color.FromArgb(241,245,249);
                };
                pnlS.Controls.Add(eye);
                _dashCards.Add(pnlS);
                pnlContent.Controls.Add(pnlS);
            }

            // ---- 快捷操作 ----
            var lblQ = new Label { Text = "快捷操作", Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30,41,59) };
            _dashQuick = lblQ;
            pnlContent.Controls.Add(lblQ);

            // Each entry is {tile text, page key, a third string passed to QuickTile}; the page
            // key goes through the same ShowPage path, and permission check, as the sidebar.
            var tools = new[] { new[] { "商品编辑", "PriceForm", "goods" }, new[] { "商品导入", "ImportForm", "import" }, new[] { "导入图片", "ImgImportForm", "importimg" },
                new[] { "供应商管理", "SupplierForm", "prov" }, new[] { "供应商财务", "ProvFinanceForm", "provfin" }, new[] { "分类管理", "CategoryForm", "clase" },
                new[] { "库存管理", "StockForm", "allstock" }, new[] { "员工管理", "PermForm", "perm" },
                new[] { "今日营业", "DailyForm", "daily" }, new[] { "实时数据", "RealTimeForm", "realtime" }, new[] { "销售数据", "SalesForm", "sales" }, new[] { "分店数据", "XcmPanelForm", "xiaocaimi" }, new[] { "审计记录", "AuditForm", "audit" },
                new[] { "收银机设置", "CashierMachineForm", "cashier" }, new[] { "店铺设置", "StoreSetForm", "store" }, new[] { "服务器设置", "ServerForm", "server" },
                new[] { "连接服务器", "ServerFindForm", "connect" }, new[] { "导航栏设置", "NavSetForm", "nav" },
                new[] { "标签打印", "LabelPrintForm", "label" }, new[] { "电子发票", "FacturaForm", "factura" }, new[] { "Venta Global", "FacturaGlobalForm", "ventaglobal" }, new[] { "高级管理", "AdvAdminForm", "advadmin" } };

            // 创建快捷按钮（由 LayoutDashboard 定位）
            for (int i = 0; i < tools.Length; i++)
            {
                var tile = new QuickTile(tools[i][1], tools[i][0], tools[i][2]);
                // The tile reads its page key and title back from its own properties, so the
                // handler does not depend on the loop variable.
                tile.Click += (s2, e2) => { var t = (QuickTile)s2; ShowPage(t.Page, t.Title); };
                _dashTiles.Add(tile);
                pnlContent.Controls.Add(tile);
            }

            // Resize 重排（只挂一次）
            if (!_dashResizeHooked)
            {
                // Without this guard, each return to the home page would attach another handler,
                // and one resize would run the layout several times.
                _dashResizeHooked = true;
                pnlContent.Resize += (_s, _e) => LayoutDashboard();
            }

            // Positions everything immediately; later resizes call it again through the handler.
            LayoutDashboard();
        }

        /// <summary>根据 pnlContent 实际宽度重排首页卡片和快捷按钮</summary>
        void LayoutDashboard()
        {
            // Does nothing before the first dashboard is built or while the panel is narrower than
            // 300 pixels.
            if (_dashCards.Count == 0) return;
            int totalW = pnlContent.ClientSize.Width;
            if (totalW < 300) return;   // 窗口还没初始化完

            const int m = 16;
            const int cardH = 110;
            const int cardTop = 10;
            const int gap = 16;
            // The four cards share the width left after two 16-pixel margins and three 16-pixel
            // gaps, with a floor of 200. For example, a width of 1180 gives (1180 − 32 − 48) / 4 =
            // 275.
            int cardW = Math.Max(200, (totalW - m * 2 - gap * 3) / 4);

            // 卡片行：手动定位
            for (int i = 0; i < _dashCards.Count; i++)
            {
                var c = _dashCards[i];
                // Cards are placed left to right: with cardW 275, card i starts at 16 + i × 291.
                c.SetBounds(m + i * (cardW + gap), cardTop, cardW, cardH);

                // 卡片内部布局
                foreach (Control child in c.Controls)
                {
                    // Children are placed by Name relative to the card width, so the eye button
                    // stays near the right edge as cards grow.
                    if (child.Name == "eye") child.SetBounds(cardW - 44, 10, 32, 28);
                    else if (child.Name == "val") child.SetBounds(72, 38, Math.Max(60, cardW - 92), 42);   // 24pt 字行高 42, 低于行高 Mono 整行不画
                    else if (child.Name == "sub") child.SetBounds(72, 80, Math.Max(60, cardW - 92), 18);
                }
            }

            // 快捷操作标题
            int qTop = cardTop + cardH + 20;
            // The section title sits 20 pixels below the cards, at y 140, and the tile grid starts
            // 35 pixels below that, at y 175.
            if (_dashQuick != null) _dashQuick.SetBounds(m, qTop, 200, 28);

            // 快捷按钮网格：自动换列
            const int tileW = 178, tileH = 56, tileGap = 12;
            // The column count is how many 190-pixel slots fit inside the margins, at least one.
            // For example, 1180 gives 1148 / 190 = 6 columns, so the 22 tiles fill rows of 6, 6, 6
            // and 4.
            int cols = Math.Max(1, (totalW - m * 2) / (tileW + tileGap));
            int tilesTop = qTop + 35;

            for (int i = 0; i < _dashTiles.Count; i++)
            {
                // Tiles fill row by row: index i goes to column i % cols and row i / cols.
                int col = i % cols;
                int row = i / cols;
                _dashTiles[i].SetBounds(m + col * (tileW + tileGap), tilesTop + row * (tileH + tileGap), tileW, tileH);
            }
        }

        /// <summary>
        /// Runs in two ways. With no argument it creates a DailyForm and shows it modally. With the
        /// embedded instance passed from CreateForm's FormClosed handler, that form has already
        /// closed, so only its WantCierre is read.
        /// </summary>
        void OpenDaily(DailyForm shown = null)
        {
            // The Cierre form is opened only after the daily dialog has closed with WantCierre
            // set (the page embedded in the menu passes its own, already closed). Both dialogs are
            // disposed when their using blocks end.
            using (var dlg = shown ?? new DailyForm())
            {
                // ShowDialog blocks here, so WantCierre is read only after the user has closed the
                // daily dialog.
                if (shown == null) dlg.ShowDialog(this);
                if (dlg.WantCierre)
                {
                    // The closing form is opened modally with the admin's Id and Name, and is
                    // disposed when it closes.
                    using (var f = new CierreMainForm(admin.Id, admin.Name))
                        f.ShowDialog(this);
                }
            }
        }
    }
}
