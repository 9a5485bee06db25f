/*
 * Pairs a stored value with the text a dropdown shows for it.
 */
namespace FenlaLor;

/// <summary>下拉框条目：值 + 显示文本。</summary>
class ComboItem
{
    public string Val;
    public string Text;

    public ComboItem(string v, string t) { Val = v; Text = t; }

    public override string ToString() => Text;
}
