/*
 * Shows one permission as a bordered panel with a ✓/✕ button, a title and a description, and
 * toggles it on click. The state lives in the button's Tag as "1" or "0", and Value reads it back;
 * Set writes it and repaints every colour. Clicks on the panel, the button or either label all
 * reach Clicked, which ignores them while ReadOnlyCell is true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor;

/// <summary>权限开关面板。点击切换 0/1；<see cref="ReadOnlyCell"/> 为真时不可切换。</summary>
class PermToggle : Panel
{
    public readonly Button Btn;
    Label lblTitle, lblDesc;
    public bool ReadOnlyCell;

    public bool Value => Convert.ToString(Btn.Tag) == "1";

    public PermToggle(string title, string desc, bool ro, int width)
    {
        ReadOnlyCell = ro;
        Width = width; Height = 44; BackColor = Color.White;
        BorderStyle = BorderStyle.FixedSingle;
        Cursor = Cursors.Hand;

        Btn = new Button();
        Btn.SetBounds(9, 6, 30, 30);
        Btn.FlatStyle = FlatStyle.Flat; Btn.FlatAppearance.BorderSize = 0;
        Btn.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
        Btn.Cursor = Cursors.Hand;
        Btn.Click += Clicked;
        Controls.Add(Btn);

        lblTitle = new Label();
        lblTitle.Text = title;
        // Labels start right of the 30-pixel button and keep an 8-pixel right margin, so a width
        // of 300 gives a 248-pixel label.
        lblTitle.SetBounds(44, 4, width - 52, 19);
        lblTitle.Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);
        lblTitle.ForeColor = Color.FromArgb(47, 57, 73);
        lblTitle.Cursor = Cursors.Hand; lblTitle.Click += Clicked;
        Controls.Add(lblTitle);

        lblDesc = new Label();
        lblDesc.Text = desc;
        lblDesc.SetBounds(44, 23, width - 52, 16);
        lblDesc.Font = new Font("Microsoft YaHei", 7.5f);
        lblDesc.ForeColor = Color.FromArgb(140, 150, 165);
        lblDesc.Cursor = Cursors.Hand; lblDesc.Click += Clicked;
        Controls.Add(lblDesc);

        Click += Clicked;
        // Writes Tag before anything reads Value, so a new toggle starts off.
        Set(false);
    }

    void Clicked(object? s, EventArgs e) { if (!ReadOnlyCell) Set(!Value); }

    /// <summary>
    /// Re-applies the current value so the colours match the new mode; the value itself is kept.
    /// </summary>
    public void SetReadOnly(bool ro) { ReadOnlyCell = ro; Set(Value); }

    public void Set(bool v)
    {
        Btn.Tag = v ? "1" : "0";
        Btn.Text = v ? "✓" : "✕";
        // Read-only greys the button whatever the value; otherwise it is green when on and grey
        // when off.
        Btn.BackColor = ReadOnlyCell ? Color.FromArgb(240, 242, 245)
                      : v ? Color.FromArgb(38, 150, 84) : Color.FromArgb(206, 212, 220);
        Btn.ForeColor = ReadOnlyCell ? Color.FromArgb(184, 190, 200) : Color.White;
        BackColor = (ReadOnlyCell || !v) ? Color.White : Color.FromArgb(240, 249, 243);
        lblTitle.ForeColor = ReadOnlyCell ? Color.FromArgb(160, 168, 180) : Color.FromArgb(47, 57, 73);
        lblDesc.ForeColor = ReadOnlyCell ? Color.FromArgb(190, 196, 206) : Color.FromArgb(140, 150, 165);
        Invalidate();
    }
}
