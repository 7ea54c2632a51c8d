/*
 * Runs a chirp frequency-response measurement on a servo drive by writing registers, reading back
 * the sampled buffer and turning two channels into amplitude and phase. MachPaopertiesComm holds
 * static delegates the host program assigns; of them only GetMaxSpeed is called here.
 * MechanicalProConfig keeps the sweep settings and one SampData. StartSweepFreq waits out the
 * sweep, and ResetAndReadData then fills SamplingData.DataSampled. DataProcess moves the two raw
 * channels into Dada_Refer1/2 and replaces DataSampled with the FFT result, and SaveDataProcess
 * copies the raw channels back.
 */
using System.Collections.Generic;
using Utility;
using Utility.ServoDataStructure;
using System;
using System.IO;
using System.Threading;
namespace ServoMechanicalProperties
{
    /// <summary>
    /// 与主程序交互的委托
    /// </summary>
    public class MachPaopertiesComm
    {
        /// <summary>
        /// Must be set before ReadSampleData meets a speed channel; its string is turned into an
        /// int by Convert.ToInt32, which throws on non-numeric text.
        /// </summary>
        public static Utility.Func<byte, string> GetMaxSpeed;
        public static System.Action<string> ShowFilePath;
        public static Utility.Func<string> GetFileName;
        public static System.Action<bool> SetRealTimeMoiState;
        public static Utility.Action<byte, SampData> SetSampData;
        public static Utility.Func<MechSampData> GetMechSampData;
        public static System.Action<string> OpenFile;
    }

    /// <summary>
    /// 频响的配置
    /// </summary>
    public class MechanicalProConfig
    {
        internal const int MaxSampBuf = 32768;

        //频响配置信息
        public short SampleInterval;//9

        public short SignalUnit;//3
        public short StartFreq;//10
        public short StopFreq;//1000 
        public short Amplitude;//30
        /// <summary>
        /// Sent as the fourth sweep register and also used as the Thread.Sleep time in milliseconds
        /// in StartSweepFreq; InitData does not set it, so it stays 0 unless assigned.
        /// </summary>
        public short TotalTime;//0

        public short Mode;//Flag

        public SampData SamplingData = new SampData();

        public MechanicalProConfig(byte slaveAdd)
        {
            this.InitData();
            _slaveAdd = slaveAdd;
        }
        private readonly byte _slaveAdd;

        //数据初始化
        private void InitData()
        {
            this.SampleInterval = 9;
            this.SignalUnit = (short)MeasureUnit.Velocity;
            this.StartFreq = 10;
            this.StopFreq = 1000;
            this.Amplitude = 30;
            this.Mode = (short)MeasureMode.FCODE_CHIRP_INIT_ICMD_IFB;
        }
        //正弦波配置
        public void PbChirpSinnalConfig()
        {
            //正弦波 频率起始等
            InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.PB_00, 7);//频率扫频参数0
            InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.PB_06, (ushort)this.SignalUnit);//频率单位

            InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.P8_17, (ushort)this.SampleInterval);//采样间隔

            // The array goes to consecutive registers from PB_08 in this order; each short is cast
            // to ushort, so −1 would be sent as 65535.
            InteractiveInterface.WriteMultipleRegisters(_slaveAdd, (ushort)ChirpSinnalAdd.PB_08, new[] { (ushort)this.StartFreq, (ushort)this.StopFreq, (ushort)this.Amplitude, (ushort)this.TotalTime });
        }
        //初始化电机控制，并使能
        public void InitAndEnable()
        {
            // Sampling is reset, the control-mode register gets 1 and then Mode, and after 100 ms
            // the communication-enable register is set to 1.
            SampleConfig.SampleReset(_slaveAdd);

            InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.F1_14, 1);
            InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.F1_14, (ushort)this.Mode);
            Thread.Sleep(100);
            InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.F1_05, 1);
        }
        //开始扫频
        public void StartSweepFreq(byte slaveAdd, SampData data, bool isForward, Action<int> processbarNotify)
        {
            InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.F1_14, 6);//启动扫频
            // Blocks the calling thread for TotalTime milliseconds before the drive is reset and
            // read.
            Thread.Sleep(this.TotalTime);
            ResetAndReadData(slaveAdd, data, isForward, processbarNotify);
        }
        //复位电机，重新读取数据
        public void ResetAndReadData(byte slaveAdd, SampData data, bool isForward, Action<int> processbarNotify)
        {
            // The drive is disabled and its mode cleared before reading; samples go into
            // SamplingData rather than the data argument, and the last three writes leave the same
            // state as Reset.
            InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.F1_05, 0); //复位通讯使能
            Thread.Sleep(100);
            InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.F1_14, 0);//复位初始化电机控制模式
            this.ReadSampleData(slaveAdd, SamplingData, processbarNotify);//读采样数据
            InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.F1_14, 7);//准备正弦波
            InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.PB_00, 0);
            InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.PB_06, 0);
        }
        //复位
        public void Reset()
        {
            try
            {
                // Returns quietly when the port is closed; exceptions are logged, not rethrown.
                if (!InteractiveInterface.IsSerialPortOpen())
                {
                    return;
                }
                InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.F1_05, 0);//通讯使能
                Thread.Sleep(100);
                InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.F1_14, 0);//初始化电机控制模式
                InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.F1_14, 7);//扫频模式
                InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.PB_00, 0);//扫频参数0
                InteractiveInterface.WriteSingleRegister(_slaveAdd, (ushort)ChirpSinnalAdd.PB_06, 0);//频率单位
            }
            catch (Exception ex)
            {
                InteractiveInterface.LogPringting(String.Format("{0}\n{1}", ex.Message, ex.StackTrace));
            }
        }
        //清除前面数据存储
        public void ClearData()
        {
            SamplingData.Dada_Refer1.Clear();
            SamplingData.Dada_Refer2.Clear();
            SamplingData.DataSampled.Clear();
            SamplingData.Frequence.Clear();
        }
        //读取采样数据
        private void ReadSampleData(byte slaveAdd, SampData data, Action<int> processbarNotify)
        {
            // 读数据
            SampleConfig.SampMaxNumber = SampleConfig.GetByteNum(_slaveAdd);

            // New lists are appended, but values go to list index t, so DataSampled must be empty
            // first (ClearData) for channel t to land in list t.
            List<List<double>> dataSamplingList = data.DataSampled;

            for (int i = 0; i < data.SampleChannel.Count; i++)
            {
                List<double> lstData = new List<double>();
                dataSamplingList.Add(lstData);
            }



            int[] arrDataTypeLength = new int[data.SampleChannel.Count];
            for (int i = 0; i < data.SampleChannel.Count; i++)
            {

                arrDataTypeLength[i] = SampleConfig.GetLengthByDataType(SampleConfig.GetDataTypeByChannelType(data.SampleChannel[i]));

            }

            #region 求出采样的通道字节的总长度
            int allByteNum = 0;
            for (int i = 0; i < arrDataTypeLength.Length; i++)
                allByteNum += arrDataTypeLength[i];
            #endregion

            #region 求出每个通道数据段偏移位置
            //为了防止多通道采样数据简单叠加，产生冲突，因此把该数组数据改变
            int[] tempArrDataTypeLength = new int[arrDataTypeLength.Length];
            Array.Copy(arrDataTypeLength, 0, tempArrDataTypeLength, 0, arrDataTypeLength.Length);

            // Turns sizes into running end offsets within one frame, e.g. sizes [4, 4] give ends
            // [4, 8] and allByteNum 8.
            for (int i = 0; i < tempArrDataTypeLength.Length; i++)
            {
                if (i != 0)
                    tempArrDataTypeLength[i] = tempArrDataTypeLength[i] + tempArrDataTypeLength[i - 1];
            }
            #endregion

            //读内存的数据
            MemoryStream mem = SampleConfig.ReadData(_slaveAdd, processbarNotify);

            byte[] allByteData = mem.ToArray();
            //单组多通道的数据
            for (int i = 0; i < allByteData.Length / allByteNum; i++)//allByteData.Length为字节数/allByteNum为单组采样数据的总字节数
            {
                // The integer quotient drops a trailing partial frame. Each value is the four
                // bytes ending at its channel's end offset, so frame 3 with ends [4, 8] reads
                // bytes 24–27 and 28–31.
                for (int t = 0; t < arrDataTypeLength.Length; t++)
                {
                    if (i * allByteNum + tempArrDataTypeLength[t] <= allByteData.Length)
                    {
                        //因为数据是从低位开始存储的，因此个位四字节表示一个数据，数据的先后存储不一致，
                        //防止内存访问越界
                        //数据之间采用内存对齐方式，不同通道数据之间采用紧密存储方式，因此不会内存对齐，只有正好个数的字节才可转换为数字变量
                        byte[] buffer = new byte[] { allByteData[i * allByteNum + tempArrDataTypeLength[t] - 4], allByteData[i * allByteNum + tempArrDataTypeLength[t] - 3], 
                            allByteData[i * allByteNum + tempArrDataTypeLength[t] - 2], allByteData[i * allByteNum + tempArrDataTypeLength[t] - 1] };

                        object value;
                        SampleConfig.ByteConvert(out value, buffer, SampleConfig.GetDataTypeByChannelType(data.SampleChannel[t])); //转换为product（浮点型）的数据类型
                        dataSamplingList[t].Add(double.Parse(value.ToString()));
                    }
                }
            }
            #region 转化速度信号为rpm数据
            // Only the first two channels are checked, so at least two must be sampled; matches
            // are scaled by maximum speed times 1.1, e.g. 0.5 with 3000 gives 1650.
            for (int i = 0; i < 2; i++)
            {
                if (data.SampleChannel[i] == 1595 || data.SampleChannel[i] == 1576)
                {
                    int maxSpeed = Convert.ToInt32(MachPaopertiesComm.GetMaxSpeed(slaveAdd));
                    for (int j = 0; j < dataSamplingList[i].Count; j++)
                    {
                        dataSamplingList[i][j] = dataSamplingList[i][j] * maxSpeed * 1.1;
                    }
                }
            }
            #endregion
        }

        //处理用来保存数据的
        public void SaveDataProcess()
        {
            // Replaces amplitude and phase with copies of the raw channels, so later edits to
            // DataSampled leave Dada_Refer1/2 alone.
            SamplingData.DataSampled.Clear();
            List<double> subASamplingData = new List<double>();
            subASamplingData.AddRange(SamplingData.Dada_Refer1);
            SamplingData.DataSampled.Add(subASamplingData);

            subASamplingData = new List<double>();
            subASamplingData.AddRange(SamplingData.Dada_Refer2);
            SamplingData.DataSampled.Add(subASamplingData);
        }

        //录波数据处理
        public void DataProcess(bool isCaleFrequence)
        {
            DataProcessByFft();
            if (isCaleFrequence)
            {
                // Rate is 36000 divided by SampleInterval, 4000 for the default 9; the axis has
                // 2048 points while the FFT result may be shorter.
                SamplingData.Frequence = FFT.Frequency(36000.0 / SampleInterval);
            }
        }

        //保存原始数据，并做FFT得到幅值和相位
        private void DataProcessByFft()
        {
            // A second call without a fresh read or SaveDataProcess would transform the amplitude
            // and phase lists.
            List<List<double>> sampledData = SamplingData.DataSampled;
            SamplingData.Dada_Refer1.Clear();
            SamplingData.Dada_Refer2.Clear();
            SamplingData.Dada_Refer1.AddRange(SamplingData.DataSampled[0]);
            SamplingData.Dada_Refer2.AddRange(SamplingData.DataSampled[1]);
            SamplingData.DataSampled = FFT.DataProcessing_FFT(sampledData[0].ToArray(), sampledData[1].ToArray());
        }

        //均值滤波
        public List<List<double>> MeanFilter(List<List<double>> data, int span)
        {
            // MovingAverage works on ToArray copies, so its NaN zeroing leaves the input lists
            // alone; it throws when a list is not longer than the adjusted span.
            List<List<double>> filtered = new List<List<double>>
            {
                new List<double>(FFT.MovingAverage(data[0].ToArray(), span)),
                new List<double>(FFT.MovingAverage(data[1].ToArray(), span))
            };
            return filtered;
        }

        /// <summary>
        /// Written to F1_14 through Mode in InitAndEnable.
        /// </summary>
        public enum MeasureMode
        {
            //给定电流带电流反馈
            FCODE_CHIRP_INIT_ICMD_IFB = 2,
            //给定电流带速度反馈
            FCODE_CHIRP_INIT_ICMD_VFB = 3,
            //给定电压带电流反馈
            FCODE_CHIRP_INIT_VCMD_IFB = 4,
            //给定电压带速度反馈
            FCODE_CHIRP_INIT_VCMD_VFB = 5,
        }

        /// <summary>
        /// Written to PB_06 through SignalUnit.
        /// </summary>
        public enum MeasureUnit
        {
            //速度
            Velocity = 3,
            //电流
            Current = 5,
        }

        /// <summary>
        ///正弦信号生成 
        /// </summary>
        private enum ChirpSinnalAdd
        {
            //频率扫频参数0 信号种类  [2816]
            PB_00 = 0xb00,
            // 频率单位 [2822]
            PB_06 = 0xb06,
            // 起始频率，其后依次为结束频率、幅值、运行时间 [2824]
            PB_08 = 0xb08,

            //电机控制模式
            F1_14 = 0x210e,
            //通讯启用
            F1_05 = 0x2105,


            //采样通道
            P8_00 = 0x800,
            //采样间隔 [2065]
            P8_17 = 0x811,
            P8_23 = 0x817,
        }
    }
}
