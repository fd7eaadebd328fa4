using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RensaRen.FirmwareFlasher.Tests
{
    public class DeviceDialogTests
    {
        private const string OtherBuild = "--build 2026.01.01-other";

        private static void RunValidation(string options, Action<DeviceStandIn, DeviceValidationForm> test)
        {
            Ui.Run(delegate
            {
                using (DeviceStandIn device = new DeviceStandIn("/dev/ttyUSB44", options))
                using (DeviceValidationForm form = new DeviceValidationForm(device.Port, FirmwareBundle.PumpV2))
                {
                    form.Show();
                    test(device, form);
                }
            });
        }

        [Fact]
        public void ValidationRunsAnOutputAndPausesInflateAtThePressureLimit()
        {
            RunValidation("--pump V2", delegate(DeviceStandIn device, DeviceValidationForm form)
            {
                Ui.WaitFor(() => Ui.Find<Label>(form, label => label.Text.Contains("泵型标定已确认")) != null, "the profile gate");
                Ui.Click(form, "充气气路（阀 1）");
                Assert.StartsWith("充气气路（阀 1）\r\n运行中", Ui.Find<Button>(form, "充气气路").Text);
                Ui.WaitFor(() => Ui.Find<RichTextBox>(form, box => true).Text.Contains("充气验证已自动暂停"), "inflate to pause at the limit");
                Assert.Contains("< @OUT AIR=80 VAC=0 OIL=0 VALVE=1 VALVE2=0", device.Log);
                Assert.NotNull(Ui.Find<Label>(form, label => label.Text.StartsWith("气压\r\n12", StringComparison.Ordinal)));
                Assert.StartsWith("充气气路（阀 1）\r\n已暂停", Ui.Find<Button>(form, "充气气路").Text);
            });
        }

        [Fact]
        public void AnOutputRunAfterPauseAllResumesTheDevice()
        {
            RunValidation("--pump V2", delegate(DeviceStandIn device, DeviceValidationForm form)
            {
                Ui.WaitFor(() => form.ValidationControlsEnabled, "the profile gate");
                Ui.Click(form, "瓶内加热");
                Ui.Click(form, "暂停全部验证输出");
                Ui.Click(form, "瓶内加热");
                Ui.WaitFor(() => Ui.Find<Label>(form, label => label.Text.StartsWith("瓶内温度\r\n26", StringComparison.Ordinal)) != null, "the bottle to warm");
            });
        }

        [Fact]
        public void ValidationKeepsOutputsShutForAnotherPumpProfile()
        {
            RunValidation("--pump V1", delegate(DeviceStandIn device, DeviceValidationForm form)
            {
                Ui.WaitFor(() => Ui.Find<Label>(form, "泵型标定不一致") != null, "the refused gate");
                Assert.False(Ui.Find<Button>(form, "充气气路").Enabled);
                Assert.False(form.ValidationControlsEnabled);
            });
        }

        [Fact]
        public void Guard2DeviceIsReadOnlyAndTheUsbResetReconnects()
        {
            RunValidation("--guard2", delegate(DeviceStandIn device, DeviceValidationForm form)
            {
                Ui.WaitFor(() => Ui.Find<Button>(form, "重启进入验证") != null, "the GUARD=2 state");
                Assert.False(form.ValidationControlsEnabled);
                Ui.Click(form, "重启进入验证");
                Ui.WaitFor(() => Ui.Find<Label>(form, "设备仍为 GUARD=2") != null, "the reconnect after the reset");
                Assert.Equal(2, device.Log.Split('\n').Count(line => line.Trim() == "< @HELLO"));
                Assert.DoesNotContain("< @OUT", device.Log);
            });
        }

        [Fact]
        public void HeatingPausesOnASensorError()
        {
            RunValidation("--sensor-fault bottle", delegate(DeviceStandIn device, DeviceValidationForm form)
            {
                Ui.WaitFor(() => form.ValidationControlsEnabled, "the profile gate");
                Ui.Click(form, "瓶内加热");
                Ui.WaitFor(() => Ui.Find<RichTextBox>(form, box => true).Text.Contains("瓶内测温异常，瓶内加热验证已暂停：open"), "the heater to pause");
                Assert.Contains("< @HEAT B_EN=0 B_SET=40 T_EN=0 T_SET=38", device.Log.Substring(device.Log.IndexOf("< @HEAT B_EN=1", StringComparison.Ordinal)));
            });
        }

        [Fact]
        public void UsbResetPulsesEnWithoutEnteringDownloadMode()
        {
            List<string> steps = new List<string>();
            UsbVerificationReset.Run(value => steps.Add("DTR=" + value), value => steps.Add("RTS=" + value), milliseconds => steps.Add("sleep"));
            Assert.DoesNotContain("DTR=True", steps);
            Assert.Equal(new[] { "RTS=True", "RTS=False" }, steps.Where(step => step.StartsWith("RTS", StringComparison.Ordinal)));
            Assert.Equal("sleep", steps.Last());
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
                    Ui.Pump(1000);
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
                            Ui.Pump(1000);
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
