using System;
using System.Drawing;
using System.Windows.Forms;

namespace RensaRen.FirmwareFlasher
{
    /// <summary>
    /// Calibrates the pressure zero point over USB: @ZERO makes the device take its present p1_raw
    /// as the zero and keep it, answered by "@OK ZERO p_zero_raw=&lt;n&gt;".
    /// </summary>
    internal sealed class PressureZeroForm : DeviceCommandForm
    {
        private readonly Label pressureValue;
        private readonly Label zeroValue;
        private bool zeroPending;

        public PressureZeroForm(string selectedPort)
            : base(selectedPort, "气压零点校准", "气路完全泄压、不接负载时写入当前读数为零点", "写入当前气压为零点")
        {
            pressureValue = DeviceValidationForm.CreateLabel("当前气压\r\n等待数据", 10.5F, FontStyle.Bold, DeviceValidationForm.TextPrimary);
            pressureValue.Bounds = new Rectangle(18, 14, 230, 50);
            Body.Controls.Add(pressureValue);
            zeroValue = DeviceValidationForm.CreateLabel("已保存零点\r\n等待数据", 10.5F, FontStyle.Bold, DeviceValidationForm.TextPrimary);
            zeroValue.Bounds = new Rectangle(262, 14, 240, 50);
            Body.Controls.Add(zeroValue);
            Label hint = DeviceValidationForm.CreateLabel("零点保存在设备中，重启后保留；刷写固件不会清除。", 8.4F, FontStyle.Regular, DeviceValidationForm.TextSecondary);
            hint.Bounds = new Rectangle(18, 82, 490, 22);
            Body.Controls.Add(hint);
        }

        protected override void OnAction()
        {
            zeroPending = true;
            ActionButton.Enabled = false;
            SendCommand("@ZERO");
        }

        protected override void OnPoll()
        {
            SendCommand("@GET STATUS");
        }

        protected override void OnDeviceLine(string line)
        {
            if (line.StartsWith("@STATUS", StringComparison.OrdinalIgnoreCase))
            {
                string pressure = DeviceValidationForm.ReadStatusField(line, "p1_raw");
                string zero = DeviceValidationForm.ReadStatusField(line, "p_zero_raw");
                if (pressure.Length > 0) pressureValue.Text = "当前气压\r\n" + pressure + " ADC";
                if (zero.Length > 0) zeroValue.Text = "已保存零点\r\n" + zero + " ADC";
            }
            else if (line.StartsWith("@OK ZERO", StringComparison.OrdinalIgnoreCase))
            {
                string zero = DeviceValidationForm.ReadStatusField(line, "p_zero_raw");
                zeroPending = false;
                ActionButton.Enabled = true;
                zeroValue.Text = "已保存零点\r\n" + zero + " ADC";
                SetState("零点已写入并保存：" + zero + " ADC", DeviceValidationForm.Green);
                AppendLog("零点校准完成：p_zero_raw=" + zero);
            }
            else if (zeroPending && line.StartsWith("@ERR", StringComparison.OrdinalIgnoreCase))
            {
                zeroPending = false;
                ActionButton.Enabled = true;
                SetState("零点未写入：" + line.Substring(4).Trim(), DeviceValidationForm.Red);
            }
        }
    }
}
