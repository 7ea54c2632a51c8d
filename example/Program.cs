/*
 * Plays the host. It attaches two ServoDriveStandIn drives and registers a SetSampData callback
 * that prints gain and phase at a few points. It then opens the measurement dialog for the user to
 * run.
 */
using System;
using ServoMechanicalProperties;
using Stubs;

namespace Example
{
    /// <summary>
    /// 扮演主程序：连接替身驱动器，调用机械特性测定并打印处理后的数据
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ServoDriveStandIn.Attach(2);
            MachPaopertiesComm.SetSampData = (axis, data) =>
            {
                Console.WriteLine("Axis {0}: {1} bins", axis + 1, data.Frequence.Count);
                // Indices up to 1000 need at least 1001 processed points; a 4096-sample sweep
                // gives 2048.
                foreach (var i in new[] { 16, 64, 128, 256, 512, 1000 })
                {
                    Console.WriteLine("{0,9:F3} Hz {1,8:F2} dB {2,8:F2} deg", data.Frequence[i], data.DataSampled[0][i], data.DataSampled[1][i]);
                }
            };
            new MechanicalProperties().Measure(null);
        }
    }
}
