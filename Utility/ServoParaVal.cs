/*
 * A drive parameter named Px-yy with a settable Value, so a read can fill in the same object.
 */
namespace Utility
{
    /// <summary>
    /// 伺服参数：名称 "Px-yy" 和值
    /// </summary>
    public class ServoParaVal
    {
        public string Name { get; private set; }

        public int Value { get; set; }

        public ServoParaVal(string name, int value)
        {
            Name = name;
            Value = value;
        }
    }
}
