/*
 * Tests MechanicalProConfig on synthetic samples. DataProcess is expected to turn two time-domain
 * channels into gain in dB, phase in degrees and a frequency axis. MeanFilter smooths both curves.
 * SaveDataProcess restores the raw channels, and ClearData empties them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ServoMechanicalProperties.Tests
{
    public class MechanicalProConfigTests
    {
        //第100个频点：通道2为通道1的一半，滞后lag度
        private static MechanicalProConfig Sweep(double startPhase, double lag = 30)
        {
            var config = new MechanicalProConfig(0);
            var command = new List<double>();
            var feedback = new List<double>();
            for (int n = 0; n < 4096; n++)
            {
                // Exactly 100 cycles in 4096 points puts the whole tone in point 100, where the
                // gain is 20·log10(0.5) = -6.02 dB.
                double angle = 2 * Math.PI * 100 * n / 4096 + startPhase;
                command.Add(Math.Cos(angle));
                feedback.Add(0.5 * Math.Cos(angle - lag * Math.PI / 180));
            }
            config.SamplingData.DataSampled.Add(command);
            config.SamplingData.DataSampled.Add(feedback);
            return config;
        }

        [Theory]
        [InlineData(0, 30)]
        [InlineData(-Math.PI / 2, 120)]
        public void DataProcessGivesGainPhaseAndFrequencyWhereverTheSignalStarts(double startPhase, double lag)
        {
            // A start phase of -π/2 turns the command into a sine, which shows that phase is
            // measured against channel 1, not against the first sample.
            var config = Sweep(startPhase, lag);

            config.DataProcess(true);

            Assert.Equal(-6.02, config.SamplingData.DataSampled[0][100], 2);
            Assert.Equal(-lag, config.SamplingData.DataSampled[1][100], 2);
            // 4096 samples give 2048 points. The spacing is 4000/4096 Hz, so point 2047 sits at
            // about 1999.02 Hz.
            Assert.Equal(2048, config.SamplingData.Frequence.Count);
            Assert.Equal(2047 * 4000.0 / 4096, config.SamplingData.Frequence[2047], 3);
        }

        [Fact]
        public void DataProcessRemovesEachChannelsMean()
        {
            //周期为4的整数信号：通道1均值2，通道2均值6
            var config = new MechanicalProConfig(0);
            // A period of 4 puts the tone at point 4096/4 = 1024. Channel 2 differs only by a
            // constant.
            var command = Enumerable.Range(0, 4096).Select(n => 2.0 + new[] { 1, 0, -1, 0 }[n % 4]).ToList();
            config.SamplingData.DataSampled.Add(command);
            config.SamplingData.DataSampled.Add(command.Select(x => x + 4).ToList());

            config.DataProcess(false);

            // Once each mean is removed, both channels are zero at point 0, where NaN is expected;
            // at point 1024 the identical tones give 0 dB.
            Assert.True(double.IsNaN(config.SamplingData.DataSampled[0][0]));
            Assert.Equal(0, config.SamplingData.DataSampled[0][1024], 6);
        }

        [Fact]
        public void MeanFilterSmoothsBothCurvesAndRefusesASpanLongerThanTheData()
        {
            var config = new MechanicalProConfig(0);
            var data = new List<List<double>> { new List<double> { 0, 3, 0, 3, 0 }, new List<double> { 1, 1, 4, 1, 1 } };

            // A span of 3 averages each interior point with its neighbours and keeps the end
            // points. For the first curve, index 1 is (0+3+0)/3 = 1 and index 2 is (3+0+3)/3 = 2.
            var filtered = config.MeanFilter(data, 3);

            Assert.Equal(new double[] { 0, 1, 2, 1, 0 }, filtered[0]);
            Assert.Equal(new double[] { 1, 2, 2, 2, 1 }, filtered[1]);
            // A span of 6 is longer than the 5 points, so it is expected to throw.
            Assert.Throws<ArgumentException>(() => config.MeanFilter(data, 6));
        }

        [Fact]
        public void SaveDataProcessRestoresTheRawChannelsAndClearDataEmptiesTheSweep()
        {
            var config = Sweep(0);
            // Makes a deep copy, because DataProcess rewrites the channel lists.
            var raw = config.SamplingData.DataSampled.Select(channel => channel.ToList()).ToList();
            config.DataProcess(true);

            config.SaveDataProcess();
            Assert.Equal(raw, config.SamplingData.DataSampled);

            config.ClearData();
            Assert.Empty(config.SamplingData.DataSampled);
            Assert.Empty(config.SamplingData.Dada_Refer1);
            Assert.Empty(config.SamplingData.Frequence);
        }
    }
}
