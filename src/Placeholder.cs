/*
 * Gives a WinForms TextBox a PlaceholderText property by docking a grey, transparent Label inside
 * it. A ConditionalWeakTable links each box to its label without keeping the box alive. The first
 * set creates the label and its handlers, and later sets only change text and alignment.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace FenlaLor
{
    // net48 的 TextBox 没有 PlaceholderText: 空白时在框内显示一行灰色提示
    internal static class PlaceholderExt
    {
        private static readonly ConditionalWeakTable<TextBox, Label> hints = new ConditionalWeakTable<TextBox, Label>();

        extension(TextBox t)
        {
            public string PlaceholderText
            {
                get { Label l; return hints.TryGetValue(t, out l) ? l.Text : ""; }
                set
                {
                    Label l;
                    // Creating the label once keeps repeated sets from stacking labels and
                    // handlers.
                    if (!hints.TryGetValue(t, out l))
                    {
                        var box = t;
                        l = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Cursor = Cursors.IBeam };
                        // The label covers the box, so its clicks hand focus to the box.
                        l.Click += (s, e) => box.Focus();
                        box.TextChanged += (s, e) => l.Visible = box.Text == "";
                        box.Controls.Add(l);
                        hints.Add(box, l);
                    }
                    l.Text = value ?? "";
                    // Alignment is copied only when set. Center maps to left.
                    l.TextAlign = t.TextAlign == HorizontalAlignment.Right ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft;
                    l.Visible = t.Text == "";
                }
            }
        }
    }
}
