/*
 * Static delegate slots through which the module reaches the servo drives, the serial link, and
 * the host's timers and log. The host must assign every slot before the module uses it;
 * ServoDriveStandIn.Attach does this in tests. Each slot starts null, so calling an unassigned one
 * throws NullReferenceException. Parameters are addressed by their Px-yy name through
 * ServoParaVal. Raw registers are addressed by slave address and register address, followed by
 * either a count or the values.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// 主程序提供的与伺服通讯等功能，由主程序设置
    /// </summary>
    public class InteractiveInterface
    {
        public static Func<List<int>> GetAxisCount;
        public static Func<byte, bool> IsEnable;
        public static Func<bool> IsSerialPortOpen;
        public static Func<string, bool> IsLaterVersion;
        public static System.Action<byte, ushort, ushort> WriteSingleRegister;
        public static System.Action<byte, ushort, ushort[]> WriteMultipleRegisters;
        public static System.Func<byte, ushort, ushort, ushort[]> ReadMultipleRegisters;
        public static System.Func<byte, ServoParaVal, ServoParaVal> ReadSingleParam;
        public static Action<byte, ServoParaVal> WriteSingleParam;
        public static System.Func<byte, List<ServoParaVal>, List<ServoParaVal>> ReadMultParam;
        public static Action<byte, List<ServoParaVal>> WriteMultParam;
        public static EventHandler BlankingLabel;
        public static System.Action CloseTimer;
        public static System.Action OpenTimer;
        public static System.Action<string> LogPringting;
    }
}
