/*
 * WinForms helpers. They fill a ComboBox with ItemStruct entries, map between item values and the
 * selection, set a NumericUpDown, and warn when a NumericUpDown is left blank. The value lookups
 * expect every item to be an ItemStruct.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Utility
{
    /// <summary>
    /// 控件辅助方法
    /// </summary>
    public static class Util
    {
        //填充下拉框
        public static void InitCombox(ComboBox cbx, IEnumerable<ItemStruct> items)
        {
            // Clearing first keeps repeated calls from adding duplicate items.
            cbx.Items.Clear();
            foreach (var item in items)
            {
                cbx.Items.Add(item);
            }
        }

        //选中项的值，未选中时为-1
        public static int GetCombBoxItemValue(ComboBox cbx)
        {
            var item = cbx.SelectedItem as ItemStruct;
            return item == null ? -1 : item.Value;
        }

        //文本对应项的值，没有时为-1
        public static int GetCombBoxItemValue(ComboBox cbx, string text)
        {
            // The foreach casts each item, so an item that is not an ItemStruct throws
            // InvalidCastException. The first item with matching Text wins.
            foreach (ItemStruct item in cbx.Items)
            {
                if (item.Text == text)
                {
                    return item.Value;
                }
            }
            return -1;
        }

        //选中值对应的项
        public static void SetUIControl(ComboBox cbx, int value)
        {
            // If no item has the value, the current selection is left unchanged.
            for (int i = 0; i < cbx.Items.Count; i++)
            {
                if (((ItemStruct)cbx.Items[i]).Value == value)
                {
                    cbx.SelectedIndex = i;
                    return;
                }
            }
        }

        public static void SetUIControl(NumericUpDown nud, decimal value)
        {
            // NumericUpDown throws ArgumentOutOfRangeException for a value outside
            // Minimum..Maximum.
            nud.Value = value;
        }

        //内容为空时提示并返回true
        public static bool IsNullOrEmpty(this NumericUpDown nud, string message)
        {
            // The text is trimmed, so whitespace alone counts as empty.
            if (!string.IsNullOrEmpty(nud.Text.Trim()))
            {
                return false;
            }
            MessageBox.Show(message);
            return true;
        }
    }
}
