/*
 * UI tests for MechanicalProConfigForm against ServoDriveStandIn. Each test attaches fresh drives,
 * shows the form modelessly, works its controls by name, and checks the registers the form wrote
 * through InteractiveInterface. The last test exercises SampleConfig's block reading and float
 * decoding directly, without a form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ServoMechanicalProperties;
using Stubs;
using Utility;
using Xunit;

//InteractiveInterface 的委托是静态的，测试逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServoMechanicalProperties.Tests
{
    public class MechanicalProConfigFormTests
    {
        private const int F1_05 = 0x2105;
        private const int F1_14 = 0x210e;

        /// <summary>
        /// Returns drive 0 of the latest Attach; each Attach creates new register maps filled with
        /// zeros.
        /// </summary>
        private static ushort[] Registers
        {
            get { return ServoDriveStandIn.Drives[0].Registers; }
        }

        private static ushort Reg(string name)
        {
            return Registers[ServoDriveStandIn.Address(name)];
        }

        /// <summary>
        /// Searches nested controls. A missing name throws IndexOutOfRangeException, and a control
        /// of the wrong type throws InvalidCastException.
        /// </summary>
        private static T Find<T>(Control form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Attach runs first so the delegates are in place before the form is constructed. Show is
        /// used instead of ShowDialog so that control returns to the test.
        /// </summary>
        private static MechanicalProConfigForm Open(List<MechanicalProConfig> configs, int axisCount = 1)
        {
            ServoDriveStandIn.Attach(axisCount);
            var form = new MechanicalProConfigForm(configs);
            form.Show();
            return form;
        }

        [Fact]
        public void OpenListsAxesAndFollowsIntervalUnitAndAxisSettings()
        {
            var configs = new List<MechanicalProConfig> { new MechanicalProConfig(0), new MechanicalProConfig(1) };
            // Interval 24 matches the expected stop-frequency limit of 750 as 18000/24, just as
            // 2000 is 18000/9. Per the next test, the default interval writes 9 to P8-17.
            configs[1].SampleInterval = 24;
            configs[1].StopFreq = 700;
            using (var form = Open(configs, 2))
            {
                var axis = Find<ComboBox>(form, "cbxAxis");
                Assert.Equal(new[] { "轴1", "轴2" }, axis.Items.Cast<ItemStruct>().Select(item => item.Text));
                // 1024 matches 4096 frames at ServoDriveStandIn's 36000/9 = 4000 Hz, since
                // 4096/4000 s = 1024 ms.
                Assert.Equal("1024", Find<TextBox>(form, "txtTotalTime").Text);
                Assert.Equal(2000, Find<NumericUpDown>(form, "nudStopFreq").Maximum);

                axis.SelectedIndex = 1;
                Assert.Equal("24", Find<ComboBox>(form, "cbxSampleIntreval").Text);
                Assert.Equal(750, Find<NumericUpDown>(form, "nudStopFreq").Maximum);
                Assert.Equal(700, Find<NumericUpDown>(form, "nudStopFreq").Value);

                Find<ComboBox>(form, "cbxSingnalUnit").SelectedIndex = 0;
                Assert.EndsWith("(%)", Find<Label>(form, "lblSignalaAplitude").Text);
                Assert.True(Find<NumericUpDown>(form, "nudAmplitudeTwo").Visible);
                Assert.False(Find<NumericUpDown>(form, "nudAmplitudeOne").Visible);
            }
        }

        [Fact]
        public void EnableWritesChirpAndModeThenResetsOnSecondClick()
        {
            using (var form = Open(new List<MechanicalProConfig>()))
            {
                // P3-09 is preset to a nonzero value to show that enabling clears it.
                Registers[ServoDriveStandIn.Address("P3-09")] = 5;
                Find<ComboBox>(form, "cbxSingnalUnit").SelectedIndex = 0;
                Find<RadioButton>(form, "rdoCurrentOrderTwo").Checked = true;
                Find<NumericUpDown>(form, "nudStopFreq").Value = 800;
                var enable = Find<Button>(form, "btnEnable");

                enable.PerformClick();
                // 0xb08 is PB-08, because Address gives (0xB << 8) | 8. ServoDriveStandIn reads
                // the start frequency, stop frequency and amplitude from the first three words.
                Assert.Equal(new ushort[] { 10, 800, 30, 1024 }, Registers.Skip(0xb08).Take(4));
                Assert.Equal(5, Reg("PB-06"));
                Assert.Equal(9, Reg("P8-17"));
                // In ServoDriveStandIn's table, mode 3 records channels 515 and 1576.
                Assert.Equal(3, Registers[F1_14]);
                // F1-05 = 1 is what ServoDriveStandIn's IsEnable reports as enabled.
                Assert.Equal(1, Registers[F1_05]);
                Assert.Equal(100, Reg("P8-23"));
                Assert.Equal(0, Reg("P3-09"));
                Assert.False(Find<GroupBox>(form, "grpTestCondition").Enabled);

                enable.PerformClick();
                Assert.Equal(0, Registers[F1_05]);
                Assert.Equal(7, Registers[F1_14]);
                Assert.True(Find<GroupBox>(form, "grpTestCondition").Enabled);
                Assert.False(Find<Button>(form, "btnForward").Enabled);
            }
        }

        [Fact]
        public void ForwardReadsBothChannelsInRpmAndEndsWithOk()
        {
            var configs = new List<MechanicalProConfig>();
            using (var form = Open(configs))
            {
                // The settings are left untouched, so the channels asserted below are the default
                // mode's, which is mode 5 in ServoDriveStandIn's table.
                Find<Button>(form, "btnEnable").PerformClick();
                Find<Button>(form, "btnForward").PerformClick();

                var data = configs[0].SamplingData;
                Assert.Equal(new short[] { 1595, 1576 }, data.SampleChannel);
                // 32768 sample bytes divided by 8 bytes per two-channel frame gives 4096 points
                // per channel.
                Assert.All(data.DataSampled, channel => Assert.Equal(4096, channel.Count));
                // ServoDriveStandIn stores speed divided by 1.1 × 3000 = 3300, so a peak near 100
                // means the read-back was scaled back to speed units.
                Assert.Equal(100, data.DataSampled[0].Max(), 1);
                Assert.Equal(DialogResult.OK, form.DialogResult);
                var progress = Find<ProgressBar>(form, "prgRead");
                Assert.Equal(progress.Maximum, progress.Value);
            }
        }

        [Fact]
        public void CloseWithoutSweepResetsAndRestoresSavedParameters()
        {
            // The two axes get different P8-23 values so the test can show each axis gets its own
            // saved value back.
            ServoDriveStandIn.Attach(2);
            Registers[ServoDriveStandIn.Address("P8-23")] = 20;
            ServoDriveStandIn.Drives[1].Registers[ServoDriveStandIn.Address("P8-23")] = 30;
            var form = new MechanicalProConfigForm(new List<MechanicalProConfig>());
            form.Show();
            Find<ComboBox>(form, "cbxAxis").SelectedIndex = 1;
            form.Close();
            Assert.Equal(20, Reg("P8-23"));
            Assert.Equal(30, ServoDriveStandIn.Drives[1].Registers[ServoDriveStandIn.Address("P8-23")]);

            form = new MechanicalProConfigForm(new List<MechanicalProConfig>());
            form.Show();
            var enable = Find<Button>(form, "btnEnable");
            // Three clicks leave the drive enabled, so only the close can turn it off and put
            // P8-23 back from the 100 that enable writes.
            enable.PerformClick();
            enable.PerformClick();
            enable.PerformClick();
            form.Close();

            Assert.Equal(20, Reg("P8-23"));
            Assert.Equal(0, Registers[F1_05]);
        }

        [Fact]
        public void EnableLampIsGreenWhileDriveEnabled()
        {
            using (var form = Open(new List<MechanicalProConfig>()))
            {
                var enable = Find<Button>(form, "btnEnable");
                enable.PerformClick();
                // The lamp is expected to change only once pending messages or timers run, so the
                // loop pumps messages for up to five seconds.
                for (var until = DateTime.Now.AddSeconds(5); enable.BackColor != Color.Green && DateTime.Now < until;)
                {
                    Application.DoEvents();
                }
                Assert.Equal(Color.Green, enable.BackColor);
            }
        }

        [Fact]
        public void SampleConfigReadsLowByteFirstInBlocksAndDecodesFloats()
        {
            ServoDriveStandIn.Attach(1);
            // Writes 1.5f low byte first into registers 200 and 201, which are byte offsets
            // 400..403 of the stream.
            var bytes = BitConverter.GetBytes(1.5f);
            Registers[(int)SampleConfig.SampleAdd.SampMemory + 200] = (ushort)(bytes[0] | bytes[1] << 8);
            Registers[(int)SampleConfig.SampleAdd.SampMemory + 201] = (ushort)(bytes[2] | bytes[3] << 8);
            // 404 bytes make 202 registers, which are read as 125 and then 77.
            SampleConfig.SampMaxNumber = 404;
            var blocks = new List<int>();

            MemoryStream mem = SampleConfig.ReadData(0, blocks.Add);

            Assert.Equal(new[] { 125, 77 }, blocks);
            Assert.Equal(404, mem.Length);
            object value;
            // Channel 515 maps to float, whose four bytes start at offset 400.
            SampleConfig.ByteConvert(out value, mem.ToArray().Skip(400).ToArray(), SampleConfig.GetDataTypeByChannelType(515));
            Assert.Equal(1.5f, value);
        }
    }
}
