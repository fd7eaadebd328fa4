/*
 * Drives MainForm through Ui on the shared UI thread, finding controls by text prefix while
 * message boxes are closed and their captions kept. Each test starts a form and waits for its
 * firmware check first. Where a device is needed, a DeviceStandIn links a pseudo-terminal at a
 * /dev/ttyUSB path. The flashing tests point the ESPTOOL_FLASH_IMAGE environment variable at a
 * temp file, then compare its bytes at fixed offsets with the images under stubs/firmware and
 * check that no rensaren-flash-* folder is left in the temp directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RensaRen.FirmwareFlasher.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Returns only once a Badge whose text starts with 校验通过 exists; WaitFor pumps messages
        /// meanwhile and throws after its default 20 seconds.
        /// </summary>
        private static MainForm StartMainForm()
        {
            MainForm form = new MainForm();
            form.Show();
            Ui.WaitFor(() => Ui.Find<Badge>(form, "校验通过") != null, "the firmware check");
            return form;
        }

        private static ComboBox PortCombo(MainForm form)
        {
            // The port list is recognised as the only owner-drawn fixed combo box; Find returns
            // the first such box in depth-first order.
            return Ui.Find<ComboBox>(form, combo => combo.DrawMode == DrawMode.OwnerDrawFixed);
        }

        private static string[] SessionFolders()
        {
            return Directory.GetDirectories(Path.GetTempPath(), "rensaren-flash-*");
        }

        [Fact]
        public void StartChecksTheEmbeddedFirmwareAndListsPorts()
        {
            Ui.Run(delegate
            {
                using (MainForm form = StartMainForm())
                {
                    Assert.NotNull(Ui.Find<Label>(form, "固件已就绪"));
                    // Compares with the ports the system reports at this moment, so a port added
                    // or removed since the form started would make the counts differ.
                    Assert.Equal(System.IO.Ports.SerialPort.GetPortNames().Length, PortCombo(form).Items.Count);
                }
            });
        }

        [Fact]
        public void RefreshListsAPortThatAppearedAfterStart()
        {
            Ui.Run(delegate
            {
                // The DeviceStandIn is created only after the form has listed its ports, so its
                // path can be absent from the list until refresh is clicked.
                using (MainForm form = StartMainForm())
                using (DeviceStandIn device = new DeviceStandIn("/dev/ttyUSB43"))
                {
                    Assert.DoesNotContain(device.Port, PortCombo(form).Items.Cast<string>());
                    Ui.Click(form, "刷新串口");
                    Assert.Contains(device.Port, PortCombo(form).Items.Cast<string>());
                    // Finding with box => true yields the first RichTextBox in the control tree,
                    // which these tests treat as the log.
                    Assert.Contains("串口列表已刷新", Ui.Find<RichTextBox>(form, box => true).Text);
                }
            });
        }

        [Fact]
        public void ChoosingV1ShowsItsHashAndCaption()
        {
            Ui.Run(delegate
            {
                using (MainForm form = StartMainForm())
                {
                    // Before any choice is made, the flash button carries the 16 kHz caption; the
                    // test only matches a prefix of it.
                    Assert.NotNull(Ui.Find<Button>(form, "一键刷入新款泵固件（16 kHz）"));
                    Ui.Find<ComboBox>(form, combo => combo.Items.Contains(FirmwareBundle.PumpV1)).SelectedItem = FirmwareBundle.PumpV1;
                    // The label text has to start with this exact hash prefix and
                    // default-frequency note once PumpV1 is selected.
                    Assert.NotNull(Ui.Find<Label>(form, "应用固件 SHA-256  7a02d3ea59d314646b82…  ·  默认 5 kHz"));
                    Assert.NotNull(Ui.Find<Button>(form, "一键刷入旧款泵固件（5 kHz）"));
                }
            });
        }

        [Fact]
        public void FlashWritesEachImageAtItsAddressAndRemovesTheSession()
        {
            string flashImage = Path.Combine(Path.GetTempPath(), "flash-test.bin");
            File.Delete(flashImage);
            // The environment variable applies to the whole test process and stays set for later
            // tests.
            Environment.SetEnvironmentVariable("ESPTOOL_FLASH_IMAGE", flashImage);
            Ui.Run(delegate
            {
                // Here the device is created before the form, so its port is already listed when
                // the form starts.
                using (DeviceStandIn device = new DeviceStandIn("/dev/ttyUSB41"))
                using (MainForm form = StartMainForm())
                {
                    PortCombo(form).SelectedItem = device.Port;
                    Ui.Find<ComboBox>(form, combo => combo.Items.Contains(FirmwareBundle.PumpV1)).SelectedItem = FirmwareBundle.PumpV1;
                    Ui.Click(form, "一键刷入旧款泵固件");
                    // MessageBoxCaptions grows only while messages are pumped, which WaitFor does.
                    Ui.WaitFor(() => Ui.MessageBoxCaptions.Count > 0, "the result box");
                    Assert.Equal("刷机完成", Ui.MessageBoxCaptions[0]);
                    Assert.NotNull(Ui.Find<Label>(form, "固件写入完成"));
                    Assert.Equal(100, Ui.Find<ProgressStrip>(form, strip => true).Value);
                }
            });
            byte[] flash = File.ReadAllBytes(flashImage);
            AssertImageAt(flash, 0x0, "bootloader.bin");
            AssertImageAt(flash, 0x8000, "partition-table.bin");
            AssertImageAt(flash, 0xE000, "boot_app0.bin");
            AssertImageAt(flash, 0x10000, "enhancer-app-v1-5khz.bin");
            // Offset 0x9000 lies between the partition table at 0x8000 and boot_app0 at 0xE000; as
            // long as partition-table.bin is shorter than 0x1000 bytes, nothing is written there
            // and the byte keeps the erased value 0xFF.
            Assert.Equal(0xFF, flash[0x9000]);
            Assert.Empty(SessionFolders());
        }

        private static void AssertImageAt(byte[] flash, int address, string image)
        {
            byte[] expected = File.ReadAllBytes(Ui.RepositoryFile("stubs/firmware/" + image));
            // If the flash file is shorter than address plus the image length, Take returns fewer
            // bytes and the equality fails.
            Assert.Equal(expected, flash.Skip(address).Take(expected.Length).ToArray());
        }

        [Fact]
        public void APortThatDoesNotOpenIsRetriedOnceAt115200ThenReported()
        {
            string port = "/dev/ttyUSB42";
            // An empty regular file at the port path gives the form a path that exists but is not
            // a serial device.
            File.WriteAllText(port, String.Empty);
            try
            {
                Ui.Run(delegate
                {
                    using (MainForm form = StartMainForm())
                    {
                        PortCombo(form).SelectedItem = port;
                        Ui.Click(form, "一键刷入新款泵固件");
                        Ui.WaitFor(() => Ui.MessageBoxCaptions.Count > 0, "the result box");
                        Assert.Equal("连接提示", Ui.MessageBoxCaptions[0]);
                        Assert.NotNull(Ui.Find<Label>(form, "设备连接未完成"));
                        string log = Ui.Find<RichTextBox>(form, box => true).Text;
                        Assert.Contains("兼容重试：切换为 115200 波特率", log);
                        Assert.Contains("A fatal error occurred: Could not open " + port, log);
                    }
                });
            }
            finally
            {
                // The file is deleted in finally, so a failing assertion does not leave it for
                // later runs.
                File.Delete(port);
            }
            // Even when the connection never completes, no session folder may remain.
            Assert.Empty(SessionFolders());
        }

        [Fact]
        public void CopyPutsTheLogOnTheClipboardAndSkipsAnEmptyLog()
        {
            Ui.Run(delegate
            {
                using (MainForm form = StartMainForm())
                {
                    RichTextBox log = Ui.Find<RichTextBox>(form, box => true);
                    Ui.Click(form, "复制日志");
                    Assert.Equal(log.Text, Clipboard.GetText());
                    Assert.NotNull(Ui.Find<Label>(form, "日志已复制到剪贴板"));
                    // Blanking the status label is needed; otherwise the earlier text would still
                    // be found and the null check below could never pass.
                    Ui.Find<Label>(form, "日志已复制到剪贴板").Text = String.Empty;
                    log.Clear();
                    Ui.Click(form, "复制日志");
                    // The label staying blank shows that a click with an empty log copies nothing
                    // and reports nothing.
                    Assert.Null(Ui.Find<Label>(form, "日志已复制到剪贴板"));
                }
            });
        }

        [Fact]
        public void ClosingIsRefusedWhileFlashing()
        {
            Environment.SetEnvironmentVariable("ESPTOOL_FLASH_IMAGE", Path.Combine(Path.GetTempPath(), "flash-test.bin"));
            Ui.Run(delegate
            {
                using (DeviceStandIn device = new DeviceStandIn("/dev/ttyUSB46"))
                using (MainForm form = StartMainForm())
                {
                    PortCombo(form).SelectedItem = device.Port;
                    Ui.Click(form, "一键刷入新款泵固件");
                    form.Close();
                    // Exactly this one caption right after Close means the refusal box was shown
                    // and closed during Close, and that no result box had appeared yet.
                    Assert.Equal(new[] { "增强器一键刷机 · 气压响应调整版" }, Ui.MessageBoxCaptions);
                    Assert.True(form.Visible);
                    Ui.WaitFor(() => Ui.MessageBoxCaptions.Contains("刷机完成"), "the flash to finish");
                    // Once the result box has been seen, flashing is over, so this Close goes
                    // through and disposes the form.
                    form.Close();
                    Assert.True(form.IsDisposed);
                }
            });
        }
    }
}
