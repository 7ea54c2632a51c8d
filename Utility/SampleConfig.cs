/*
 * Works a servo's sampling buffer through registers. SampleReset clears the buffer, GetByteNum
 * reads how many bytes it holds, and ReadData copies SampMaxNumber bytes into a stream in blocks
 * of at most 125 registers. Callers must set SampMaxNumber before calling ReadData. To decode, a
 * channel code selects a type, GetLengthByDataType gives its byte size, and ByteConvert turns each
 * slice into a value; ByteConvert accepts float only.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Utility
{
    /// <summary>
    /// 伺服采样：复位、读采样内存、数据解码
    /// </summary>
    public class SampleConfig
    {
        /// <summary>
        /// 采样用的寄存器
        /// </summary>
        public enum SampleAdd
        {
            //采样复位，写1清除采样缓存
            F3_00 = 0x2300,
            //已采样字节数
            F3_01 = 0x2301,
            //采样内存起始地址，每个寄存器两个字节，低字节在前
            SampMemory = 0x4000,
        }

        //一次最多读取的寄存器个数
        private const int MaxRegistersPerRead = 125;

        //要读取的采样字节数
        public static int SampMaxNumber;

        public static void SampleReset(byte slaveAdd)
        {
            InteractiveInterface.WriteSingleRegister(slaveAdd, (ushort)SampleAdd.F3_00, 1);
        }

        public static int GetByteNum(byte slaveAdd)
        {
            return InteractiveInterface.ReadMultipleRegisters(slaveAdd, (ushort)SampleAdd.F3_01, 1)[0];
        }

        //分块读取采样内存，每块读完后以寄存器个数通知进度
        public static MemoryStream ReadData(byte slaveAdd, System.Action<int> processbarNotify)
        {
            var mem = new MemoryStream();
            // Rounds up to whole registers: 404 bytes need 202 registers, and 5 bytes need 3.
            int registerCount = (SampMaxNumber + 1) / 2;
            // When SampMaxNumber is zero or negative, the loop is skipped and an empty stream is
            // returned.
            for (int offset = 0; offset < registerCount; offset += MaxRegistersPerRead)
            {
                // The last block takes the remainder, so 202 registers are read as 125 and then
                // 77.
                var count = (ushort)Math.Min(MaxRegistersPerRead, registerCount - offset);
                var registers = InteractiveInterface.ReadMultipleRegisters(slaveAdd, (ushort)((int)SampleAdd.SampMemory + offset), count);
                foreach (var register in registers)
                {
                    mem.WriteByte((byte)register);
                    mem.WriteByte((byte)(register >> 8));
                }
                // Reports each block's register count, so the reported counts add up to the total
                // number of registers read.
                processbarNotify(count);
            }
            // When the byte count is odd, this drops the spare high byte of the last register.
            mem.SetLength(SampMaxNumber);
            return mem;
        }

        //515 电流指令，517 电流反馈，1576 速度反馈，1595 速度指令，均为32位浮点数
        public static Type GetDataTypeByChannelType(short channelType)
        {
            switch (channelType)
            {
                case 515:
                case 517:
                case 1576:
                case 1595:
                    return typeof(float);
                default:
                    throw new ArgumentOutOfRangeException("channelType", channelType, "未知的采样通道");
            }
        }

        public static int GetLengthByDataType(Type dataType)
        {
            // Size in bytes of the unmanaged layout, which is 4 for float.
            return Marshal.SizeOf(dataType);
        }

        //按小端字节序转换为对应类型
        public static void ByteConvert(out object data, byte[] buffer, Type dataType)
        {
            if (dataType != typeof(float))
            {
                throw new NotSupportedException(dataType.Name);
            }
            // Works on a copy so that reversing never changes the caller's buffer.
            var bytes = (byte[])buffer.Clone();
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            // ToSingle throws ArgumentException if the buffer holds fewer than four bytes.
            data = BitConverter.ToSingle(bytes, 0);
        }
    }
}
