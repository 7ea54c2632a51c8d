/*
 * Holds one axis's sweep. It keeps two channel codes with their display names and the per-channel
 * sample lists, which processing replaces with gain and phase curves. It also keeps raw copies for
 * restoring the samples and a frequency for each processed point.
 */
using System.Collections.Generic;

namespace Utility.ServoDataStructure
{
    /// <summary>
    /// 采样数据
    /// </summary>
    public class SampData
    {
        //采样通道
        public List<short> SampleChannel = new List<short>();

        //通道显示名称，与采样通道顺序一致
        public string[] Names = new string[2];

        //各通道采样数据，处理后为幅值和相位
        public List<List<double>> DataSampled = new List<List<double>>();

        //原始数据备份
        public List<double> Dada_Refer1 = new List<double>();
        public List<double> Dada_Refer2 = new List<double>();

        //频率
        public List<double> Frequence = new List<double>();
    }

    /// <summary>
    /// 机械特性采样数据
    /// </summary>
    public class MechSampData
    {
    }
}
