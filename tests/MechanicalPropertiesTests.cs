/*
 * End-to-end test of Measure against two ServoDriveStandIn drives. An Application.Idle handler
 * works the modal dialog from inside its own message loop. A SetSampData callback captures what
 * Measure hands to the host.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Stubs;
using Utility.ServoDataStructure;
using Xunit;

namespace ServoMechanicalProperties.Tests
{
    public class MechanicalPropertiesTests
    {
        //对话框显示后在其消息循环中选轴2，点击使能和正向测定
        private static void DriveDialog(object sender, EventArgs e)
        {
            // Idle can fire before the dialog is shown, so the handler waits until a visible form
            // exists.
            var form = Application.OpenForms.OfType<MechanicalProConfigForm>().FirstOrDefault();
            if (form == null || !form.Visible)
            {
                return;
            }
            // Unsubscribing first makes the clicks run only once, even though they raise further
            // Idle events.
            Application.Idle -= DriveDialog;
            ((ComboBox)form.Controls.Find("cbxAxis", true)[0]).SelectedIndex = 1;
            ((Button)form.Controls.Find("btnEnable", true)[0]).PerformClick();
            ((Button)form.Controls.Find("btnForward", true)[0]).PerformClick();
        }

        [Fact]
        public void MeasureHandsTheProcessedSweepToTheMainProgram()
        {
            ServoDriveStandIn.Attach(2);
            byte? axis = null;
            SampData data = null;
            MachPaopertiesComm.SetSampData = (slaveAdd, sampData) =>
            {
                axis = slaveAdd;
                data = sampData;
            };
            // ShowDialog inside Measure blocks this thread, so only the Idle handler can drive the
            // dialog.
            Application.Idle += DriveDialog;

            new MechanicalProperties().Measure(null);

            // Index 1 chosen in the dialog reaches the host as axis byte 1.
            Assert.Equal((byte)1, axis);
            Assert.Equal(2048, data.Frequence.Count);
            Assert.All(data.DataSampled, curve => Assert.Equal(2048, curve.Count));
        }
    }
}
