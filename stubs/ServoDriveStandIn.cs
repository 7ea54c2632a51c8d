// Stand-in for the servo drives and for the main program's side of them, which cannot be had here.
// Not the real drive: each axis is a register map that answers the module's register and parameter
// calls, and records a chirp sweep through a first-order lag when asked to. Attach sets every
// delegate of InteractiveInterface and MachPaopertiesComm.GetMaxSpeed and SetRealTimeMoiState.
using System;
using System.Collections.Generic;
using System.Linq;
using ServoMechanicalProperties;
using Utility;

namespace Stubs
{
    public class ServoDriveStandIn
    {
        private const int Firmware = 3731;
        private const int MaxSpeed = 3000;
        //采样缓存字节数，每帧两个通道各4字节
        private const int SampBufBytes = 32768;
        //被测系统：一阶惯性环节的转折频率(Hz)
        private const double CornerFreq = 100;

        private const ushort F1_05 = 0x2105;
        private const ushort F1_14 = 0x210e;
        private const ushort P8_17 = 0x811;
        private const ushort PB_08 = 0xb08;

        //F1-14 的测定模式 2..5 对应的采样通道
        private static readonly Dictionary<int, short[]> ModeChannels = new Dictionary<int, short[]>
        {
            { 2, new short[] { 515, 517 } },
            { 3, new short[] { 515, 1576 } },
            { 4, new short[] { 1595, 517 } },
            { 5, new short[] { 1595, 1576 } },
        };

        public static List<ServoDriveStandIn> Drives;

        public readonly ushort[] Registers = new ushort[0x10000];

        private int _mode;

        //每个轴一个驱动器，从站地址即轴号
        public static void Attach(int axisCount)
        {
            var drives = Enumerable.Range(0, axisCount).Select(i => new ServoDriveStandIn()).ToList();
            Drives = drives;
            InteractiveInterface.GetAxisCount = () => Enumerable.Range(0, axisCount).ToList();
            InteractiveInterface.IsEnable = slaveAdd => drives[slaveAdd].Registers[F1_05] == 1;
            InteractiveInterface.IsSerialPortOpen = () => true;
            InteractiveInterface.IsLaterVersion = version => Firmware >= int.Parse(version);
            InteractiveInterface.WriteSingleRegister = (slaveAdd, address, value) => drives[slaveAdd].Write(address, new[] { value });
            InteractiveInterface.WriteMultipleRegisters = (slaveAdd, address, values) => drives[slaveAdd].Write(address, values);
            InteractiveInterface.ReadMultipleRegisters = (slaveAdd, address, count) => drives[slaveAdd].Registers.Skip(address).Take(count).ToArray();
            InteractiveInterface.ReadSingleParam = (slaveAdd, para) =>
            {
                para.Value = drives[slaveAdd].Registers[Address(para.Name)];
                return para;
            };
            InteractiveInterface.WriteSingleParam = (slaveAdd, para) => drives[slaveAdd].Write(Address(para.Name), new[] { (ushort)para.Value });
            InteractiveInterface.ReadMultParam = (slaveAdd, list) => list.ConvertAll(para => InteractiveInterface.ReadSingleParam(slaveAdd, new ServoParaVal(para.Name, 0)));
            InteractiveInterface.WriteMultParam = (slaveAdd, list) => list.ForEach(para => InteractiveInterface.WriteSingleParam(slaveAdd, para));
            InteractiveInterface.BlankingLabel = (sender, e) => Console.WriteLine("BlankingLabel");
            InteractiveInterface.CloseTimer = () => Console.WriteLine("CloseTimer");
            InteractiveInterface.OpenTimer = () => Console.WriteLine("OpenTimer");
            InteractiveInterface.LogPringting = Console.WriteLine;
            MachPaopertiesComm.GetMaxSpeed = slaveAdd => MaxSpeed.ToString();
            MachPaopertiesComm.SetRealTimeMoiState = state => Console.WriteLine("SetRealTimeMoiState " + state);
        }

        //参数 "Px-yy" 的寄存器地址为 (x << 8) | yy
        public static ushort Address(string name)
        {
            return (ushort)((Convert.ToInt32(name.Substring(1, 1), 16) << 8) | int.Parse(name.Substring(3)));
        }

        private void Write(ushort address, ushort[] values)
        {
            values.CopyTo(Registers, address);
            if (address == (ushort)SampleConfig.SampleAdd.F3_00)
            {
                Registers[(int)SampleConfig.SampleAdd.F3_01] = 0;
            }
            if (address == F1_14 && ModeChannels.ContainsKey(values[0]))
            {
                _mode = values[0];
            }
            if (address == F1_14 && values[0] == 6)
            {
                RecordSweep();
            }
        }

        //按 PB-08..PB-10 的线性扫频信号和采样间隔 P8-17 录波，反馈为指令经一阶惯性环节的输出
        private void RecordSweep()
        {
            var channels = ModeChannels[_mode];
            double rate = 36000.0 / Registers[P8_17];
            double startFreq = Registers[PB_08];
            double stopFreq = Registers[PB_08 + 1];
            double amplitude = Registers[PB_08 + 2];
            int frames = SampBufBytes / 8;
            double duration = frames / rate;
            double alpha = 1 / (1 + rate / (2 * Math.PI * CornerFreq));
            double feedback = 0;
            var bytes = new byte[SampBufBytes];
            for (int n = 0; n < frames; n++)
            {
                double t = n / rate;
                double command = amplitude * Math.Sin(2 * Math.PI * (startFreq * t + (stopFreq - startFreq) * t * t / (2 * duration)));
                feedback += alpha * (command - feedback);
                Store(bytes, n * 8, channels[0], command);
                Store(bytes, n * 8 + 4, channels[1], feedback);
            }
            for (int i = 0; i < SampBufBytes / 2; i++)
            {
                Registers[(int)SampleConfig.SampleAdd.SampMemory + i] = (ushort)(bytes[2 * i] | bytes[2 * i + 1] << 8);
            }
            Registers[(int)SampleConfig.SampleAdd.F3_01] = SampBufBytes;
        }

        //速度通道以 1.1 倍最大转速归一化存储，电流通道为百分比
        private static void Store(byte[] bytes, int offset, short channel, double value)
        {
            if (channel == 1576 || channel == 1595)
            {
                value /= 1.1 * MaxSpeed;
            }
            BitConverter.GetBytes((float)value).CopyTo(bytes, offset);
        }
    }
}
