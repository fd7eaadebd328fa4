/*
 * Builds a fixed-size window that writes embedded firmware to an ESP32-S3 device over a chosen
 * serial port, and opens modal dialogs for pressure zero calibration, WiFi reset and device
 * validation. When the window is shown, the embedded resources are validated on a worker thread. A
 * flash then asks FirmwareBundle for a temporary session directory, runs esptool.exe from it at
 * 460800 baud with one retry at 115200, and turns the tool's output lines into a progress value.
 * The isFlashing and resourcesReady flags decide, through UpdateFlashButtonState, which action
 * buttons are enabled. Worker threads reach the UI only through the BeginInvoke paths in
 * AppendLog, SetStatus and UpdateProgressFromWorker.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RensaRen.FirmwareFlasher
{
    /// <summary>
    /// Main window: the constructor lays out every control with absolute bounds, and event handlers
    /// drive the flash, validation and port-refresh flows.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Shared palette for the cards, labels, badges and progress strip; the state colors
        /// (Green, Yellow, Red, Cyan) also act as status signals passed to SetStatus.
        /// </summary>
        private static readonly Color WindowBackground = Color.FromArgb(10, 13, 16);
        private static readonly Color CardBackground = Color.FromArgb(17, 22, 27);
        private static readonly Color CardBorder = Color.FromArgb(39, 48, 56);
        private static readonly Color TextPrimary = Color.FromArgb(240, 246, 250);
        private static readonly Color TextSecondary = Color.FromArgb(145, 157, 168);
        private static readonly Color Cyan = Color.FromArgb(69, 202, 241);
        private static readonly Color CyanDark = Color.FromArgb(20, 67, 82);
        private static readonly Color Green = Color.FromArgb(62, 214, 147);
        private static readonly Color Yellow = Color.FromArgb(246, 190, 62);
        private static readonly Color Red = Color.FromArgb(239, 96, 105);

        /// <summary>
        /// Controls are created once in the constructor and are never replaced, so handlers can use
        /// them without null checks, with the two exceptions noted in UpdateFlashButtonState.
        /// </summary>
        private readonly ComboBox portCombo;
        private readonly ComboBox pumpProfileCombo;
        private readonly Label portArrow;
        private readonly RoundedButton refreshButton;
        private readonly RoundedButton flashButton;
        private readonly RoundedButton validationButton;
        private readonly RoundedButton copyLogButton;
        private readonly RoundedButton zeroButton;
        private readonly RoundedButton wifiResetButton;
        private readonly Label portSummary;
        private readonly Label statusLabel;
        private readonly Label statusDetail;
        private readonly Badge stateBadge;
        private readonly ProgressStrip progressStrip;
        private readonly RichTextBox logBox;
        private readonly Label firmwareHash;
        /// <summary>
        /// One-shot debounce timer restarted by each WM_DEVICECHANGE message in WndProc, so a burst
        /// of plug events yields a single rescan.
        /// </summary>
        private readonly System.Windows.Forms.Timer deviceChangeTimer;

        /// <summary>
        /// Set to true only after MainFormShown's validation succeeds; flashing stays disabled
        /// while this is false.
        /// </summary>
        private bool resourcesReady;
        /// <summary>
        /// True from the start of FlashButtonClick until its finally block; it blocks closing,
        /// debounced rescans, the dialogs and all action buttons.
        /// </summary>
        private bool isFlashing;
        /// <summary>
        /// Path of the temporary flash session while a flash runs and null otherwise; RunFlash
        /// builds the esptool path and working directory from it.
        /// </summary>
        private string resourceDirectory;
        /// <summary>
        /// Running maximum of the progress strip during a flash, so parsed tool lines can only move
        /// the bar forward; SetStatus overwrites it directly.
        /// </summary>
        private int highestProgress;

        public MainForm()
        {
            Text = "增强器一键刷机 · 气压响应调整版";
            // Any failure loading the embedded icon is swallowed and the form keeps its default
            // icon.
            try
            {
                using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("RensaRen.FirmwareFlasher.AppIcon"))
                {
                    if (icon != null)
                    {
                        using (Icon appIcon = new Icon(icon))
                        {
                            // A clone is assigned because appIcon and its stream are disposed when
                            // the using blocks end.
                            Icon = (Icon)appIcon.Clone();
                        }
                    }
                }
            }
            catch { }
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(840, 760);
            // Equal minimum and maximum sizes, together with the fixed border, stop the window
            // from being resized so the absolute layout below stays valid.
            MinimumSize = new Size(856, 799);
            MaximumSize = new Size(856, 799);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = WindowBackground;
            ForeColor = TextPrimary;
            Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            // DPI scaling lets the hard-coded pixel bounds scale together on high-DPI displays.
            AutoScaleMode = AutoScaleMode.Dpi;
            DoubleBuffered = true;

            Panel header = new Panel();
            header.Bounds = new Rectangle(0, 0, 840, 86);
            header.BackColor = Color.FromArgb(13, 17, 21);
            Controls.Add(header);

            Label title = CreateLabel("增强器一键刷机 · 气压响应调整版", 18.5F, FontStyle.Bold, TextPrimary);
            title.Bounds = new Rectangle(24, 13, 600, 38);
            title.BackColor = header.BackColor;
            header.Controls.Add(title);

            Label subtitle = CreateLabel("默认 16 kHz · 支持 USB 气压零点校准", 9.5F, FontStyle.Regular, TextSecondary);
            subtitle.Bounds = new Rectangle(26, 56, 480, 22);
            subtitle.BackColor = header.BackColor;
            header.Controls.Add(subtitle);

            Badge secureBadge = new Badge();
            secureBadge.Bounds = new Rectangle(650, 24, 166, 34);
            secureBadge.Text = "固件已加密内置";
            secureBadge.FillColor = Color.FromArgb(15, 56, 49);
            secureBadge.ForeColor = Green;
            secureBadge.Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold);
            header.Controls.Add(secureBadge);

            RoundedPanel deviceCard = CreateCard(new Rectangle(24, 102, 792, 132));
            Controls.Add(deviceCard);

            Label deviceTitle = CreateLabel("设备连接", 11.5F, FontStyle.Bold, TextPrimary);
            deviceTitle.Bounds = new Rectangle(20, 15, 180, 26);
            deviceCard.Controls.Add(deviceTitle);

            Label deviceHint = CreateLabel("选择增强器当前使用的串口", 8.8F, FontStyle.Regular, TextSecondary);
            deviceHint.Bounds = new Rectangle(20, 42, 320, 20);
            deviceCard.Controls.Add(deviceHint);

            portSummary = CreateLabel("正在扫描串口…", 8.8F, FontStyle.Regular, TextSecondary);
            portSummary.TextAlign = ContentAlignment.MiddleRight;
            portSummary.Bounds = new Rectangle(490, 18, 278, 22);
            deviceCard.Controls.Add(portSummary);

            portCombo = new ComboBox();
            portCombo.Bounds = new Rectangle(20, 75, 548, 34);
            portCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            portCombo.FlatStyle = FlatStyle.Flat;
            portCombo.BackColor = Color.FromArgb(24, 31, 37);
            portCombo.ForeColor = TextPrimary;
            portCombo.Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Regular);
            // Owner drawing lets PortComboDrawItem paint the items in the dark palette, which the
            // stock drop-down list does not do.
            portCombo.DrawMode = DrawMode.OwnerDrawFixed;
            portCombo.ItemHeight = 27;
            portCombo.DrawItem += PortComboDrawItem;
            // Every port selection change re-evaluates which action buttons are enabled.
            portCombo.SelectedIndexChanged += delegate { UpdateFlashButtonState(); };
            deviceCard.Controls.Add(portCombo);

            // A custom arrow label sits over the combo's right edge (x 540 to 568, where the combo
            // also ends); clicking it opens the drop-down, but only when the combo is enabled and
            // has items.
            portArrow = CreateLabel("▾", 10F, FontStyle.Bold, TextSecondary);
            portArrow.Bounds = new Rectangle(540, 75, 28, 34);
            portArrow.BackColor = portCombo.BackColor;
            portArrow.TextAlign = ContentAlignment.MiddleCenter;
            portArrow.Cursor = Cursors.Hand;
            portArrow.Click += delegate
            {
                if (portCombo.Enabled && portCombo.Items.Count > 0)
                {
                    portCombo.Focus();
                    portCombo.DroppedDown = true;
                }
            };
            deviceCard.Controls.Add(portArrow);
            // Brought to front so the label paints above the combo it overlaps.
            portArrow.BringToFront();

            refreshButton = CreateButton("刷新串口", Color.FromArgb(29, 37, 43), TextPrimary);
            refreshButton.Bounds = new Rectangle(584, 74, 184, 38);
            // Passing true makes RefreshPorts log the resulting port list, which passive rescans
            // do not do.
            refreshButton.Click += delegate { RefreshPorts(true); };
            deviceCard.Controls.Add(refreshButton);

            RoundedPanel firmwareCard = CreateCard(new Rectangle(24, 248, 792, 144));
            Controls.Add(firmwareCard);

            Label firmwareTitle = CreateLabel("内置固件 · 2026.12.11-r36-v8-no-response", 11.5F, FontStyle.Bold, TextPrimary);
            firmwareTitle.Bounds = new Rectangle(20, 15, 285, 25);
            firmwareCard.Controls.Add(firmwareTitle);

            Label pumpSelectorHint = CreateLabel("请选择设备安装的蠕动泵型号", 8.8F, FontStyle.Regular, TextSecondary);
            pumpSelectorHint.Bounds = new Rectangle(315, 17, 295, 22);
            pumpSelectorHint.TextAlign = ContentAlignment.MiddleRight;
            firmwareCard.Controls.Add(pumpSelectorHint);

            pumpProfileCombo = new ComboBox();
            pumpProfileCombo.Bounds = new Rectangle(20, 47, 600, 32);
            pumpProfileCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            pumpProfileCombo.FlatStyle = FlatStyle.Flat;
            pumpProfileCombo.BackColor = Color.FromArgb(24, 31, 37);
            pumpProfileCombo.ForeColor = TextPrimary;
            pumpProfileCombo.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            // Profiles come from FirmwareBundle; the combo shows each one through its ToString
            // text.
            foreach (PumpProfile profile in FirmwareBundle.PumpProfiles)
            {
                pumpProfileCombo.Items.Add(profile);
            }
            // Preselects the default profile before the change handler is attached, so
            // construction does not run that handler.
            pumpProfileCombo.SelectedItem = FirmwareBundle.DefaultPumpProfile;
            // A profile change updates the hash and frequency label and the flash button text,
            // then re-checks button state.
            pumpProfileCombo.SelectedIndexChanged += delegate
            {
                UpdatePumpProfilePresentation();
                UpdateFlashButtonState();
            };
            firmwareCard.Controls.Add(pumpProfileCombo);

            Label resourceHint = CreateLabel("ESP32-S3 · 8 MB Flash  ·  默认 460800 波特率  ·  保留设备参数", 9.2F, FontStyle.Regular, TextSecondary);
            resourceHint.Bounds = new Rectangle(20, 82, 650, 22);
            firmwareCard.Controls.Add(resourceHint);

            firmwareHash = CreateLabel("应用固件 SHA-256  等待选择泵型", 8.5F, FontStyle.Regular, Color.FromArgb(113, 129, 141));
            firmwareHash.Bounds = new Rectangle(20, 110, 600, 20);
            firmwareCard.Controls.Add(firmwareHash);

            stateBadge = new Badge();
            stateBadge.Bounds = new Rectangle(647, 52, 121, 32);
            stateBadge.Text = "准备中";
            stateBadge.FillColor = Color.FromArgb(55, 47, 23);
            stateBadge.ForeColor = Yellow;
            stateBadge.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            firmwareCard.Controls.Add(stateBadge);

            RoundedPanel writeCard = CreateCard(new Rectangle(24, 406, 792, 134));
            Controls.Add(writeCard);

            statusLabel = CreateLabel("正在准备固件", 10.5F, FontStyle.Bold, TextPrimary);
            statusLabel.Bounds = new Rectangle(20, 13, 430, 25);
            writeCard.Controls.Add(statusLabel);

            statusDetail = CreateLabel("固件仅在刷机期间临时解密", 8.5F, FontStyle.Regular, TextSecondary);
            statusDetail.TextAlign = ContentAlignment.MiddleRight;
            statusDetail.Bounds = new Rectangle(470, 15, 298, 22);
            writeCard.Controls.Add(statusDetail);

            progressStrip = new ProgressStrip();
            progressStrip.Bounds = new Rectangle(20, 45, 748, 8);
            progressStrip.TrackColor = Color.FromArgb(39, 47, 54);
            progressStrip.FillColor = Cyan;
            writeCard.Controls.Add(progressStrip);

            flashButton = CreateButton("一键刷入最新固件", Color.FromArgb(25, 151, 193), Color.White);
            flashButton.Bounds = new Rectangle(20, 70, 323, 46);
            flashButton.Font = new Font("Microsoft YaHei UI", 11.5F, FontStyle.Bold);
            flashButton.Enabled = false;
            flashButton.Click += FlashButtonClick;
            writeCard.Controls.Add(flashButton);

            zeroButton = CreateButton("气压零点校准", CyanDark, TextPrimary);
            zeroButton.Bounds = new Rectangle(355, 70, 185, 46);
            zeroButton.Enabled = false;
            // The handler checks isFlashing and the port again, so the dialog opens only when idle
            // with a port selected, whatever the button's enabled state.
            zeroButton.Click += delegate
            {
                string port = portCombo.SelectedItem as string;
                if (isFlashing || String.IsNullOrEmpty(port)) return;
                // The dialog is modal and is disposed as soon as it closes.
                using (var dialog = new PressureZeroForm(port)) dialog.ShowDialog(this);
            };
            writeCard.Controls.Add(zeroButton);

            validationButton = CreateButton("验证设备", Color.FromArgb(24, 72, 65), Green);
            validationButton.Bounds = new Rectangle(552, 70, 216, 46);
            validationButton.Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold);
            validationButton.Enabled = false;
            validationButton.Click += ValidationButtonClick;
            writeCard.Controls.Add(validationButton);

            RoundedPanel logCard = CreateCard(new Rectangle(24, 554, 792, 164));
            Controls.Add(logCard);

            Label logTitle = CreateLabel("刷机日志", 10.5F, FontStyle.Bold, TextPrimary);
            logTitle.Bounds = new Rectangle(20, 12, 200, 26);
            logCard.Controls.Add(logTitle);

            wifiResetButton = CreateButton("重置 WiFi / 重新配网", CyanDark, TextPrimary);
            wifiResetButton.Bounds = new Rectangle(280, 9, 350, 30);
            wifiResetButton.Click += delegate
            {
                string port = portCombo.SelectedItem as string;
                if (isFlashing || String.IsNullOrEmpty(port)) return;
                // Same guard and modal pattern as the zero-calibration button, with the selected
                // port passed to the WiFi reset dialog.
                using (var dialog = new WifiResetForm(port)) dialog.ShowDialog(this);
            };
            logCard.Controls.Add(wifiResetButton);

            copyLogButton = CreateButton("复制日志", Color.FromArgb(29, 37, 43), TextSecondary);
            copyLogButton.Bounds = new Rectangle(666, 9, 102, 30);
            copyLogButton.Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Regular);
            copyLogButton.Click += CopyLogButtonClick;
            logCard.Controls.Add(copyLogButton);

            logBox = new RichTextBox();
            logBox.Bounds = new Rectangle(20, 45, 748, 99);
            logBox.BackColor = Color.FromArgb(8, 11, 14);
            logBox.ForeColor = Color.FromArgb(176, 191, 202);
            logBox.BorderStyle = BorderStyle.None;
            logBox.Font = new Font("Consolas", 8.7F, FontStyle.Regular);
            logBox.ReadOnly = true;
            logBox.DetectUrls = false;
            logBox.TabStop = false;
            logCard.Controls.Add(logBox);

            Label footer = CreateLabel("免安装  ·  固件加密内置  ·  写入完成自动清理并重启", 8.5F, FontStyle.Regular, Color.FromArgb(91, 105, 116));
            footer.TextAlign = ContentAlignment.MiddleCenter;
            footer.Bounds = new Rectangle(24, 730, 792, 20);
            Controls.Add(footer);

            // Tick stops the timer first, so each restart gives exactly one rescan, 600 ms after
            // the last device-change message; rescans are skipped during a flash, and the flash's
            // finally block rescans instead.
            deviceChangeTimer = new System.Windows.Forms.Timer();
            deviceChangeTimer.Interval = 600;
            deviceChangeTimer.Tick += delegate
            {
                deviceChangeTimer.Stop();
                if (!isFlashing)
                {
                    RefreshPorts(false);
                }
            };
            // Fills the hash label and flash button text for the preselected profile before the
            // window appears.
            UpdatePumpProfilePresentation();
            Shown += MainFormShown;
            FormClosing += MainFormClosing;
        }

        /// <summary>
        /// Async void handler, so every exception from validation is caught here rather than
        /// escaping to the message loop.
        /// </summary>
        private async void MainFormShown(object sender, EventArgs e)
        {
            AppendLog("固件助手已启动");
            SetStatus("正在校验内置固件", "请稍候", Yellow, 4);
            try
            {
                // Stale-session purge and resource validation run on the thread pool to keep the
                // UI responsive; AppendLog marshals their log lines back to the UI thread.
                await Task.Run(delegate
                {
                    FirmwareBundle.PurgeStaleSessions();
                    FirmwareBundle.ValidateEmbeddedResources(AppendLog);
                });
                // Validation creates no session, so no directory needs cleaning afterwards.
                resourceDirectory = null;
                resourcesReady = true;
                stateBadge.Text = "校验通过";
                stateBadge.FillColor = Color.FromArgb(15, 56, 49);
                stateBadge.ForeColor = Green;
                SetStatus("固件已就绪", "请选择串口后开始", Green, 0);
                AppendLog("内置加密固件认证与完整性校验通过");
            }
            catch (Exception ex)
            {
                resourcesReady = false;
                stateBadge.Text = "校验失败";
                stateBadge.FillColor = Color.FromArgb(64, 29, 33);
                stateBadge.ForeColor = Red;
                // The short message goes to the status line and the full exception text goes to
                // the log.
                SetStatus("固件准备失败", ex.Message, Red, 0);
                AppendLog("错误：" + ex.ToString());
            }
            // Runs on both the success and the failure path, so ports are listed even when
            // flashing stays disabled.
            RefreshPorts(false);
        }

        /// <summary>
        /// Rescans serial ports, keeps the current selection when that port still exists, and
        /// refreshes the summary text and button states.
        /// </summary>
        private void RefreshPorts(bool userRequested)
        {
            // The selection is captured before the list is cleared, because clearing resets
            // SelectedItem.
            string previous = portCombo.SelectedItem as string;
            string[] names;
            try
            {
                names = SerialPort.GetPortNames();
            }
            catch (Exception ex)
            {
                // A scan failure is treated as "no ports", so the combo ends up empty rather than
                // holding stale names.
                names = new string[0];
                AppendLog("串口扫描异常：" + ex.Message);
            }

            // Sorts by the trailing number, so COM3, COM10 and COM4 become COM3, COM4, COM10;
            // names without a trailing number get Int32.MaxValue and sort last.
            Array.Sort(names, ComparePortNames);
            portCombo.BeginUpdate();
            portCombo.Items.Clear();
            foreach (string name in names)
            {
                portCombo.Items.Add(name);
            }
            portCombo.EndUpdate();

            // The previous port is kept if it is still present; otherwise a single port is
            // auto-selected; with several ports nothing is selected, so the user has to choose.
            if (!String.IsNullOrEmpty(previous) && portCombo.Items.Contains(previous))
            {
                portCombo.SelectedItem = previous;
            }
            else if (names.Length == 1)
            {
                portCombo.SelectedIndex = 0;
            }
            else
            {
                portCombo.SelectedIndex = -1;
            }

            if (names.Length == 0)
            {
                portSummary.Text = "未发现串口";
            }
            else if (names.Length == 1)
            {
                portSummary.Text = "已发现 1 个串口";
            }
            else
            {
                portSummary.Text = "已发现 " + names.Length + " 个串口，请确认";
            }
            if (userRequested)
            {
                AppendLog("串口列表已刷新：" + (names.Length == 0 ? "空" : String.Join(", ", names)));
            }
            UpdateFlashButtonState();
        }

        /// <summary>
        /// Runs the whole flash flow on the UI thread, awaiting session creation and each esptool
        /// run on the thread pool; the finally block always cleans up and unlocks the UI.
        /// </summary>
        private async void FlashButtonClick(object sender, EventArgs e)
        {
            string port = portCombo.SelectedItem as string;
            PumpProfile selectedProfile = SelectedPumpProfile();
            // Guard against missing resources, no port or a flash already running, which also
            // ignores repeated clicks.
            if (!resourcesReady || String.IsNullOrEmpty(port) || isFlashing) return;

            // The flag is set before any await, so a second click during the first await returns
            // at the guard.
            isFlashing = true;
            highestProgress = 0;
            UpdateFlashButtonState();
            refreshButton.Enabled = false;
            portCombo.Enabled = false;
            portArrow.Enabled = false;
            pumpProfileCombo.Enabled = false;
            flashButton.Text = "正在写入固件…";
            progressStrip.FillColor = Cyan;
            // The log is cleared so that it shows only this attempt, which is what the copy button
            // exports.
            logBox.Clear();
            AppendLog("开始刷机，串口 " + port);
            AppendLog("目标：ESP32-S3 · 8 MB Flash");
            AppendLog("固件：2026.12.11-r36-v8-no-response / 零点校准 · 移除P_RESPONSE · V1/V2 双泵型");
            AppendLog("泵型：" + selectedProfile.DisplayName);
            SetStatus("正在连接设备", port + " · 460800", Cyan, 8);

            FlashResult result = null;
            try
            {
                SetStatus("正在准备安全刷机会话", port + " · 临时解密", Cyan, 5);
                // The session directory is stored in the field before RunFlash runs, because
                // RunFlash reads the field rather than a parameter.
                resourceDirectory = await Task.Run(delegate
                {
                    return FirmwareBundle.CreateFlashSession(AppendLog);
                });
                AppendLog("安全刷机会话已创建；完成后自动覆盖清理");

                result = await Task.Run(delegate
                {
                    return RunFlash(port, 460800, selectedProfile);
                });
                // A non-zero exit code triggers exactly one retry at 115200 baud; an exception
                // skips the retry and goes straight to the catch block.
                if (result.ExitCode != 0)
                {
                    AppendLog("兼容重试：切换为 115200 波特率");
                    SetStatus("正在进行兼容重试", port + " · 115200", Yellow, 10);
                    highestProgress = 10;
                    result = await Task.Run(delegate
                    {
                        return RunFlash(port, 115200, selectedProfile);
                    });
                }

                if (result.ExitCode == 0)
                {
                    progressStrip.FillColor = Green;
                    SetStatus("固件写入完成", "设备已自动重启", Green, 100);
                    stateBadge.Text = "刷机完成";
                    stateBadge.FillColor = Color.FromArgb(15, 56, 49);
                    stateBadge.ForeColor = Green;
                    AppendLog("完成：固件校验通过，设备已自动重启");
                    MessageBox.Show("固件写入完成，增强器已自动重启。\r\n\r\n已选择：" + selectedProfile.DisplayName, "刷机完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    progressStrip.FillColor = Red;
                    // On failure the strip stays at the furthest stage reached instead of
                    // resetting, which shows where the attempt stopped.
                    SetStatus("设备连接未完成", "查看日志并按提示重试", Red, highestProgress);
                    stateBadge.Text = "等待重试";
                    stateBadge.FillColor = Color.FromArgb(64, 29, 33);
                    stateBadge.ForeColor = Red;
                    AppendLog("提示：关闭占用串口的软件，重新插拔USB并刷新串口；本工具默认自动复位");
                    MessageBox.Show("设备连接未完成。\r\n\r\n1. 关闭正在占用该串口的播放器或调试工具。\r\n2. 重新插拔 USB，确认供电及数据线后刷新串口。\r\n3. 再次刷写；若仍失败，请复制日志联系售后。", "连接提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                progressStrip.FillColor = Red;
                SetStatus("刷机过程出现异常", ex.Message, Red, highestProgress);
                AppendLog("异常：" + ex.ToString());
                MessageBox.Show("刷机过程出现异常：\r\n" + ex.Message, "增强器一键刷机 · 气压响应调整版", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The field is cleared before cleanup, so MainFormClosing cannot try to clean the
                // same directory again.
                string cleanupDirectory = resourceDirectory;
                resourceDirectory = null;
                if (!String.IsNullOrEmpty(cleanupDirectory))
                {
                    // A false return means the files could not be removed now; the log message
                    // relies on PurgeStaleSessions removing them on a later start.
                    bool removed = FirmwareBundle.CleanupFlashSession(cleanupDirectory);
                    AppendLog(removed ? "临时刷机文件已覆盖并清理" : "临时刷机文件清理将在下次启动时继续执行");
                }
                isFlashing = false;
                portCombo.Enabled = true;
                portArrow.Enabled = true;
                refreshButton.Enabled = true;
                pumpProfileCombo.Enabled = true;
                // Called after isFlashing is cleared, because the flash button text is only
                // rewritten when not flashing.
                UpdatePumpProfilePresentation();
                UpdateFlashButtonState();
                // Rescans because the device may have re-enumerated under a different port after
                // its reset.
                RefreshPorts(false);
            }
        }

        /// <summary>
        /// Opens the validation dialog for the selected port and pump profile, then rescans after
        /// it closes, since the dialog also uses the port.
        /// </summary>
        private void ValidationButtonClick(object sender, EventArgs e)
        {
            string port = portCombo.SelectedItem as string;
            if (String.IsNullOrEmpty(port) || isFlashing) return;
            AppendLog("打开设备验证：" + port);
            PumpProfile profile = SelectedPumpProfile();
            AppendLog("验证泵型：" + profile.DisplayName);
            using (DeviceValidationForm dialog = new DeviceValidationForm(port, profile))
            {
                dialog.ShowDialog(this);
            }
            AppendLog("设备验证已关闭，测试输出已暂停");
            RefreshPorts(false);
        }

        /// <summary>
        /// Runs on a worker thread and blocks until esptool exits; it returns the exit code and the
        /// merged stdout and stderr text.
        /// </summary>
        private FlashResult RunFlash(string port, int baud, PumpProfile pumpProfile)
        {
            string executable = Path.Combine(resourceDirectory, "esptool.exe");
            string arguments = FirmwareBundle.BuildFlashArguments(port, baud, resourceDirectory, pumpProfile);
            StringBuilder combined = new StringBuilder();
            // Stdout and stderr events arrive on separate threads, so appends to the shared
            // builder are serialized with this lock.
            object sync = new object();

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = executable;
            startInfo.Arguments = arguments;
            startInfo.WorkingDirectory = resourceDirectory;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                process.EnableRaisingEvents = true;
                DataReceivedEventHandler receive = delegate(object sender, DataReceivedEventArgs args)
                {
                    // Null Data marks the end of a redirected stream and carries no line.
                    if (args.Data == null) return;
                    lock (sync)
                    {
                        combined.AppendLine(args.Data);
                    }
                    // Progress parsing runs outside the lock, so UI marshaling never holds the
                    // builder lock.
                    HandleToolLine(args.Data);
                };
                process.OutputDataReceived += receive;
                process.ErrorDataReceived += receive;
                AppendLog("运行 esptool，波特率 " + baud);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The parameterless WaitForExit also waits until both asynchronous output streams
                // reach end of file, so every line has been handled before the output is read
                // below.
                process.WaitForExit();

                FlashResult result = new FlashResult();
                result.ExitCode = process.ExitCode;
                lock (sync)
                {
                    result.Output = combined.ToString();
                }
                return result;
            }
        }

        /// <summary>
        /// Maps esptool output lines to stage labels and progress percentages; matching is
        /// case-insensitive through lowercasing, and only the first matching keyword branch
        /// applies.
        /// </summary>
        private void HandleToolLine(string line)
        {
            AppendLog(line);
            string lower = line.ToLowerInvariant();
            if (lower.IndexOf("connecting", StringComparison.Ordinal) >= 0)
            {
                UpdateProgressFromWorker("正在连接设备", 12);
            }
            else if (lower.IndexOf("chip is esp32-s3", StringComparison.Ordinal) >= 0)
            {
                UpdateProgressFromWorker("已识别 ESP32-S3", 20);
            }
            else if (lower.IndexOf("changing baud rate", StringComparison.Ordinal) >= 0)
            {
                UpdateProgressFromWorker("连接稳定，正在切换速度", 24);
            }
            else if (lower.IndexOf("writing at", StringComparison.Ordinal) >= 0)
            {
                // The percent is parsed from the original line; if the digits match but do not fit
                // in an Int32, the line changes no progress.
                Match match = Regex.Match(line, @"(\d+)\s*%");
                int percent;
                if (!match.Success)
                {
                    UpdateProgressFromWorker("正在写入固件", 30);
                }
                else if (Int32.TryParse(match.Groups[1].Value, out percent))
                {
                    // Maps 0 to 100 % of writing onto 28 to 90 on the bar, below the verify stage
                    // at 93: 0 % gives 28, 50 % gives 28 + 31 = 59, and 100 % gives 28 + 62 = 90.
                    int value = 28 + (int)Math.Round(percent * 0.62);
                    UpdateProgressFromWorker("正在写入固件", value);
                }
            }
            else if (lower.IndexOf("hash of data verified", StringComparison.Ordinal) >= 0)
            {
                UpdateProgressFromWorker("正在校验写入内容", 93);
            }
            else if (lower.IndexOf("hard resetting", StringComparison.Ordinal) >= 0)
            {
                UpdateProgressFromWorker("正在重启设备", 98);
            }
        }

        /// <summary>
        /// Marshals to the UI thread without waiting, then raises the progress only forward; for
        /// example, a later image starting again at 0 % (28) cannot pull the bar below an earlier
        /// 90.
        /// </summary>
        private void UpdateProgressFromWorker(string text, int value)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, int>(UpdateProgressFromWorker), text, value);
                return;
            }
            if (value > highestProgress) highestProgress = value;
            statusLabel.Text = text;
            // The detail line shows the port currently selected in the combo, which stays locked
            // during a flash.
            statusDetail.Text = (portCombo.SelectedItem as string ?? String.Empty) + " · 请保持 USB 连接";
            progressStrip.Value = highestProgress;
        }

        /// <summary>
        /// Sets title, detail, color and progress together, and resets highestProgress to the given
        /// value; this is how a retry drops the bar back to 10 and a success jumps it to 100.
        /// </summary>
        private void SetStatus(string title, string detail, Color color, int progress)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, string, Color, int>(SetStatus), title, detail, color, progress);
                return;
            }
            statusLabel.Text = title;
            statusDetail.Text = detail;
            progressStrip.FillColor = color;
            progressStrip.Value = progress;
            highestProgress = progress;
        }

        /// <summary>
        /// Falls back to the default profile when nothing is selected, so callers always receive a
        /// profile.
        /// </summary>
        private PumpProfile SelectedPumpProfile()
        {
            PumpProfile selected = pumpProfileCombo.SelectedItem as PumpProfile;
            return selected ?? FirmwareBundle.DefaultPumpProfile;
        }

        private void UpdatePumpProfilePresentation()
        {
            PumpProfile profile = SelectedPumpProfile();
            // Shows the first 20 characters of the hash, which assumes it is at least that long;
            // the frequency uses integer division, so 16000 Hz shows as 16 and 5000 Hz as 5.
            firmwareHash.Text = "应用固件 SHA-256  " + profile.ApplicationSha256.Substring(0, 20) + "…  ·  默认 " + (profile.FrequencyHz / 1000).ToString(CultureInfo.InvariantCulture) + " kHz";
            if (!isFlashing)
            {
                // Only a frequency of exactly 5000 Hz picks the old-pump label, and every other
                // value gets the new-pump label; while flashing, the progress text on the button
                // is left alone.
                flashButton.Text = profile.FrequencyHz == 5000 ? "一键刷入旧款泵固件（5 kHz）" : "一键刷入新款泵固件（16 kHz）";
            }
        }

        /// <summary>
        /// Recomputes the enabled state and colors of the flash, validation, zero and WiFi buttons
        /// from the port selection, profile selection, resourcesReady and isFlashing.
        /// </summary>
        private void UpdateFlashButtonState()
        {
            bool hasPort = portCombo.SelectedIndex >= 0;
            // zeroButton and wifiResetButton are null-checked, but flashButton and
            // validationButton are not, so this method must not run before those two exist.
            if (zeroButton != null)
            {
                zeroButton.Enabled = hasPort && !isFlashing;
            }
            if (wifiResetButton != null)
            {
                wifiResetButton.Enabled = hasPort && !isFlashing;
            }
            bool hasProfile = pumpProfileCombo.SelectedItem is PumpProfile;
            // Flashing needs all four conditions, while validation, zero calibration and WiFi
            // reset need only a port and no flash in progress.
            flashButton.Enabled = resourcesReady && hasPort && hasProfile && !isFlashing;
            // The colors are swapped by hand because the flat custom button does not dim itself
            // when disabled.
            flashButton.BackColor = flashButton.Enabled ? Color.FromArgb(25, 151, 193) : Color.FromArgb(28, 42, 48);
            flashButton.ForeColor = flashButton.Enabled ? Color.White : Color.FromArgb(83, 111, 121);
            validationButton.Enabled = hasPort && !isFlashing;
            validationButton.BackColor = validationButton.Enabled ? Color.FromArgb(24, 72, 65) : Color.FromArgb(27, 39, 39);
            validationButton.ForeColor = validationButton.Enabled ? Green : Color.FromArgb(78, 104, 96);
        }

        /// <summary>
        /// Appends a timestamped line from any thread; calls from other threads are re-posted to
        /// the log box's UI thread.
        /// </summary>
        private void AppendLog(string line)
        {
            // Lines that arrive after the log box is disposed, such as late tool output during
            // shutdown, are dropped.
            if (logBox == null || logBox.IsDisposed) return;
            if (logBox.InvokeRequired)
            {
                logBox.BeginInvoke(new Action<string>(AppendLog), line);
                return;
            }
            string prefix = "[" + DateTime.Now.ToString("HH:mm:ss") + "] ";
            // Once the log passes 120000 characters the oldest 30000 are removed, so its length
            // stays around 90000 to 120000.
            if (logBox.TextLength > 120000)
            {
                logBox.Select(0, 30000);
                logBox.SelectedText = String.Empty;
            }
            logBox.AppendText(prefix + line + Environment.NewLine);
            // Moves the caret to the end so ScrollToCaret keeps the newest line visible.
            logBox.SelectionStart = logBox.TextLength;
            logBox.ScrollToCaret();
        }

        private void CopyLogButtonClick(object sender, EventArgs e)
        {
            // Returns early on an empty log, so the clipboard is left unchanged.
            if (logBox.TextLength == 0) return;
            Clipboard.SetText(logBox.Text);
            statusDetail.Text = "日志已复制到剪贴板";
        }

        /// <summary>
        /// Cancels closing while a flash runs; otherwise it removes any leftover session and purges
        /// stale ones.
        /// </summary>
        private void MainFormClosing(object sender, FormClosingEventArgs e)
        {
            if (isFlashing)
            {
                e.Cancel = true;
                MessageBox.Show("固件正在写入，请等待写入与自动重启完成。", "增强器一键刷机 · 气压响应调整版", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!String.IsNullOrEmpty(resourceDirectory))
            {
                FirmwareBundle.CleanupFlashSession(resourceDirectory);
                resourceDirectory = null;
            }
            FirmwareBundle.PurgeStaleSessions();
        }

        /// <summary>
        /// The base handler runs first so normal message processing is not delayed; each
        /// device-change message then restarts the debounce timer.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);
            // WM_DEVICECHANGE is the Windows broadcast sent when devices such as USB serial
            // adapters are added or removed.
            const int WM_DEVICECHANGE = 0x0219;
            // The null check covers messages that arrive during construction, before the timer is
            // created.
            if (message.Msg == WM_DEVICECHANGE && deviceChangeTimer != null)
            {
                deviceChangeTimer.Stop();
                deviceChangeTimer.Start();
            }
        }

        /// <summary>
        /// Orders port names by their trailing number only, so names with equal numbers compare as
        /// equal.
        /// </summary>
        private static int ComparePortNames(string left, string right)
        {
            int leftNumber = PortNumber(left);
            int rightNumber = PortNumber(right);
            return leftNumber.CompareTo(rightNumber);
        }

        /// <summary>
        /// Reads the trailing digits of a name, such as 12 from COM12; a null name, a name without
        /// trailing digits, or digits too large for Int32 all return Int32.MaxValue.
        /// </summary>
        private static int PortNumber(string value)
        {
            Match match = Regex.Match(value ?? String.Empty, @"(\d+)$");
            int number;
            if (!match.Success || !Int32.TryParse(match.Groups[1].Value, out number)) return Int32.MaxValue;
            return number;
        }

        /// <summary>
        /// Paints one port item with a highlighted background when selected, text inset 8 pixels,
        /// and the standard focus rectangle.
        /// </summary>
        private void PortComboDrawItem(object sender, DrawItemEventArgs e)
        {
            // An index of -1 means there is no item to draw, for example when the list is empty.
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color background = selected ? Color.FromArgb(30, 85, 105) : Color.FromArgb(24, 31, 37);
            using (SolidBrush brush = new SolidBrush(background))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }
            TextRenderer.DrawText(e.Graphics, portCombo.Items[e.Index].ToString(), portCombo.Font, new Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height), TextPrimary, TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Every card shares the same background, border color and 12-pixel corner radius.
        /// </summary>
        private static RoundedPanel CreateCard(Rectangle bounds)
        {
            return new RoundedPanel { Bounds = bounds, BackColor = CardBackground, BorderColor = CardBorder, CornerRadius = 12 };
        }

        /// <summary>
        /// Borderless flat styling with UseVisualStyleBackColor off keeps the assigned BackColor
        /// visible; RoundedButton supplies the 8-pixel corners.
        /// </summary>
        private static RoundedButton CreateButton(string text, Color background, Color foreground)
        {
            return new RoundedButton { Text = text, BackColor = background, ForeColor = foreground, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 }, Cursor = Cursors.Hand, CornerRadius = 8, UseVisualStyleBackColor = false };
        }

        private static Label CreateLabel(string text, float size, FontStyle style, Color color)
        {
            // AutoSize is off so the bounds assigned after creation are kept, and compatible
            // rendering draws the text with GDI+.
            return new Label { Text = text, Font = new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Point), ForeColor = color, BackColor = Color.Transparent, AutoSize = false, UseCompatibleTextRendering = true };
        }
    }
}
