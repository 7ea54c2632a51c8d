/*
 * Entry point the host calls. Its field initializer builds one MechanicalProConfig per axis from
 * InteractiveInterface.GetAxisCount, so that delegate must be assigned before construction. The
 * configs persist across Measure calls. On OK, Measure processes the chosen axis and hands the
 * result to SetSampData.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Utility;

namespace ServoMechanicalProperties
{
    /// <summary>
    /// 机械特性测定入口，由主程序调用
    /// </summary>
    public class MechanicalProperties
    {
        //每个轴一个配置，保留各轴的设置
        private readonly List<MechanicalProConfig> _configList = InteractiveInterface.GetAxisCount().ConvertAll(axis => new MechanicalProConfig((byte)axis));

        //显示测定对话框，测定成功后把处理后的数据交给主程序
        public void Measure(IWin32Window owner)
        {
            using (var form = new MechanicalProConfigForm(_configList))
            {
                if (form.ShowDialog(owner) != DialogResult.OK)
                {
                    return;
                }
                var axis = form.SelectedAxisIndex;
                var config = _configList[axis];
                // Processing rewrites the curves in SamplingData in place before they are passed
                // on.
                config.DataProcess(true);
                MachPaopertiesComm.SetSampData((byte)axis, config.SamplingData);
            }
        }
    }
}
