/*
 * Lets the user set up and run a sweep measurement on one servo axis, keeping one
 * MechanicalProConfig per axis in the list handed in by the caller. On load the controls are
 * filled, the axis's parameters P8-00 to P8-19 (plus P3-09 and P3-10 when the version check
 * passes) and P8-23 are read as a snapshot, and the selected axis's config is shown. Enable copies
 * the UI into the config, forces P8-23 to 100, sends the sweep settings and enables the drive;
 * Forward then runs the sweep with a progress bar and sets the dialog result. On closing, a result
 * other than OK resets the config, and the snapshot and saved P8-23 are written back if the serial
 * port is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Utility;
using Utility.ServoDataStructure;

namespace ServoMechanicalProperties
{
    public partial class MechanicalProConfigForm : Form
    {
        /// <summary>
        /// 配置
        /// </summary>
        private MechanicalProConfig Config
        {
            // Each access re-reads the selected axis item's value; when it is -1 the first axis is
            // selected and 0 is used. A value below the list count returns that entry; otherwise a
            // new config is built for that axis number and appended to the caller's list, which is
            // stored by reference, so the caller sees it.
            get
            {
                var index = Util.GetCombBoxItemValue(cbxAxis);
                if (index == -1)
                {
                    cbxAxis.SelectedIndex = 0;
                    index = 0;
                }
                if (index < _configList.Count)
                {
                    return _configList[index];
                }
                var config = new MechanicalProConfig((byte) index);
                _configList.Add(config);
                return config;
            }
        }

        /// <summary>
        /// 从站地址
        /// </summary>
        private byte SlaveAdd
        {
            // Same fallback as Config: the selected axis item's value, with -1 turned into a
            // selection of the first axis and address 0.
            get
            {
                
                var index = Util.GetCombBoxItemValue(cbxAxis);
                if (index == -1)
                {
                    cbxAxis.SelectedIndex = 0;
                    index = 0;
                }
                return (byte)index;
            }
        }

        /// <summary>
        /// Unlike SlaveAdd this is the raw combo position and can be -1 when nothing is selected.
        /// </summary>
        internal int SelectedAxisIndex
        {
            get { return cbxAxis.SelectedIndex; }
        }

        /// <summary>
        /// 从配置列表中获取
        /// </summary>
        private readonly List<MechanicalProConfig> _configList;
  
        /// <summary>
        /// Parameter object reused for every P8-23 read and write; its Value is overwritten by both
        /// the forced 100 and the restore.
        /// </summary>
        private ServoParaVal _sampPercent = new ServoParaVal("P8-23", 100);

        /// <summary>
        /// 参数微调更新开关
        /// </summary>
        private int _beforeSampPercent;

        /// <summary>
        /// The list is kept as is, not copied, so configs created by the Config getter are added to
        /// the caller's own list.
        /// </summary>
        public MechanicalProConfigForm(List<MechanicalProConfig> config)
        {
            InitializeComponent();
            _configList = config;

        }

        #region 界面数据初始化

        /// <summary>
        /// 初始化所有控件
        /// </summary>
        private void InitAllControls()
        {
            //初始化轴号
            InitAxis();
            // Setting the sample interval's index here runs its change handler, so the
            // stop-frequency limit and total time are filled before DataToUi runs.
            InitSampleInterval();
            InitSignalUnit();
            InitAmplitude();
            InitHistoryConfig();
            // Subscribed only after InitHistoryConfig, so selecting the first axis in InitAxis
            // does not read parameters into a still-empty history list.
            cbxAxis.SelectedIndexChanged += cbxAxis_SelectedIndexChanged;
            DataToUi();
            // The timer starts last so its ticks only query an axis that is already set up.
            tmrEnableStatus.Start();
        }

        /// <summary>
        /// 初始化采样间隔
        /// </summary>
        private void InitSampleInterval()
        {
            var list = new[]
            {
                new ItemStruct("1", 1),
                new ItemStruct("2", 2),
                new ItemStruct("3", 3),
                new ItemStruct("4", 4),
                new ItemStruct("6", 6),
                new ItemStruct("9", 9),
                new ItemStruct("12", 12),
                new ItemStruct("18", 18),
                new ItemStruct("24", 24),
                new ItemStruct("36", 36),

            };
            Util.InitCombox(cbxSampleIntreval, list);
            // Index 5 is the item with value 9; its handler then limits the stop frequency to 2000
            // and shows 1024 as the total time.
            cbxSampleIntreval.SelectedIndex = 5; //9ms
        }

        /// <summary>
        /// 初始化信号单位
        /// </summary>
        private void InitSignalUnit()
        {
            var list = new[]
            {
                new ItemStruct("电流(%)".Tr(), (int)MechanicalProConfig.MeasureUnit.Current),
                new ItemStruct("速度(rpm)".Tr(), (int)MechanicalProConfig.MeasureUnit.Velocity),
            };
            Util.InitCombox(cbxSingnalUnit, list);
            // Selecting the speed item runs the handler that shows the rpm amplitude box.
            cbxSingnalUnit.SelectedIndex = 1;
        }

        /// <summary>
        /// 初始化信号幅值
        /// </summary>
        private void InitAmplitude()
        {
            // int.Parse throws if the returned maximum speed is not integer text.
            nudAmplitudeOne.Maximum = int.Parse(MachPaopertiesComm.GetMaxSpeed(SlaveAdd));
        }


        #region 关闭窗口时恢复原始值
        /// <summary>
        /// 历史颤振参数值
        /// </summary>
        private List<ServoParaVal> _historyConfig = new List<ServoParaVal>();

        /// <summary>
        /// Builds placeholder entries with value 0; ReadHistoryConfig later replaces the list with
        /// the values read from the drive.
        /// </summary>
        private void InitHistoryConfig()
        {
            for (int i = 0; i < 20; i++)
            {
                // D2 pads the index, giving names P8-00 through P8-19.
                _historyConfig.Add(new ServoParaVal(string.Format("P8-{0:D2}", i), 0));
            }
            // 符合前排板载版本，32轴版本需要
            if (!InteractiveInterface.IsLaterVersion("3730"))
            {
                return;
            }
            // These two are kept because btnEnable_Click clears them under the same version check,
            // so closing can restore them.
            _historyConfig.Add(new ServoParaVal("P3-09", 0));
            _historyConfig.Add(new ServoParaVal("P3-10", 0));
        }
        #endregion

        /// <summary>
        /// 初始化轴号
        /// </summary>
        private void InitAxis()
        {
            // With no axis source the combo stays empty and no axis is selected here.
            if (InteractiveInterface.GetAxisCount == null)
            {
                return;
            }

            var axes = InteractiveInterface.GetAxisCount();
            // Item values are zero-based while the text counts from one, so value 0 shows as
            // "Axis1" or "轴1".
            var axisList = axes.ConvertAll(obj => new ItemStruct(string.Format("{0}{1}", Lang.Nation == "zh-CHS" ? "轴" : "Axis", obj + 1), obj));
            Util.InitCombox(cbxAxis, axisList);
            cbxAxis.SelectedIndex = 0;
        }

        /// <summary>
        /// Controls are set up before the read, because reading needs the selected axis and the
        /// history list built by InitAllControls.
        /// </summary>
        private void MechanicalProConfigForm_Load(object sender, EventArgs e)
        {
            InitAllControls();
            ReadHistoryConfig();
        }
        private void MechanicalProConfigForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stopped first so a tick cannot query the drive while it is being restored.
            tmrEnableStatus.Stop();
            if (DialogResult != DialogResult.OK)
            {
                // A result other than OK, including closing without running the sweep, discards
                // the measurement held in the config.
                Config.Reset();
            }
            if (!InteractiveInterface.IsSerialPortOpen())
            {
                return;
            }
            // The snapshot and P8-23 are written back even after OK, undoing the changes made for
            // the measurement.
            InteractiveInterface.WriteMultParam(SlaveAdd, _historyConfig);
            _sampPercent.Value = _beforeSampPercent;
            InteractiveInterface.WriteSingleParam(SlaveAdd, _sampPercent);
        }
        private void cbxAxis_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Closing restores the parameters of the selected axis, so they are read from it.
            ReadHistoryConfig();
            DataToUi();
        }

        private void cbxSampleInterval_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Example: interval 36 gives a stop-frequency limit of 500 and a total time of 114.
            SetMaxStopFreq(Util.GetCombBoxItemValue(cbxSampleIntreval, cbxSampleIntreval.Text));
            SetTotalTime(Util.GetCombBoxItemValue(cbxSampleIntreval, cbxSampleIntreval.Text));
        }

        private void cbxSignalUnit_SelectedIndexChanged(object sender, EventArgs e)
        {
            var val = Util.GetCombBoxItemValue(cbxSingnalUnit, cbxSingnalUnit.Text);
            // SplitterDistance 0 collapses the current-mode radios; the full width collapses the
            // speed-mode radios.
            if (val == (int)MechanicalProConfig.MeasureUnit.Velocity)
            {
                nudAmplitudeOne.Visible = true;
                nudAmplitudeTwo.Visible = false;
                splMode.SplitterDistance = 0;
                ChangeSignalAmplitudeLabelText("(rpm)");
            }
            else
            {
                nudAmplitudeTwo.Visible = true;
                nudAmplitudeOne.Visible = false;
                splMode.SplitterDistance = splMode.Width;
                ChangeSignalAmplitudeLabelText("(%)");
            }
        }

        private void btnEnable_Click(object sender, EventArgs e)
        {
            // The same button both enables and disables, chosen by the drive's current enable
            // state.
            if (!InteractiveInterface.IsEnable(SlaveAdd))
            {
                //先判断数字格式的控件内容是否为空
                if (nudStopFreq.IsNullOrEmpty("终止频率不能设置为空！".Tr()) ||
                     nudAmplitudeOne.IsNullOrEmpty("信号幅值不能设置为空！".Tr()) ||
                     nudAmplitudeTwo.IsNullOrEmpty("信号幅值不能设置为空！".Tr()))
                {
                    return;
                }
                // UI values must reach the config before ClearData and the parameter download
                // below, which work from it.
                UiToData();
                //使能时判断保护状态
                InteractiveInterface.BlankingLabel(sender, e);
                // Called after UiToData, so any old sample data is cleared before a new run.
                Config.ClearData();

                #region 微调更新率
                // P8-23 is saved before it is forced to 100; disabling and the form closing write
                // the saved value back.
                _sampPercent = InteractiveInterface.ReadSingleParam(SlaveAdd, _sampPercent);
                _beforeSampPercent = _sampPercent.Value;
                _sampPercent.Value = 100;
                InteractiveInterface.WriteSingleParam(SlaveAdd, _sampPercent);

                //前排板载,修改实际类型运行时间长(调整运行速度) --过渡方案1
                if (InteractiveInterface.IsLaterVersion("3730"))
                {
                    //修改前需要清除旧的P3-09和P3-10的值
                    var p1 = new ServoParaVal("P3-09", 0);
                    var p2 = new ServoParaVal("P3-10", 0);
                    var list1 = new List<ServoParaVal> { p1, p2 };
                    InteractiveInterface.WriteMultParam(SlaveAdd, list1);
                }
                #endregion

                //下发参数
                Config.PbChirpSinnalConfig();
                // The sweep settings are sent before the drive is enabled.
                Config.InitAndEnable();
                btnForward.Enabled = true;
                // Test settings are locked while enabled so the config cannot drift from what was
                // sent to the drive.
                grpTestCondition.Enabled = false;
                grpTestMode.Enabled = false;
            }
            else
            {
                grpTestCondition.Enabled = true;
                grpTestMode.Enabled = true;
                btnForward.Enabled = false;
                // Disabling through this button resets the config as well.
                Config.Reset();
                // The next enable then saves the drive's own P8-23 and not the forced 100.
                _sampPercent.Value = _beforeSampPercent;
                InteractiveInterface.WriteSingleParam(SlaveAdd, _sampPercent);
            }
        }

        private void btnForward_Click(object sender, EventArgs e)
        {
            // The shared timer is closed for the sweep and reopened in finally, whether the sweep
            // succeeds or throws.
            InteractiveInterface.CloseTimer();
            var isSuccess = true;

            try
            {
                prgRead.Value = 0;
                prgRead.Visible = true;
                Cursor = Cursors.WaitCursor;

                ForwardDetermination();

                btnEnable.Enabled = true;
                MachPaopertiesComm.SetRealTimeMoiState(false);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                isSuccess = false;
                // The exception is rethrown after finally has restored the UI and set the result
                // to Cancel.
                throw;
            }
            finally
            {
                btnForward.Enabled = false;
                InteractiveInterface.OpenTimer();
                Cursor = Cursors.Arrow;
                prgRead.Visible = false;
                MachPaopertiesComm.SetRealTimeMoiState(true);
                // If the form is shown modally, setting DialogResult closes it, and FormClosing
                // then keeps the config only on OK.
                DialogResult = isSuccess ? DialogResult.OK : DialogResult.Cancel;
            }
        }

        private void tmrEnableStatus_Tick(object sender, EventArgs e)
        {
            // The null check keeps a missing IsEnable delegate from being called; the button then
            // stays in the default colour.
            btnEnable.BackColor = InteractiveInterface.IsEnable!=null&&InteractiveInterface.IsEnable(SlaveAdd) ? Color.Green : SystemColors.Control;
        }
        private void ProgressBarNotify(int value)
        {
            // Clamps at Maximum: with Value 16000 and a step of 500, 16500 is over 16384, so Value
            // becomes 16384.
            if (prgRead.Value + value <= prgRead.Maximum)
                prgRead.Value += value;
            else
                prgRead.Value = prgRead.Maximum;
        }

        private void ForwardDetermination()
        {
            // The maximum is set before the sweep starts, since ProgressBarNotify clamps against
            // it.
            prgRead.Maximum = 16384;
            prgRead.Value = 0;
            Config.StartSweepFreq(SlaveAdd, Config.SamplingData, true, ProgressBarNotify);
        }


        /// <summary>
        /// 设置终止频率最大值
        /// </summary>
        /// <param name="interval"></param>
        private void SetMaxStopFreq(int interval)
        {
            // Example: interval 9 gives 36000 / 9 = 4000, halved to 2000; interval 1 gives 18000
            // after halving, capped to 2000; interval 36 gives 500.
            var maxFreq = 36000 / interval;
            // Lowering Maximum below the current value makes the NumericUpDown clamp its value to
            // the new maximum.
            maxFreq =(Math.Floor((double)maxFreq / 2) > 2000) ? 2000 : (int)Math.Floor((double)maxFreq / 2); 
            nudStopFreq.Maximum = maxFreq;
        }

        private void SetTotalTime(int interval)
        {
            // Rounded to nearest: interval 9 gives 4096 / 4 = 1024; interval 1 gives 4096 / 36 ≈
            // 113.78, which rounds to 114.
            var time = (int)Math.Floor(4096 / (36.0 / interval) + 0.5);
            txtTotalTime.Text = time.ToString();
        }

        /// <summary>
        /// 改变信号幅值标签显示
        /// </summary>
        /// <param name="unit"></param>
        private void ChangeSignalAmplitudeLabelText(string unit)
        {
            // The label text must contain '('; everything before the first '(' is kept and the new
            // unit is appended after it.
            var changeText = lblSignalaAplitude.Text.Substring(0, lblSignalaAplitude.Text.IndexOf('('));
            lblSignalaAplitude.Text = string.Format("{0}{1}", changeText, unit);
        }

        #endregion

        #region 参数和界面转换


        private void DataToUi()
        {
            // Setting the signal unit here also runs its change handler, which switches the
            // visible amplitude box and radio pair.
            Util.SetUIControl(cbxSampleIntreval, Config.SampleInterval);
            Util.SetUIControl(cbxSingnalUnit, Config.SignalUnit);
            // Only the radio pair of the active unit is updated.
            if (Config.SignalUnit == (int)MechanicalProConfig.MeasureUnit.Current)
            {
                rdoCurrentOrderOne.Checked = Config.Mode == (int)MechanicalProConfig.MeasureMode.FCODE_CHIRP_INIT_ICMD_IFB;
                rdoCurrentOrderTwo.Checked = Config.Mode != (int)MechanicalProConfig.MeasureMode.FCODE_CHIRP_INIT_ICMD_IFB;
            }
            else
            {
                rdoSpeedOrderOne.Checked = Config.Mode == (int)MechanicalProConfig.MeasureMode.FCODE_CHIRP_INIT_VCMD_IFB;
                rdoSpeedOrderTwo.Checked = Config.Mode != (int)MechanicalProConfig.MeasureMode.FCODE_CHIRP_INIT_VCMD_IFB;
            }
            // Amplitude and the radio pair of the inactive unit are left as they are.
            Util.SetUIControl(nudStopFreq, Config.StopFreq);
        }

        private void UiToData()
        {
            // Each Config access re-runs the getter, so all these writes go to the config of the
            // currently selected axis.
            Config.SampleInterval = (short) Util.GetCombBoxItemValue(cbxSampleIntreval, cbxSampleIntreval.Text);
            Config.SignalUnit = (short) Util.GetCombBoxItemValue(cbxSingnalUnit, cbxSingnalUnit.Text);
            // Both text boxes are read-only; the total time comes from SetTotalTime, and
            // short.Parse throws on empty or non-numeric text.
            Config.StartFreq = short.Parse(txtStartFreq.Text);
            Config.StopFreq = (short) nudStopFreq.Value;
            Config.TotalTime = short.Parse(txtTotalTime.Text);
            // Amplitude, mode, sample channels and channel names are set last, chosen by the
            // signal unit and radio buttons.
            GetVal(Config);
        }

        /// <summary>
        /// 根据控件变量值，获取模型运行信号的控制参数,并设置显示对应通道单位
        /// </summary>
        /// <param name="config"></param>
        private void GetVal(MechanicalProConfig config)
        {
            // The unit picks which amplitude box is read: the rpm box for speed, the % box for
            // current, so the hidden box's value is ignored.
            var signaUnitVal = Util.GetCombBoxItemValue(cbxSingnalUnit, cbxSingnalUnit.Text);
            if (signaUnitVal == (int)MechanicalProConfig.MeasureUnit.Velocity) //转速
            {
                config.Amplitude = (short) nudAmplitudeOne.Value;
                config.Mode = rdoSpeedOrderOne.Checked
                    ? (short) MechanicalProConfig.MeasureMode.FCODE_CHIRP_INIT_VCMD_IFB
                    : (short) MechanicalProConfig.MeasureMode.FCODE_CHIRP_INIT_VCMD_VFB;
                // Two channels are sampled: the first is fixed by the unit, the second follows the
                // first radio button of the pair.
                config.SamplingData.SampleChannel = rdoSpeedOrderOne.Checked
                    ? new List<short> {1595, 517}
                    : new List<short> {1595, 1576}; //默认速度指令和电流反馈或者速度指令和速度反馈
                //显示与采样通道对应
                config.SamplingData.Names[0] = "速度指令|[rpm]".Tr();
                // Names must already hold at least two entries; index 1 is labelled to match the
                // second sample channel chosen above.
                config.SamplingData.Names[1] = rdoSpeedOrderOne.Checked ? "电流反馈|[%]".Tr() : "速度反馈|[rpm]".Tr();
            }
            else
            {
                config.Amplitude = (short) nudAmplitudeTwo.Value;
                config.Mode = rdoCurrentOrderOne.Checked
                    ? (short) MechanicalProConfig.MeasureMode.FCODE_CHIRP_INIT_ICMD_IFB
                    : (short) MechanicalProConfig.MeasureMode.FCODE_CHIRP_INIT_ICMD_VFB;
                config.SamplingData.SampleChannel = rdoCurrentOrderOne.Checked
                    ? new List<short> {515, 517}
                    : new List<short> {515, 1576}; //默认电流指令和电流反馈或者电流指令和速度反馈
                config.SamplingData.Names[0] = "电流指令|[%]".Tr();
                config.SamplingData.Names[1] = rdoCurrentOrderOne.Checked ? "电流反馈|[%]".Tr() : "速度反馈|[rpm]".Tr();
            }
        }

        /// <summary>
        /// 从伺服中读取初始化参数
        /// </summary>
        private void ReadHistoryConfig()
        {
            if (!InteractiveInterface.IsSerialPortOpen())
            {
                return;
            }
            // Nothing is read when the port is closed, so the history list keeps its placeholder
            // zeros; closing writes nothing back in that case either.
            var list = InteractiveInterface.ReadMultParam(SlaveAdd, _historyConfig);
            _historyConfig = list;
            // P8-23 is saved as well, so closing without enabling writes back the drive's own value.
            _beforeSampPercent = InteractiveInterface.ReadSingleParam(SlaveAdd, _sampPercent).Value;
        }
        #endregion

    }
}
