using System;
using System.Drawing;
using System.Windows.Forms;

namespace RensaRen.FirmwareFlasher
{
    /// <summary>
    /// Resets the device's WiFi: @WIFI RESET makes it forget the saved network and start its
    /// provisioning portal, answered by "@OK WIFI RESET portal=&lt;address&gt;". The portal address is
    /// only shown to the user.
    /// </summary>
    internal sealed class WifiResetForm : DeviceCommandForm
    {
        private readonly Label resultLabel;
        private bool resetPending;

        public WifiResetForm(string selectedPort)
            : base(selectedPort, "重置 WiFi / 重新配网", "清除设备保存的 WiFi 并重新开启配网热点", "重置 WiFi 并开启配网")
        {
            Label explanation = DeviceValidationForm.CreateLabel("重置后设备会忘记已保存的 WiFi 网络，并开启自己的配网热点。其他设置与气压零点保留。", 9.0F, FontStyle.Regular, DeviceValidationForm.TextSecondary);
            explanation.Bounds = new Rectangle(18, 12, 486, 44);
            Body.Controls.Add(explanation);
            resultLabel = DeviceValidationForm.CreateLabel("尚未重置", 9.5F, FontStyle.Bold, DeviceValidationForm.TextPrimary);
            resultLabel.Bounds = new Rectangle(18, 62, 486, 56);
            Body.Controls.Add(resultLabel);
        }

        protected override void OnAction()
        {
            resetPending = true;
            ActionButton.Enabled = false;
            SendCommand("@WIFI RESET");
        }

        protected override void OnDeviceLine(string line)
        {
            if (!resetPending) return;
            if (line.StartsWith("@OK WIFI RESET", StringComparison.OrdinalIgnoreCase))
            {
                string portal = DeviceValidationForm.ReadStatusField(line, "portal");
                resetPending = false;
                ActionButton.Enabled = true;
                resultLabel.Text = "WiFi 已重置。请用手机连接设备热点，然后在浏览器打开 http://" + portal + " 重新配网。";
                resultLabel.ForeColor = DeviceValidationForm.Green;
                AppendLog("WiFi 已重置，配网地址 " + portal);
            }
            else if (line.StartsWith("@ERR", StringComparison.OrdinalIgnoreCase))
            {
                resetPending = false;
                ActionButton.Enabled = true;
                resultLabel.Text = "重置未完成：" + line.Substring(4).Trim();
                resultLabel.ForeColor = DeviceValidationForm.Red;
            }
        }
    }
}
