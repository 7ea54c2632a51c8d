/*
 * An immutable text-and-number pair for combo box items. ToString returns Text, which is what a
 * ComboBox shows when no DisplayMember is set.
 */
namespace Utility
{
    /// <summary>
    /// 下拉框的选项：显示文本和对应的值
    /// </summary>
    public class ItemStruct
    {
        public string Text { get; private set; }

        public int Value { get; private set; }

        public ItemStruct(string text, int value)
        {
            Text = text;
            Value = value;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
