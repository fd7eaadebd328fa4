using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RensaRen.FirmwareFlasher.Tests
{
    public class DeviceDialogTests
    {
        private const string OtherBuild = "--build 2026.01.01-other";

        [Fact]
        public void ValidationRunsAnOutputAndPausesInflateAtThePressureLimit()
        {
            Ui.Run(delegate
            {
                using (DeviceStandIn device = new DeviceStandIn("/dev/ttyUSB44", "--pump V2"))
                using (DeviceValidationForm form = new DeviceValidationForm(device.Port, FirmwareBundle.PumpV2))
                {
                    form.Show();
                    Ui.WaitFor(() => Ui.Find<Label>(form, label => label.Text.Contains("泵型标定已确认")) != null, "the profile gate");
                    Ui.Click(form, "充气气路（阀 1）");
                    Assert.StartsWith("充气气路（阀 1）\r\n运行中", Ui.Find<Button>(form, "充气气路").Text);
                    Ui.WaitFor(() => Ui.Find<RichTextBox>(form, box => true).Text.Contains("充气验证已自动暂停"), "inflate to pause at the limit");
                    Assert.Contains("< @OUT AIR=80 VAC=0 OIL=0 VALVE=1 VALVE2=0", device.Log);
                    Assert.NotNull(Ui.Find<Label>(form, label => label.Text.StartsWith("气压\r\n12", StringComparison.Ordinal)));
                    Assert.StartsWith("充气气路（阀 1）\r\n已暂停", Ui.Find<Button>(form, "充气气路").Text);
                }
            });
        }

        [Fact]
        public void ValidationKeepsOutputsShutForAnotherPumpProfile()
        {
            Ui.Run(delegate
            {
                using (DeviceStandIn device = new DeviceStandIn("/dev/ttyUSB44", "--pump V1"))
                using (DeviceValidationForm form = new DeviceValidationForm(device.Port, FirmwareBundle.PumpV2))
                {
                    form.Show();
                    Ui.WaitFor(() => Ui.Find<Label>(form, "泵型标定不一致") != null, "the refused gate");
                    Assert.False(Ui.Find<Button>(form, "充气气路").Enabled);
                    Assert.False(form.ValidationControlsEnabled);
                }
            });
        }

        [Fact]
        public void PressureZeroWritesThePresentReadingAsTheStoredZero()
        {
            Ui.Run(delegate
            {
                using (DeviceStandIn device = new DeviceStandIn("/dev/ttyUSB45"))
                using (PressureZeroForm form = new PressureZeroForm(device.Port))
                {
                    form.Show();
                    Ui.WaitFor(() => Ui.Find<Label>(form, "已保存零点\r\n0 ADC") != null, "the stored zero");
                    Assert.NotNull(Ui.Find<Label>(form, "当前气压\r\n520 ADC"));
                    Ui.Click(form, "写入当前气压为零点");
                    Ui.WaitFor(() => Ui.Find<Label>(form, "零点已写入并保存：520 ADC") != null, "the zero answer");
                    int zeroAt = device.Log.IndexOf("< @ZERO", StringComparison.Ordinal);
                    Ui.WaitFor(() => device.Log.LastIndexOf("< @GET STATUS", StringComparison.Ordinal) > zeroAt, "a status after the zero");
                    Ui.Pump(400);
                    Assert.NotNull(Ui.Find<Label>(form, "已保存零点\r\n520 ADC"));
                }
            });
        }

        [Fact]
        public void WifiResetShowsThePortalTheDeviceAnswered()
        {
            Ui.Run(delegate
            {
                using (DeviceStandIn device = new DeviceStandIn("/dev/ttyUSB47"))
                using (WifiResetForm form = new WifiResetForm(device.Port))
                {
                    form.Show();
                    Ui.WaitFor(() => Ui.Find<Button>(form, "重置 WiFi 并开启配网").Enabled, "the identity check");
                    Ui.Click(form, "重置 WiFi 并开启配网");
                    Ui.WaitFor(() => Ui.Find<Label>(form, "WiFi 已重置") != null, "the reset answer");
                    Assert.Contains("http://192.168.69.1", Ui.Find<Label>(form, "WiFi 已重置").Text);
                    Assert.Contains("WIFI RESET: saved network forgotten", device.Log);
                }
            });
        }

        [Fact]
        public void DialogsSendNothingButHelloToAnotherBuild()
        {
            Ui.Run(delegate
            {
                using (DeviceStandIn device = new DeviceStandIn("/dev/ttyUSB48", OtherBuild))
                {
                    foreach (Form form in new Form[] { new PressureZeroForm(device.Port), new WifiResetForm(device.Port) })
                    {
                        using (form)
                        {
                            form.Show();
                            Ui.WaitFor(() => Ui.Find<Label>(form, "固件身份不一致") != null, "the refused identity");
                            Assert.False(Ui.Find<Control>(form, control => control is RoundedButton && control.Text.StartsWith("关闭", StringComparison.Ordinal) == false).Enabled);
                            form.Close();
                        }
                    }
                    string[] received = device.Log.Split('\n').Where(line => line.StartsWith("< ", StringComparison.Ordinal)).Select(line => line.Trim()).Distinct().ToArray();
                    Assert.Equal(new[] { "< @HELLO" }, received);
                }
            });
        }
    }
}
