/*
 * Drives a serial link to the controller board, checks its identity and pump calibration, and only
 * then lets the user switch each output on and off by hand. On show it opens the port at 115200
 * 8N1, waits 700 ms, sends @HELLO and @GET STATUS, and then polls status every 500 ms. Bytes are
 * read on the port's event thread, split into lines under receiveSync, and posted to the UI thread
 * tagged with a connection generation, so lines from a closed port are dropped. Outputs unlock
 * only after a matching @INFO, a @STATUS without guard_rev=2, and oil_freq_hz/oil_min/oil_max
 * equal to the selected pump profile. Every write goes through SendCommand, which allows only the
 * handshake and the status query while GUARD=2 is seen or a USB reset is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RensaRen.FirmwareFlasher
{
    /// <summary>
    /// A fixed-size WinForms window. The constructor builds every control, and the Shown event
    /// starts the first connection. All state except the receive buffer is touched on the UI
    /// thread; serial callbacks reach it through BeginInvoke.
    /// </summary>
    internal sealed class DeviceValidationForm : Form
    {
        /// <summary>
        /// The internal colours can be used by other classes in the assembly. The card background
        /// and border are private to this form's CreateCard and slider styling.
        /// </summary>
        internal static readonly Color WindowBackground = Color.FromArgb(10, 13, 16);
        private static readonly Color CardBackground = Color.FromArgb(17, 22, 27);
        private static readonly Color CardBorder = Color.FromArgb(39, 48, 56);
        internal static readonly Color TextPrimary = Color.FromArgb(240, 246, 250);
        internal static readonly Color TextSecondary = Color.FromArgb(145, 157, 168);
        internal static readonly Color Cyan = Color.FromArgb(69, 202, 241);
        internal static readonly Color Green = Color.FromArgb(62, 214, 147);
        internal static readonly Color Yellow = Color.FromArgb(246, 190, 62);
        internal static readonly Color Red = Color.FromArgb(239, 96, 105);

        private readonly string portName;
        private readonly PumpProfile expectedPumpProfile;
        private readonly int expectedLubricantFrequencyHz;
        private readonly int expectedLubricantMinimumPwm;
        private readonly int expectedLubricantMaximumPwm;
        private readonly Label connectionState;
        private readonly Label pressureValue;
        private readonly Label bottleValue;
        private readonly Label tubeValue;
        private readonly Label lubricantPwmValue;
        private readonly Label lubricantFrequencyActual;
        private readonly TrackBar lubricantPwmSlider;
        private readonly ComboBox lubricantFrequencyCombo;
        private readonly RoundedButton reconnectButton;
        private readonly RoundedButton pauseAllButton;
        private readonly RoundedButton closeButton;
        private readonly RichTextBox logBox;
        /// <summary>
        /// Maps each device key ("inflate", "vacuum", "lubricant", "bottle", "tube", "diy") to its
        /// button, ignoring case. AddDeviceButton fills it, and the key strings must match the ones
        /// in DeviceButtonClick and UpdateAllDeviceButtons.
        /// </summary>
        private readonly Dictionary<string, RoundedButton> deviceButtons;
        /// <summary>
        /// Ticks every 500 ms once a connection succeeds. Every CloseSerial stops it, so polling
        /// never runs against a replaced port.
        /// </summary>
        private readonly System.Windows.Forms.Timer statusTimer;
        /// <summary>
        /// Guards serialPort itself and every Open/Write/Read/BytesToRead on it. CloseSerial swaps
        /// the field to null under this lock, so readers and writers see either the live port or
        /// null.
        /// </summary>
        private readonly object serialSync = new object();
        /// <summary>
        /// Guards receiveBuffer, which holds the unterminated tail of the previous chunk until its
        /// '\n' arrives.
        /// </summary>
        private readonly object receiveSync = new object();
        private readonly StringBuilder receiveBuffer = new StringBuilder();
        private SerialPort serialPort;
        /// <summary>
        /// Set only in FormClosing. After that, device lines, serial failures and background
        /// reports are ignored.
        /// </summary>
        private bool closing;
        /// <summary>
        /// These six flags record what this form last commanded, not what the device reports.
        /// ResetOutputStates clears them all, and the button captions are drawn from them.
        /// </summary>
        private bool inflateActive;
        private bool vacuumActive;
        private bool lubricantActive;
        private bool bottleHeatActive;
        private bool tubeHeatActive;
        private bool diyActive;
        /// <summary>
        /// Raw ADC threshold for the automatic inflate pause. It starts at 1500 and is replaced
        /// only by a p_limit_raw value between 300 and 1500.
        /// </summary>
        private int reportedPressureLimitRaw = 1500;
        /// <summary>
        /// An empty string means "not reported yet" and shows as "--". ConnectDevice and
        /// HandleSerialFailure clear all four strings, so the calibration gate must be passed again
        /// on each connection.
        /// </summary>
        private string reportedLubricantPwm = string.Empty;
        private string reportedLubricantFrequencyHz = string.Empty;
        private string reportedLubricantMinimumPwm = string.Empty;
        private string reportedLubricantMaximumPwm = string.Empty;
        /// <summary>
        /// True only while the last reported frequency, minimum and maximum PWM all equal the
        /// expected profile. DeviceButtonClick refuses to act without it.
        /// </summary>
        private bool validationFrequencyVerified;
        private bool validationIdentityVerified;
        private bool validationLegacyConfirmed;
        private bool validationGuard2Blocked;
        private bool validationResetInProgress;
        private bool validationResetAttempted;
        /// <summary>
        /// Incremented by every CloseSerial. Reads, writes and posted callbacks capture it and
        /// compare it again later, so work started against an earlier port is discarded.
        /// </summary>
        private int validationConnectionGeneration;
        private bool validationOutputsPrepared;
        private bool validationFrequencyMismatchReported;
        /// <summary>
        /// Picks the read-only status text. A verified identity with a reset already tried gives
        /// the wiring/other-controller hint; a verified identity without a reset offers the
        /// restart; an unverified identity asks for a reconnect.
        /// </summary>
        private string GuardRecoveryMessage
        {
            get
            {
                if (validationIdentityVerified)
                    return validationResetAttempted
                        ? "设备仍为 GUARD=2；检查复位线路或其他控制端自动连接"
                        : "GUARD=2 只读 · 右侧重启验证会停止输出，保留零点";
                return "GUARD=2 只读 · 点击重试连接，重新核对固件身份";
            }
        }
        /// <summary>
        /// These accessors and Simulate/Test methods exist for self-tests. They read live control
        /// state and drive the same gate methods the serial path uses.
        /// </summary>
        internal int DeviceButtonCount { get { return deviceButtons.Count; } }
        internal int LubricantPwmMinimum { get { return lubricantPwmSlider.Minimum; } }
        internal int LubricantPwmMaximum { get { return lubricantPwmSlider.Maximum; } }
        internal int LubricantPwmPercent { get { return lubricantPwmSlider.Value; } }
        internal int LubricantFrequencyOptionCount { get { return lubricantFrequencyCombo.Items.Count; } }
        internal int LubricantFrequencyHz { get { return SelectedLubricantFrequencyHz(); } }
        internal int LubricantMinimumPwm { get { return expectedLubricantMinimumPwm; } }
        internal int LubricantMaximumPwm { get { return expectedLubricantMaximumPwm; } }
        internal bool FrequencyGateVerified { get { return validationFrequencyVerified; } }
        /// <summary>
        /// True only when all device buttons, the slider and the pause button are enabled.
        /// SetValidationButtonsEnabled sets them together, so in practice this reflects the value
        /// of its last call.
        /// </summary>
        internal bool ValidationControlsEnabled
        {
            get
            {
                return deviceButtons.Values.All(button => button.Enabled)
                    && lubricantPwmSlider.Enabled && pauseAllButton.Enabled;
            }
        }
        /// <summary>
        /// Keeps the expected min and max PWM, so only the frequency can cause a mismatch.
        /// </summary>
        internal void SimulateEarlyFrequencyReportForSelfTest(int frequencyHz)
        {
            SimulateProfileReportForSelfTest(
                frequencyHz, expectedLubricantMinimumPwm, expectedLubricantMaximumPwm);
        }

        /// <summary>
        /// Forces the identity and legacy flags true, stores the values as if a status had reported
        /// them, then runs the gate. This lets a test check both the match and the mismatch
        /// branches with no serial port.
        /// </summary>
        internal void SimulateProfileReportForSelfTest(int frequencyHz, int minimumPwm, int maximumPwm)
        {
            validationIdentityVerified = true;
            validationLegacyConfirmed = true;
            reportedLubricantFrequencyHz = frequencyHz.ToString(CultureInfo.InvariantCulture);
            reportedLubricantMinimumPwm = minimumPwm.ToString(CultureInfo.InvariantCulture);
            reportedLubricantMaximumPwm = maximumPwm.ToString(CultureInfo.InvariantCulture);
            ApplyValidationProfileGate(frequencyHz, minimumPwm, maximumPwm);
        }

        internal void TestIdentityAndGuardGateForSelfTest()
        {
            validationIdentityVerified = false;
            validationLegacyConfirmed = false;
            validationGuard2Blocked = false;
            ApplyValidationProfileGate(16000, 74, 158);
            if (ValidationControlsEnabled)
                throw new InvalidDataException("Identity gate opened without @INFO");
            // The wrong @INFO sets the identity flag false, so the next @STATUS confirms legacy
            // and calibration but still leaves the gate shut.
            HandleDeviceLine("@INFO proto=4 build=wrong");
            HandleDeviceLine("@STATUS oil_freq_hz=16000 oil_min=74 oil_max=158 p1_raw=0");
            if (ValidationControlsEnabled)
                throw new InvalidDataException("Wrong firmware accepted");
            // The accepted @INFO re-runs ApplyPostConnectProfileState, which reuses the
            // 16000/74/158 stored by the previous @STATUS.
            HandleDeviceLine("@INFO proto=4 build=2026.12.11-r36-v8-no-response");
            HandleDeviceLine("@STATUS oil_freq_hz=16000 oil_min=74 oil_max=158 p1_raw=0");
            if (!ValidationControlsEnabled)
                throw new InvalidDataException("R36 V2 legacy entry rejected");
            HandleDeviceLine("@FAST guard_rev=2 epoch=1");
            if (ValidationControlsEnabled)
                throw new InvalidDataException("GUARD=2 accepted by legacy validation");
        }

        /// <summary>
        /// Re-evaluates the gate from the stored reported values, exactly as ConnectDevice and the
        /// reset path do.
        /// </summary>
        internal void ReapplyPostConnectFrequencyStateForSelfTest()
        {
            ApplyPostConnectProfileState();
        }

        /// <summary>
        /// A null profile falls back to FirmwareBundle.PumpV2, and the expected frequency and PWM
        /// range are copied once from it. No connection is attempted here; that starts when the
        /// form is first shown.
        /// </summary>
        public DeviceValidationForm(string selectedPort, PumpProfile selectedPumpProfile)
        {
            portName = selectedPort;
            expectedPumpProfile = selectedPumpProfile ?? FirmwareBundle.PumpV2;
            expectedLubricantFrequencyHz = expectedPumpProfile.FrequencyHz;
            expectedLubricantMinimumPwm = expectedPumpProfile.MinimumPwm;
            expectedLubricantMaximumPwm = expectedPumpProfile.MaximumPwm;
            deviceButtons = new Dictionary<string, RoundedButton>(StringComparer.OrdinalIgnoreCase);

            Text = "增强器设备验证";
            // Any failure to load the embedded icon leaves the default icon. The clone is kept
            // because the stream-based icon is disposed with the using block.
            try
            {
                using (Stream icon = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("RensaRen.FirmwareFlasher.AppIcon"))
                {
                    if (icon != null)
                        using (Icon iconImage = new Icon(icon)) Icon = (Icon)iconImage.Clone();
                }
            }
            catch { }
            StartPosition = FormStartPosition.CenterParent;
            // Minimum and maximum are equal and the border is fixed, so the absolute control
            // coordinates below never need to reflow.
            ClientSize = new Size(780, 910);
            MinimumSize = new Size(796, 949);
            MaximumSize = new Size(796, 949);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = WindowBackground;
            ForeColor = TextPrimary;
            Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            AutoScaleMode = AutoScaleMode.Dpi;
            DoubleBuffered = true;

            Panel header = new Panel();
            header.Bounds = new Rectangle(0, 0, 780, 82);
            header.BackColor = Color.FromArgb(13, 17, 21);
            Controls.Add(header);

            Label title = CreateLabel("设备验证", 17.5F, FontStyle.Bold, TextPrimary);
            title.Bounds = new Rectangle(22, 11, 260, 36);
            title.BackColor = header.BackColor;
            header.Controls.Add(title);

            Label subtitle = CreateLabel("每个按钮第一次点击运行，第二次点击只暂停该设备",
                9.2F, FontStyle.Regular, TextSecondary);
            subtitle.Bounds = new Rectangle(24, 50, 500, 22);
            subtitle.BackColor = header.BackColor;
            header.Controls.Add(subtitle);

            Badge portBadge = new Badge();
            portBadge.Bounds = new Rectangle(612, 23, 144, 34);
            portBadge.Text = portName + " · 115200";
            portBadge.FillColor = Color.FromArgb(20, 54, 67);
            portBadge.ForeColor = Cyan;
            portBadge.Font = new Font("Microsoft YaHei UI", 9.0F, FontStyle.Bold);
            header.Controls.Add(portBadge);

            // Each card is a RoundedPanel, and child bounds are relative to the card.
            RoundedPanel connectionCard = CreateCard(new Rectangle(20, 96, 740, 72));
            Controls.Add(connectionCard);
            Label connectionTitle = CreateLabel("设备连接", 10.5F, FontStyle.Bold, TextPrimary);
            connectionTitle.Bounds = new Rectangle(18, 12, 130, 24);
            connectionCard.Controls.Add(connectionTitle);
            connectionState = CreateLabel("正在连接 " + portName + "…", 8.8F,
                FontStyle.Regular, Yellow);
            connectionState.Bounds = new Rectangle(18, 39, 500, 22);
            connectionCard.Controls.Add(connectionState);
            reconnectButton = CreateButton("重新连接", Color.FromArgb(29, 37, 43), TextPrimary);
            reconnectButton.Bounds = new Rectangle(584, 17, 136, 38);
            reconnectButton.Click += ReconnectButtonClick;
            connectionCard.Controls.Add(reconnectButton);

            RoundedPanel telemetryCard = CreateCard(new Rectangle(20, 182, 740, 82));
            Controls.Add(telemetryCard);
            // Each telemetry label holds "title\r\nvalue". HandleDeviceLine later rewrites the
            // whole text in the same two-line form.
            pressureValue = CreateTelemetry(telemetryCard, "气压", "等待数据", 18);
            bottleValue = CreateTelemetry(telemetryCard, "瓶内温度", "等待数据", 250);
            tubeValue = CreateTelemetry(telemetryCard, "管线温度", "等待数据", 482);
            Label lightHint = CreateLabel("IO14 状态灯由固件自动闪烁：常态慢闪，故障快闪",
                8.1F, FontStyle.Regular, Color.FromArgb(104, 119, 130));
            lightHint.Bounds = new Rectangle(18, 57, 620, 18);
            telemetryCard.Controls.Add(lightHint);

            RoundedPanel deviceCard = CreateCard(new Rectangle(20, 278, 740, 450));
            Controls.Add(deviceCard);
            Label devices = CreateLabel("输出设备", 11.0F, FontStyle.Bold, TextPrimary);
            devices.Bounds = new Rectangle(18, 12, 160, 25);
            deviceCard.Controls.Add(devices);
            Label deviceHint = CreateLabel("充气与抽气互斥；达到设备当前限位时验证工具自动暂停充气",
                8.4F, FontStyle.Regular, TextSecondary);
            deviceHint.TextAlign = ContentAlignment.MiddleRight;
            deviceHint.Bounds = new Rectangle(230, 13, 490, 22);
            deviceCard.Controls.Add(deviceHint);

            // Two columns at x=18 and x=371 and rows 88 px apart. The key passed here becomes the
            // button Tag that DeviceButtonClick dispatches on.
            AddDeviceButton(deviceCard, "inflate", "充气气路（阀 1）", 18, 52);
            AddDeviceButton(deviceCard, "vacuum", "抽气气路（阀 2）", 371, 52);
            AddDeviceButton(deviceCard, "lubricant", "蠕动泵", 18, 140);
            AddDeviceButton(deviceCard, "bottle", "瓶内加热", 371, 140);
            AddDeviceButton(deviceCard, "tube", "管线加热", 18, 228);
            AddDeviceButton(deviceCard, "diy", "DIY 口（IO12）", 371, 228);
            Label lubricantTitle = CreateLabel("蠕动泵流量", 9.2F, FontStyle.Bold, TextPrimary);
            lubricantTitle.Bounds = new Rectangle(18, 309, 125, 22);
            deviceCard.Controls.Add(lubricantTitle);
            Label lubricantHint = CreateLabel("运行时拖动即时生效", 8.2F, FontStyle.Regular, TextSecondary);
            lubricantHint.Bounds = new Rectangle(145, 310, 260, 21);
            deviceCard.Controls.Add(lubricantHint);
            lubricantPwmValue = CreateLabel("35%", 9.2F, FontStyle.Bold, Cyan);
            lubricantPwmValue.TextAlign = ContentAlignment.MiddleRight;
            lubricantPwmValue.Bounds = new Rectangle(390, 309, 330, 22);
            deviceCard.Controls.Add(lubricantPwmValue);
            lubricantPwmSlider = new TrackBar();
            lubricantPwmSlider.Bounds = new Rectangle(12, 332, 714, 42);
            // The slider works in percent. UpdateLubricantPwmPresentation converts a percent to a
            // PWM value using the expected profile's range.
            lubricantPwmSlider.Minimum = DeviceValidationCommands.LubricantMinimumPercent;
            lubricantPwmSlider.Maximum = DeviceValidationCommands.LubricantMaximumPercent;
            lubricantPwmSlider.Value = DeviceValidationCommands.LubricantTestPercent;
            lubricantPwmSlider.TickFrequency = 10;
            lubricantPwmSlider.SmallChange = 1;
            lubricantPwmSlider.LargeChange = 5;
            lubricantPwmSlider.BackColor = CardBackground;
            lubricantPwmSlider.Scroll += LubricantPwmSliderScroll;
            // Scroll refreshes the display and resends without logging on every step, while
            // MouseUp writes one log line with the final value.
            lubricantPwmSlider.MouseUp += LubricantPwmSliderMouseUp;
            deviceCard.Controls.Add(lubricantPwmSlider);
            Label lubricantFrequencyTitle = CreateLabel("PWM 载波频率", 9.2F,
                FontStyle.Bold, TextPrimary);
            lubricantFrequencyTitle.Bounds = new Rectangle(18, 388, 125, 24);
            deviceCard.Controls.Add(lubricantFrequencyTitle);
            lubricantFrequencyCombo = new ComboBox();
            lubricantFrequencyCombo.Bounds = new Rectangle(145, 384, 255, 31);
            lubricantFrequencyCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            lubricantFrequencyCombo.FlatStyle = FlatStyle.Flat;
            lubricantFrequencyCombo.BackColor = Color.FromArgb(24, 31, 37);
            lubricantFrequencyCombo.ForeColor = TextPrimary;
            lubricantFrequencyCombo.Font = new Font("Microsoft YaHei UI", 9.0F,
                FontStyle.Regular, GraphicsUnit.Point);
            // The list holds just the expected frequency. SetValidationButtonsEnabled always
            // disables the combo, so it is a read-only display.
            lubricantFrequencyCombo.Items.Add(
                FormatLubricantFrequencyOption(expectedLubricantFrequencyHz));
            lubricantFrequencyCombo.SelectedIndex = 0;
            lubricantFrequencyCombo.SelectedIndexChanged +=
                LubricantFrequencyComboSelectedIndexChanged;
            deviceCard.Controls.Add(lubricantFrequencyCombo);
            lubricantFrequencyActual = CreateLabel("设备实际：等待数据", 8.4F,
                FontStyle.Regular, TextSecondary);
            lubricantFrequencyActual.TextAlign = ContentAlignment.MiddleRight;
            lubricantFrequencyActual.Bounds = new Rectangle(410, 386, 310, 25);
            deviceCard.Controls.Add(lubricantFrequencyActual);
            // For example, a 16000 Hz profile with a 74–158 range gives "16 kHz" and "PWM 74–158"
            // in this hint.
            Label lockHint = CreateLabel(
                "当前刷机泵型锁定 " + FormatFrequencyHz(expectedLubricantFrequencyHz)
                + "；流量 1–100% 对应有效 PWM " + expectedLubricantMinimumPwm + "–"
                + expectedLubricantMaximumPwm,
                8.1F, FontStyle.Regular, Color.FromArgb(104, 119, 130));
            lockHint.Bounds = new Rectangle(18, 420, 702, 20);
            deviceCard.Controls.Add(lockHint);

            pauseAllButton = CreateButton("暂停全部验证输出", Color.FromArgb(67, 48, 22), Yellow);
            pauseAllButton.Bounds = new Rectangle(20, 742, 510, 44);
            pauseAllButton.Font = new Font("Microsoft YaHei UI", 10.0F, FontStyle.Bold);
            pauseAllButton.Click += PauseAllButtonClick;
            Controls.Add(pauseAllButton);

            closeButton = CreateButton("关闭验证", Color.FromArgb(29, 37, 43), TextPrimary);
            closeButton.Bounds = new Rectangle(544, 742, 216, 44);
            closeButton.Font = new Font("Microsoft YaHei UI", 10.0F, FontStyle.Bold);
            // Close raises FormClosing, which cancels while a USB reset is in progress.
            closeButton.Click += delegate { Close(); };
            Controls.Add(closeButton);

            RoundedPanel logCard = CreateCard(new Rectangle(20, 800, 740, 88));
            Controls.Add(logCard);
            logBox = new RichTextBox();
            logBox.Bounds = new Rectangle(14, 12, 712, 64);
            logBox.BackColor = Color.FromArgb(8, 11, 14);
            logBox.ForeColor = Color.FromArgb(176, 191, 202);
            logBox.BorderStyle = BorderStyle.None;
            logBox.Font = new Font("Microsoft YaHei UI", 8.2F, FontStyle.Regular);
            logBox.ReadOnly = true;
            logBox.DetectUrls = false;
            logBox.TabStop = false;
            logCard.Controls.Add(logBox);

            // Each tick asks for status without logging. SendCommand returns false quietly when no
            // port is open.
            statusTimer = new System.Windows.Forms.Timer();
            statusTimer.Interval = 500;
            // Mono's SerialPort never raises DataReceived, so there each tick reads what has arrived.
            bool pollReceive = Type.GetType("Mono.Runtime") != null;
            // The Mono poll passes serialPort as the sender, which satisfies the identity check in
            // SerialDataReceived.
            statusTimer.Tick += delegate
            {
                if (pollReceive && SerialHasInput()) SerialDataReceived(serialPort, null);
                SendCommand("@GET STATUS", false);
            };
            // Drawn once with everything paused and disabled, so nothing can be clicked before the
            // first connection attempt finishes.
            UpdateAllDeviceButtons();
            SetValidationButtonsEnabled(false);
            Shown += DeviceValidationShown;
            FormClosing += DeviceValidationFormClosing;
        }

        /// <summary>
        /// An async void handler; ConnectDevice catches its own connection exceptions, so none
        /// escape here.
        /// </summary>
        private async void DeviceValidationShown(object sender, EventArgs e)
        {
            await ConnectDevice();
        }

        /// <summary>
        /// Closing first bumps the generation, so lines still queued from an older port are
        /// dropped. Identity, guard, calibration and baseline state are cleared before opening,
        /// while validationResetAttempted is kept so the reset path can report a repeated GUARD=2.
        /// </summary>
        private async Task ConnectDevice()
        {
            CloseSerial();
            reconnectButton.Text = "重新连接";
            validationIdentityVerified = false;
            validationLegacyConfirmed = false;
            validationGuard2Blocked = false;
            validationOutputsPrepared = false;
            connectionState.Text = "正在连接 " + portName + "…";
            connectionState.ForeColor = Yellow;
            reconnectButton.Enabled = false;
            SetValidationButtonsEnabled(false);
            reportedLubricantPwm = string.Empty;
            reportedLubricantFrequencyHz = string.Empty;
            reportedLubricantMinimumPwm = string.Empty;
            reportedLubricantMaximumPwm = string.Empty;
            validationFrequencyVerified = false;
            validationFrequencyMismatchReported = false;
            UpdateLubricantPwmPresentation();
            AppendLog("打开串口 " + portName + "，波特率 115200");

            try
            {
                // 8N1 with ASCII text and '\n' line endings, matching the splitting in
                // SerialDataReceived. DTR and RTS are held low before Open.
                SerialPort port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
                port.NewLine = "\n";
                port.Encoding = Encoding.ASCII;
                port.ReadTimeout = 300;
                port.WriteTimeout = 800;
                port.DtrEnable = false;
                port.RtsEnable = false;
                // Stored before Open, so if Open throws, CloseSerial in the catch still disposes
                // this instance.
                serialPort = port;
                port.Open();
                // Stale bytes are discarded before DataReceived is attached, so no leftovers from
                // an earlier session reach the line parser.
                port.DiscardInBuffer();
                port.DataReceived += SerialDataReceived;

                // 打开 USB CDC 可能复位板端；先等稳定，再只查询状态，避免用户操作被串口启动噪声阻断。
                await Task.Delay(700);
                // The form may have closed during the 700 ms wait; the port opened above is
                // released without sending anything.
                if (closing || IsDisposed)
                {
                    CloseSerial();
                    return;
                }

                // @HELLO and @GET STATUS are the only commands ValidationWriteAllowed lets through
                // while guard-blocked or resetting, so this handshake works in every state.
                ResetOutputStates();
                SendCommand("@HELLO", false);
                SendCommand("@GET STATUS", false);
                reconnectButton.Enabled = true;
                statusTimer.Start();
                // The reported values were cleared above, so this usually shows the waiting
                // message until @INFO and @STATUS arrive. If a GUARD=2 line arrived during the
                // delay, it shows the recovery message instead.
                ApplyPostConnectProfileState();
            }
            catch (Exception exception)
            {
                CloseSerial();
                connectionState.Text = "连接未完成：" + exception.Message;
                connectionState.ForeColor = Red;
                reconnectButton.Enabled = true;
                SetValidationButtonsEnabled(false);
                AppendLog("连接提示：" + exception.Message);
            }
        }

        /// <summary>
        /// Ignored while a reset runs. With GUARD=2, a verified identity and an open port, the same
        /// button triggers the USB reset. Otherwise it pauses outputs on the current port and
        /// reconnects from scratch, forgetting any earlier reset attempt.
        /// </summary>
        private async void ReconnectButtonClick(object sender, EventArgs e)
        {
            if (validationResetInProgress)
                return;
            if (validationGuard2Blocked && validationIdentityVerified && SerialIsOpen())
            {
                await ResetIntoVerification();
                return;
            }
            validationResetAttempted = false;
            PauseAllOutputs(true);
            await ConnectDevice();
        }

        /// <summary>
        /// All five conditions must hold; ResetIntoVerification checks them again because the state
        /// can change between the click and the await.
        /// </summary>
        private bool CanResetForVerification()
        {
            return validationIdentityVerified && validationGuard2Blocked
                   && !validationResetInProgress && !closing && SerialIsOpen();
        }

        /// <summary>
        /// Holds validationResetInProgress for the whole sequence, so FormClosing cancels and
        /// SendCommand allows only the handshake, even inside the nested ConnectDevice. The finally
        /// block clears it and re-runs the gate, which can then open the buttons.
        /// </summary>
        private async Task ResetIntoVerification()
        {
            if (!CanResetForVerification())
            {
                AppendLog("先确认串口及当前固件身份，再切换验证模式。");
                return;
            }
            validationResetInProgress = true;
            try
            {
                validationResetAttempted = true;
                // Both reconnect and close are disabled for the duration of the reset; the finally
                // block turns them back on.
                reconnectButton.Enabled = closeButton.Enabled = false;
                SetValidationButtonsEnabled(false);
                // The main port must be closed before ResetDeviceOverUsb can open the same port
                // name again.
                CloseSerial();
                ResetOutputStates();
                UpdateAllDeviceButtons();
                connectionState.Text = "正在通过 USB 重启设备并核验；已保存的零点保留";
                connectionState.ForeColor = Yellow;
                AppendLog("用户请求重启进入验证：停止当前输出，不擦除固件或已保存零点。");
                // The pin toggling and its sleeps run on a worker thread so the UI stays
                // responsive; ConnectDevice then resumes on the UI thread.
                await Task.Run(ResetDeviceOverUsb);
                await ConnectDevice();
            }
            catch (Exception exception)
            {
                try { CloseSerial(); }
                catch (Exception closeException)
                { AppendLog("串口释放提示：" + closeException.Message); }
                connectionState.Text = "USB 复位未完成：" + exception.Message;
                connectionState.ForeColor = Red;
                AppendLog("复位未确认，验证输出保持关闭：" + exception.Message);
            }
            finally
            {
                validationResetInProgress = false;
                closeButton.Enabled = reconnectButton.Enabled = true;
                if (SerialIsOpen()) ApplyPostConnectProfileState();
            }
        }

        /// <summary>
        /// Opens a separate, short-lived port with both lines low and gives UsbVerificationReset
        /// setters for DTR and RTS plus a blocking sleep. The using block releases the port
        /// afterwards.
        /// </summary>
        private void ResetDeviceOverUsb()
        {
            using (SerialPort resetPort = new SerialPort(portName, 115200))
            {
                resetPort.DtrEnable = false;
                resetPort.RtsEnable = false;
                resetPort.Open();
                UsbVerificationReset.Run(
                    value => resetPort.DtrEnable = value,
                    value => resetPort.RtsEnable = value,
                    milliseconds => Thread.Sleep(milliseconds));
            }
        }

        /// <summary>
        /// A second call with the same key would replace the dictionary entry but leave the older
        /// button on screen.
        /// </summary>
        private void AddDeviceButton(Control parent, string key, string title, int x, int y)
        {
            RoundedButton button = CreateButton(title, Color.FromArgb(27, 35, 41), TextSecondary);
            button.Bounds = new Rectangle(x, y, 335, 72);
            button.Font = new Font("Microsoft YaHei UI", 10.0F, FontStyle.Bold);
            button.Tag = key;
            button.Click += DeviceButtonClick;
            deviceButtons[key] = button;
            parent.Controls.Add(button);
        }

        /// <summary>
        /// Toggles one output and sends the matching command. Inflate and vacuum share a single
        /// motion command that also carries the pump flag and slider value, while heaters and DIY
        /// have their own commands.
        /// </summary>
        private void DeviceButtonClick(object sender, EventArgs e)
        {
            // These are the same conditions the gate checks, so a click delivered while the state
            // is changing has no effect.
            if (!validationIdentityVerified || !validationLegacyConfirmed
                || validationGuard2Blocked || !validationFrequencyVerified)
                return;
            // The baseline (STOP, heaters off, DIY off, RESUME) goes out on the first accepted
            // click after connecting or pausing all. ConnectDevice and PauseAllOutputs clear the flag.
            if (!validationOutputsPrepared)
            {
                // 打开串口或切换验证模式后先强制进入空输出基线，避免残留的
                // 上一轮外设输出被误当成本次验证动作。
                SendCommand("@STOP", false); SendCommand(DeviceValidationCommands.Heat(false, false), false);
                SendCommand(DeviceValidationCommands.Diy(false), false); SendCommand("@RESUME", false);
                validationOutputsPrepared = true;
            }
            RoundedButton button = sender as RoundedButton;
            string key = button == null ? null : button.Tag as string;
            if (string.IsNullOrEmpty(key) || !SerialIsOpen())
                return;

            // Turning one valve on forces the other off, but turning it off leaves the other
            // alone. For example, with inflate running, a vacuum click sets vacuum true and
            // inflate false, and one motion command carries both.
            if (string.Equals(key, "inflate", StringComparison.OrdinalIgnoreCase))
            {
                inflateActive = !inflateActive;
                if (inflateActive)
                    vacuumActive = false;
                ApplyMotionOutputs();
            }
            else if (string.Equals(key, "vacuum", StringComparison.OrdinalIgnoreCase))
            {
                vacuumActive = !vacuumActive;
                if (vacuumActive)
                    inflateActive = false;
                ApplyMotionOutputs();
            }
            else if (string.Equals(key, "lubricant", StringComparison.OrdinalIgnoreCase))
            {
                lubricantActive = !lubricantActive;
                ApplyMotionOutputs();
            }
            else if (string.Equals(key, "bottle", StringComparison.OrdinalIgnoreCase))
            {
                bottleHeatActive = !bottleHeatActive;
                ApplyHeatOutputs();
            }
            else if (string.Equals(key, "tube", StringComparison.OrdinalIgnoreCase))
            {
                tubeHeatActive = !tubeHeatActive;
                ApplyHeatOutputs();
            }
            else if (string.Equals(key, "diy", StringComparison.OrdinalIgnoreCase))
            {
                diyActive = !diyActive;
                SendCommand(DeviceValidationCommands.Diy(diyActive), true);
            }

            UpdateAllDeviceButtons();
        }

        /// <summary>
        /// Resends only while the pump is running, without logging, so dragging does not flood the
        /// log.
        /// </summary>
        private void LubricantPwmSliderScroll(object sender, EventArgs e)
        {
            UpdateLubricantPwmPresentation();
            if (lubricantActive && SerialIsOpen())
                ApplyMotionOutputs(false);
        }

        private void LubricantPwmSliderMouseUp(object sender, MouseEventArgs e)
        {
            AppendLog("蠕动泵流量已设为 " + lubricantPwmSlider.Value + "%");
        }

        private void LubricantFrequencyComboSelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateLubricantPwmPresentation();
        }

        /// <summary>
        /// Always returns the profile frequency. The combo selection is never read.
        /// </summary>
        private int SelectedLubricantFrequencyHz()
        {
            // 泵型由刷机页面传入；验证页不提供可变频率。
            return expectedLubricantFrequencyHz;
        }

        /// <summary>
        /// Only 5000 and 16000 get pump-generation labels; any other value falls back to the plain
        /// formatting.
        /// </summary>
        private static string FormatLubricantFrequencyOption(int frequencyHz)
        {
            if (frequencyHz == 5000)
                return "5 kHz · V1 旧款泵";
            if (frequencyHz == 16000)
                return "16 kHz · V2 新款泵";
            return FormatFrequencyHz(frequencyHz);
        }

        /// <summary>
        /// Whole kilohertz values print as kHz, anything else as Hz. For example, 16000 gives "16
        /// kHz", 5500 gives "5500 Hz", and 0 gives "0 Hz".
        /// </summary>
        private static string FormatFrequencyHz(int frequencyHz)
        {
            if (frequencyHz > 0 && frequencyHz % 1000 == 0)
                return (frequencyHz / 1000).ToString(CultureInfo.InvariantCulture) + " kHz";
            return frequencyHz.ToString(CultureInfo.InvariantCulture) + " Hz";
        }

        /// <summary>
        /// An empty or non-numeric reported value, which is the state after a reconnect, shows the
        /// waiting text.
        /// </summary>
        private static string FormatFrequencyStatus(string rawFrequencyHz)
        {
            int frequencyHz;
            if (!int.TryParse(rawFrequencyHz, out frequencyHz))
                return "等待数据";
            return FormatFrequencyHz(frequencyHz);
        }

        private void ApplyMotionOutputs()
        {
            ApplyMotionOutputs(true);
        }

        /// <summary>
        /// Sends the complete motion state each time, so one command always reflects all three
        /// motion flags together.
        /// </summary>
        private void ApplyMotionOutputs(bool writeLog)
        {
            SendCommand(DeviceValidationCommands.Motion(
                inflateActive, vacuumActive, lubricantActive, lubricantPwmSlider.Value,
                expectedPumpProfile), writeLog);
        }

        private void ApplyHeatOutputs()
        {
            SendCommand(DeviceValidationCommands.Heat(bottleHeatActive, tubeHeatActive), true);
        }

        private void PauseAllButtonClick(object sender, EventArgs e)
        {
            PauseAllOutputs(true);
        }

        /// <summary>
        /// The flags are cleared first, so the UI shows everything paused even if nothing is sent.
        /// validationOutputsPrepared is cleared only when the off commands were attempted, so the
        /// next accepted click resends the baseline.
        /// </summary>
        private void PauseAllOutputs(bool writeLog)
        {
            ResetOutputStates();
            // GUARD=2 只读或复位期间只刷新界面状态，不向设备发送任何旧协议输出命令。
            if (validationGuard2Blocked || validationResetInProgress)
            {
                UpdateAllDeviceButtons();
                if (writeLog) AppendLog("GUARD=2只读，未发送旧协议验证输出。");
                return;
            }
            if (SerialIsOpen())
            {
                // The order is motion off, heat off, DIY off, then @STOP. SendCommand may still
                // refuse or fail each one without stopping the rest.
                SendCommand(DeviceValidationCommands.Motion(false, false, false), false);
                SendCommand(DeviceValidationCommands.Heat(false, false), false);
                SendCommand(DeviceValidationCommands.Diy(false), false);
                SendCommand("@STOP", false);
                validationOutputsPrepared = false;
            }
            UpdateAllDeviceButtons();
            if (writeLog)
                AppendLog("全部验证输出已暂停");
        }

        /// <summary>
        /// Changes local state only; callers decide whether to send commands and redraw.
        /// </summary>
        private void ResetOutputStates()
        {
            inflateActive = false;
            vacuumActive = false;
            lubricantActive = false;
            bottleHeatActive = false;
            tubeHeatActive = false;
            diyActive = false;
        }

        /// <summary>
        /// The pump button is redrawn inside UpdateLubricantPwmPresentation because its caption
        /// includes the slider percentage.
        /// </summary>
        private void UpdateAllDeviceButtons()
        {
            UpdateDeviceButton("inflate", "充气气路（阀 1）", inflateActive);
            UpdateDeviceButton("vacuum", "抽气气路（阀 2）", vacuumActive);
            UpdateDeviceButton("bottle", "瓶内加热", bottleHeatActive);
            UpdateDeviceButton("tube", "管线加热", tubeHeatActive);
            UpdateDeviceButton("diy", "DIY 口（IO12）", diyActive);
            UpdateLubricantPwmPresentation();
        }

        /// <summary>
        /// Shows three values: the slider percent, the PWM that percent maps to within the expected
        /// range, and the last "oil" value the device reported (or "--"). The actual frequency and
        /// range shown come from the device, not the profile.
        /// </summary>
        private void UpdateLubricantPwmPresentation()
        {
            int outputPwm = DeviceValidationCommands.LubricantPercentToPwm(
                lubricantPwmSlider.Value, expectedLubricantMinimumPwm,
                expectedLubricantMaximumPwm);
            lubricantPwmValue.Text = lubricantPwmSlider.Value + "% · 指令 " + outputPwm
                + " · 实际 " + (string.IsNullOrEmpty(reportedLubricantPwm) ? "--" : reportedLubricantPwm);
            lubricantPwmValue.ForeColor = lubricantActive ? Green : Cyan;
            lubricantFrequencyActual.Text = "设备实际："
                + FormatFrequencyStatus(reportedLubricantFrequencyHz) + " · PWM "
                + (string.IsNullOrEmpty(reportedLubricantMinimumPwm) ? "--" : reportedLubricantMinimumPwm)
                + "–" + (string.IsNullOrEmpty(reportedLubricantMaximumPwm)
                ? "--" : reportedLubricantMaximumPwm);
            lubricantFrequencyActual.ForeColor = lubricantActive ? Green : TextSecondary;
            UpdateDeviceButton("lubricant", "蠕动泵（流量 " + lubricantPwmSlider.Value + "%）",
                               lubricantActive);
        }

        /// <summary>
        /// An unknown key does nothing. While guard-blocked or resetting, every button shows the
        /// read-only caption regardless of its active flag.
        /// </summary>
        private void UpdateDeviceButton(string key, string title, bool active)
        {
            RoundedButton button;
            if (!deviceButtons.TryGetValue(key, out button))
                return;
            if (validationGuard2Blocked || validationResetInProgress)
            {
                button.Text = title + "\r\n只读 · 重启后验证";
                button.BackColor = Color.FromArgb(27, 35, 41);
                button.ForeColor = TextSecondary;
                return;
            }
            button.Text = title + "\r\n" + (active ? "运行中 · 点击暂停" : "已暂停 · 点击运行");
            button.BackColor = active ? Color.FromArgb(18, 78, 63) : Color.FromArgb(27, 35, 41);
            button.ForeColor = active ? Green : TextSecondary;
        }

        /// <summary>
        /// The requested value is ANDed with identity, legacy confirmation, no guard and no reset,
        /// so passing true cannot unlock anything early. The calibration match is left to the
        /// callers; ApplyValidationProfileGate is the only caller that passes true.
        /// </summary>
        private void SetValidationButtonsEnabled(bool enabled)
        {
            enabled = enabled && validationIdentityVerified && validationLegacyConfirmed
                      && !validationGuard2Blocked && !validationResetInProgress;
            foreach (RoundedButton button in deviceButtons.Values)
                button.Enabled = enabled;
            lubricantPwmSlider.Enabled = enabled;
            // The frequency combo stays disabled in every state.
            lubricantFrequencyCombo.Enabled = false;
            pauseAllButton.Enabled = enabled;
            // 只读时该按钮用于重新核验 @INFO 或重启进入验证，不发送旧协议输出命令。
            reconnectButton.Text = validationGuard2Blocked
                ? (validationIdentityVerified ? "重启进入验证" : "重试连接")
                : "重新连接";
            UpdateAllDeviceButtons();
        }

        private void ApplyPostConnectProfileState()
        {
            if (validationGuard2Blocked)
            {
                validationFrequencyVerified = false;
                SetValidationButtonsEnabled(false);
                connectionState.Text = GuardRecoveryMessage;
                connectionState.ForeColor = Yellow;
                return;
            }
            int frequencyHz;
            int minimumPwm;
            int maximumPwm;
            if (int.TryParse(reportedLubricantFrequencyHz, out frequencyHz)
                && int.TryParse(reportedLubricantMinimumPwm, out minimumPwm)
                && int.TryParse(reportedLubricantMaximumPwm, out maximumPwm))
            {
                ApplyValidationProfileGate(frequencyHz, minimumPwm, maximumPwm);
                return;
            }

            validationFrequencyVerified = false;
            connectionState.Text = "已连接 " + portName + "，正在核对泵型频率与 PWM 标定";
            connectionState.ForeColor = Yellow;
            SetValidationButtonsEnabled(false);
            AppendLog("设备已连接；等待 oil_freq_hz=" + expectedLubricantFrequencyHz
                      + " oil_min=" + expectedLubricantMinimumPwm
                      + " oil_max=" + expectedLubricantMaximumPwm
                      + " 后开放验证按钮");
        }

        private void ApplyValidationProfileGate(
            int actualFrequencyHz, int actualMinimumPwm, int actualMaximumPwm)
        {
            // Without an accepted identity and legacy confirmation, the calibration values alone
            // never open the controls.
            if (!validationIdentityVerified || !validationLegacyConfirmed
                || validationGuard2Blocked)
            {
                validationFrequencyVerified = false;
                SetValidationButtonsEnabled(false);
                connectionState.Text = validationGuard2Blocked
                    ? GuardRecoveryMessage
                    : "正在核对 R36 固件身份与旧协议验证入口";
                connectionState.ForeColor = Yellow;
                return;
            }
            if (actualFrequencyHz == expectedLubricantFrequencyHz
                && actualMinimumPwm == expectedLubricantMinimumPwm
                && actualMaximumPwm == expectedLubricantMaximumPwm)
            {
                // Logs only on the change from unverified to verified; later matching polls only
                // refresh the status text and controls.
                bool firstVerification = !validationFrequencyVerified;
                validationFrequencyVerified = true;
                validationFrequencyMismatchReported = false;
                connectionState.Text = "已连接 " + portName + "，泵型标定已确认："
                    + FormatFrequencyHz(actualFrequencyHz)
                    + " / PWM " + actualMinimumPwm + "–" + actualMaximumPwm;
                connectionState.ForeColor = Green;
                SetValidationButtonsEnabled(true);
                if (firstVerification)
                {
                    AppendLog("泵型标定验证通过：" + actualFrequencyHz + "/"
                              + actualMinimumPwm + "/" + actualMaximumPwm);
                }
                return;
            }

            validationFrequencyVerified = false;
            SetValidationButtonsEnabled(false);
            connectionState.Text = "泵型标定不一致：设备 "
                + FormatFrequencyHz(actualFrequencyHz) + " / PWM " + actualMinimumPwm
                + "–" + actualMaximumPwm + "，期望 "
                + FormatFrequencyHz(expectedLubricantFrequencyHz)
                + " / PWM " + expectedLubricantMinimumPwm + "–"
                + expectedLubricantMaximumPwm;
            connectionState.ForeColor = Red;
            // The flag is cleared by a later match or by ConnectDevice, so each run of mismatches
            // is logged once.
            if (!validationFrequencyMismatchReported)
            {
                validationFrequencyMismatchReported = true;
                AppendLog("泵型标定校验失败：设备 " + actualFrequencyHz + "/"
                          + actualMinimumPwm + "/" + actualMaximumPwm + "，期望 "
                          + expectedLubricantFrequencyHz + "/"
                          + expectedLubricantMinimumPwm + "/"
                          + expectedLubricantMaximumPwm
                          + "；返回刷机页选择对应泵型并重新刷写");
            }
        }

        /// <summary>
        /// Uses exact ordinal comparison, so only these two literal strings pass while blocked; any
        /// other spacing or casing is refused.
        /// </summary>
        private bool ValidationWriteAllowed(string command)
        {
            // 只读或复位期间只允许握手和状态查询；其余验证命令都在
            // SendCommand 统一入口拒绝。
            return (!validationGuard2Blocked && !validationResetInProgress)
                   || command == "@HELLO" || command == "@GET STATUS";
        }

        /// <summary>
        /// Returns false if the command is refused, no port is open, or the write fails. Callers
        /// ignore the result. The generation is captured before writing, so a failure reported
        /// after the port was replaced is ignored by HandleFailureForConnection.
        /// </summary>
        private bool SendCommand(string command, bool writeLog)
        {
            if (!ValidationWriteAllowed(command)) return false;
            int generation = validationConnectionGeneration;
            try
            {
                lock (serialSync)
                {
                    if (serialPort == null || !serialPort.IsOpen)
                        return false;
                    // The '\n' terminator matches the port's NewLine setting; the write happens
                    // under the same lock CloseSerial uses to detach the port.
                    serialPort.Write(command + "\n");
                }
                if (writeLog)
                    AppendLog("发送：" + command);
                return true;
            }
            catch (Exception exception)
            {
                // A failed write is reported to the UI thread, where it closes the connection.
                // BeginInvoke errors during teardown are swallowed.
                if (!closing && IsHandleCreated && !IsDisposed)
                {
                    try { BeginInvoke(new Action<string, int>(
                            HandleFailureForConnection), exception.Message, generation); }
                    catch { }
                }
                return false;
            }
        }

        private bool SerialIsOpen()
        {
            lock (serialSync) { return serialPort != null && serialPort.IsOpen; }
        }

        /// <summary>
        /// True when the open port has bytes to read; under Mono, ReadExisting waits for a byte
        /// when nothing has arrived. A failed query also returns true, so the read reports it.
        /// </summary>
        private bool SerialHasInput()
        {
            lock (serialSync)
            {
                // BytesToRead is queried under the same lock that protects replacement of the
                // port.
                try { return serialPort != null && serialPort.IsOpen && serialPort.BytesToRead > 0; }
                catch (IOException) { return true; }
            }
        }

        /// <summary>
        /// Runs on the SerialPort event thread, or on the UI thread when polled under Mono. The
        /// read happens under serialSync, lines are cut under receiveSync, and each complete line
        /// is posted to the UI thread with the generation taken at read time.
        /// </summary>
        private void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string chunk;
            // Captured early so a read failure before the locked re-capture still carries a
            // generation.
            int generation = validationConnectionGeneration;
            try
            {
                lock (serialSync)
                {
                    if (serialPort == null || !serialPort.IsOpen) return;
                    // Late SerialPort events from a closed or replaced port
                    // are ignored by object identity.
                    if (!ReferenceEquals(sender, serialPort)) return;
                    generation = validationConnectionGeneration;
                    chunk = serialPort.ReadExisting();
                }
            }
            catch (Exception exception)
            {
                if (!closing && IsHandleCreated) BeginInvoke(
                    new Action<string, int>(HandleFailureForConnection),
                    exception.Message, generation);
                return;
            }
            if (string.IsNullOrEmpty(chunk)) return;

            List<string> lines = new List<string>();
            string pending;
            lock (receiveSync)
            {
                // If CloseSerial ran between the read and this point, the chunk belongs to a dead
                // connection and is not added to the cleared buffer.
                if (generation != validationConnectionGeneration) return;
                receiveBuffer.Append(chunk);
                pending = receiveBuffer.ToString();
                int newlineIndex;
                // For example, a buffered "@ST" plus the chunk "ATUS p1_raw=5\r\n@IN" yields the
                // line "@STATUS p1_raw=5" and keeps "@IN" for the next chunk. Lines that are blank
                // after trimming are dropped.
                while ((newlineIndex = pending.IndexOf('\n')) >= 0)
                {
                    string line = pending.Substring(0, newlineIndex).Trim('\r', '\n', ' ');
                    pending = pending.Substring(newlineIndex + 1);
                    if (!string.IsNullOrEmpty(line))
                        lines.Add(line);
                }
                receiveBuffer.Clear();
                receiveBuffer.Append(pending);
            }
            // Each line is queued with its own BeginInvoke, so the UI thread handles them in
            // arrival order.
            foreach (string line in lines)
            {
                if (!closing && IsHandleCreated)
                {
                    try { BeginInvoke(new Action<string, int>(HandleLineForConnection), line, generation); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Drops lines captured under an earlier connection generation.
        /// </summary>
        private void HandleLineForConnection(string line, int generation)
        {
            if (generation == validationConnectionGeneration) HandleDeviceLine(line);
        }

        /// <summary>
        /// Drops failures from a port that has already been replaced.
        /// </summary>
        private void HandleFailureForConnection(string message, int generation)
        {
            if (generation == validationConnectionGeneration) HandleSerialFailure(message);
        }

        private void HandleDeviceLine(string line)
        {
            if (closing || IsDisposed)
                return;

            // Any @FAST line, or a @STATUS line with guard_rev=2, blocks outputs immediately and
            // clears all command flags locally; no off commands are sent because SendCommand would
            // refuse them.
            if (line.StartsWith("@FAST", StringComparison.OrdinalIgnoreCase)
                || (ReadStatusField(line, "guard_rev") == "2"
                    && line.StartsWith("@STATUS", StringComparison.OrdinalIgnoreCase)))
            {
                validationGuard2Blocked = true;
                validationFrequencyVerified = false;
                SetValidationButtonsEnabled(false);
                ResetOutputStates();
                UpdateAllDeviceButtons();
                connectionState.Text = GuardRecoveryMessage;
                connectionState.ForeColor = Yellow;
            }

            // The identity is accepted only for proto=4 with the exact expected build string, and
            // any later @INFO re-judges it. Its result is applied through
            // ApplyPostConnectProfileState straight away.
            if (line.StartsWith("@INFO", StringComparison.OrdinalIgnoreCase))
            {
                validationIdentityVerified = ReadStatusField(line, "build")
                    == "2026.12.11-r36-v8-no-response"
                    && ReadStatusField(line, "proto") == "4";
                ApplyPostConnectProfileState();
            }
            if (line.StartsWith("@STATUS", StringComparison.OrdinalIgnoreCase))
                validationLegacyConfirmed = ReadStatusField(line, "guard_rev") != "2";

            // Only @ERR and @INFO lines are logged; any other non-status line is ignored.
            if (!line.StartsWith("@STATUS", StringComparison.OrdinalIgnoreCase)
                && !line.StartsWith("@FAST", StringComparison.OrdinalIgnoreCase))
            {
                // INFO/ERR 固件拒绝和身份状态必须可见，不能只依赖按钮变灰。
                if (line.StartsWith("@ERR", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("@INFO", StringComparison.OrdinalIgnoreCase))
                    AppendLog("设备：" + line);
                return;
            }

            // A missing key yields an empty string, which FormatReading shows as waiting data.
            string rawPressure = ReadStatusField(line, "p1_raw");
            string bottleTemperature = ReadStatusField(line, "tb");
            string tubeTemperature = ReadStatusField(line, "tt");
            string bottleError = ReadStatusField(line, "b_err");
            string tubeError = ReadStatusField(line, "t_err");
            string pressureError = ReadStatusField(line, "p_err");
            // The pressure error is read from p_err, falling back to p_fault if p_err is missing.
            if (string.IsNullOrEmpty(pressureError))
                pressureError = ReadStatusField(line, "p_fault");
            string rawPressureLimit = ReadStatusField(line, "p_limit_raw");
            // The reported "oil" value is replaced on every status, so a status without it shows
            // "--".
            reportedLubricantPwm = ReadStatusField(line, "oil");
            string oilFrequency = ReadStatusField(line, "oil_freq_hz");
            // The calibration fields keep their last non-empty value, so a status that omits them
            // leaves the earlier values in place.
            if (!string.IsNullOrEmpty(oilFrequency))
                reportedLubricantFrequencyHz = oilFrequency;
            string oilMinimum = ReadStatusField(line, "oil_min");
            if (!string.IsNullOrEmpty(oilMinimum))
                reportedLubricantMinimumPwm = oilMinimum;
            string oilMaximum = ReadStatusField(line, "oil_max");
            if (!string.IsNullOrEmpty(oilMaximum))
                reportedLubricantMaximumPwm = oilMaximum;
            int actualFrequencyHz;
            int actualMinimumPwm;
            int actualMaximumPwm;
            if (int.TryParse(reportedLubricantFrequencyHz, out actualFrequencyHz)
                && int.TryParse(reportedLubricantMinimumPwm, out actualMinimumPwm)
                && int.TryParse(reportedLubricantMaximumPwm, out actualMaximumPwm))
                ApplyValidationProfileGate(actualFrequencyHz, actualMinimumPwm, actualMaximumPwm);
            // Out-of-range or unparsable limits are ignored. For example, p_limit_raw=2000 keeps
            // the previous limit.
            int parsedLimit;
            if (int.TryParse(rawPressureLimit, out parsedLimit)
                && parsedLimit >= 300 && parsedLimit <= 1500)
                reportedPressureLimitRaw = parsedLimit;

            pressureValue.Text = "气压\r\n" + FormatReading(rawPressure, " ADC", pressureError);
            bottleValue.Text = "瓶内温度\r\n" + FormatReading(bottleTemperature, "℃", bottleError);
            tubeValue.Text = "管线温度\r\n" + FormatReading(tubeTemperature, "℃", tubeError);
            UpdateLubricantPwmPresentation();

            // For example, with a limit of 1200, a reading of p1_raw=1210 while inflating clears
            // the inflate flag, sends one motion command that keeps vacuum and the pump as they
            // were, and logs the event.
            int currentPressure;
            if (inflateActive && int.TryParse(rawPressure, out currentPressure)
                && currentPressure >= reportedPressureLimitRaw)
            {
                inflateActive = false;
                ApplyMotionOutputs();
                UpdateAllDeviceButtons();
                AppendLog("气压达到 " + currentPressure + " ADC（当前限位 "
                    + reportedPressureLimitRaw + " ADC），充气验证已自动暂停");
            }

            // A heater is switched off on any error value other than empty or "0". Both heaters go
            // out in a single heat command after both checks.
            bool heatStateChanged = false;
            if (bottleHeatActive && HasStatusError(bottleError))
            {
                bottleHeatActive = false;
                heatStateChanged = true;
                AppendLog("瓶内测温异常，瓶内加热验证已暂停：" + bottleError);
            }
            if (tubeHeatActive && HasStatusError(tubeError))
            {
                tubeHeatActive = false;
                heatStateChanged = true;
                AppendLog("管线测温异常，管线加热验证已暂停：" + tubeError);
            }
            if (heatStateChanged)
            {
                ApplyHeatOutputs();
                UpdateAllDeviceButtons();
            }
        }

        internal static string ReadStatusField(string line, string key)
        {
            Match match = Regex.Match(
                line,
                @"(?:^|\s)" + Regex.Escape(key) + @"=([^\s]+)",
                RegexOptions.IgnoreCase);
            if (!match.Success)
                return string.Empty;
            return match.Groups[1].Value;
        }

        /// <summary>
        /// An error takes priority over the value. Empty or "nan" shows as waiting. Celsius values
        /// are rounded to whole degrees ("24.6" becomes "25℃"), while pressure is shown as the raw
        /// string followed by " ADC".
        /// </summary>
        private static string FormatReading(string value, string suffix, string error)
        {
            if (!string.IsNullOrEmpty(error)
                && !string.Equals(error, "0", StringComparison.OrdinalIgnoreCase))
                return "异常 · " + error;
            if (string.IsNullOrEmpty(value)
                || string.Equals(value, "nan", StringComparison.OrdinalIgnoreCase))
                return "等待数据";
            double number;
            if (string.Equals(suffix, "℃", StringComparison.Ordinal)
                && double.TryParse(value, NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out number))
                return Math.Round(number).ToString("0", CultureInfo.InvariantCulture) + suffix;
            return value + suffix;
        }

        /// <summary>
        /// Treats any non-empty value except "0" as a fault, the same test FormatReading uses.
        /// </summary>
        private static bool HasStatusError(string value)
        {
            return !string.IsNullOrEmpty(value)
                && !string.Equals(value, "0", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tears down the port and blocks outputs, and clears the reported calibration strings so
        /// the next connection has to pass the gate again. The identity and guard flags are left
        /// for ConnectDevice to reset.
        /// </summary>
        private void HandleSerialFailure(string message)
        {
            if (closing)
                return;
            CloseSerial();
            statusTimer.Stop();
            connectionState.Text = "串口连接中断：" + message;
            connectionState.ForeColor = Red;
            reconnectButton.Enabled = true;
            SetValidationButtonsEnabled(false);
            ResetOutputStates();
            reportedLubricantPwm = string.Empty;
            reportedLubricantFrequencyHz = string.Empty;
            reportedLubricantMinimumPwm = string.Empty;
            reportedLubricantMaximumPwm = string.Empty;
            UpdateAllDeviceButtons();
            AppendLog("串口连接中断：" + message);
        }

        /// <summary>
        /// Closing is refused during a USB reset. Otherwise the closing flag is set before the
        /// pause, so write failures during shutdown are not posted to a form that is going away.
        /// </summary>
        private void DeviceValidationFormClosing(object sender, FormClosingEventArgs e)
        {
            if (validationResetInProgress) { e.Cancel = true; return; }
            closing = true;
            statusTimer.Stop();
            // Sends the off sequence while the port is still open, unless GUARD=2 blocks writes.
            PauseAllOutputs(false);
            CloseSerial();
        }

        /// <summary>
        /// Even with no port, it stops the timer, bumps the generation and clears the partial-line
        /// buffer. With a port, it unhooks the handler and closes it, ignoring errors, then
        /// disposes it in finally and logs any dispose error.
        /// </summary>
        private void CloseSerial()
        {
            statusTimer.Stop();
            SerialPort port;
            lock (serialSync)
            {
                // The generation bump and the detach happen in one lock, so any read or write that
                // takes serialPort afterwards sees null.
                validationConnectionGeneration++;
                port = serialPort;
                serialPort = null;
            }
            lock (receiveSync) { receiveBuffer.Clear(); }
            if (port == null)
                return;
            try
            {
                try
                {
                    port.DataReceived -= SerialDataReceived;
                    if (port.IsOpen)
                        port.Close();
                }
                catch
                { }
            }
            finally
            {
                try { port.Dispose(); }
                catch (Exception exception)
                { AppendLog("串口释放提示：" + exception.Message); }
            }
        }

        /// <summary>
        /// Calls from background threads are re-posted to the UI thread. Once the box passes 30000
        /// characters, the first 8000 are cut, so the text stays bounded.
        /// </summary>
        private void AppendLog(string line)
        {
            if (logBox == null || logBox.IsDisposed)
                return;
            if (logBox.InvokeRequired)
            {
                logBox.BeginInvoke(new Action<string>(AppendLog), line);
                return;
            }
            if (logBox.TextLength > 30000)
            {
                logBox.Select(0, 8000);
                logBox.SelectedText = string.Empty;
            }
            logBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line + Environment.NewLine);
            logBox.SelectionStart = logBox.TextLength;
            logBox.ScrollToCaret();
        }

        /// <summary>
        /// Fixed 210×46 labels placed at a caller-chosen x on the card.
        /// </summary>
        private static Label CreateTelemetry(Control parent, string title, string value, int x)
        {
            Label label = CreateLabel(title + "\r\n" + value, 9.2F, FontStyle.Bold, TextPrimary);
            label.Bounds = new Rectangle(x, 9, 210, 46);
            label.TextAlign = ContentAlignment.MiddleLeft;
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// The rounded card shape shared by every section of this form.
        /// </summary>
        internal static RoundedPanel CreateCard(Rectangle bounds)
        {
            return new RoundedPanel
            {
                Bounds = bounds,
                BackColor = CardBackground,
                BorderColor = CardBorder,
                CornerRadius = 12
            };
        }

        /// <summary>
        /// A flat rounded button with no border. Visual-style back colours are off so BackColor is
        /// actually used.
        /// </summary>
        internal static RoundedButton CreateButton(string text, Color background, Color foreground)
        {
            return new RoundedButton
            {
                Text = text,
                BackColor = background,
                ForeColor = foreground,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Cursor = Cursors.Hand,
                CornerRadius = 8,
                UseVisualStyleBackColor = false
            };
        }

        /// <summary>
        /// Fixed-size labels (AutoSize off), so the callers set Bounds explicitly.
        /// </summary>
        internal static Label CreateLabel(string text, float size, FontStyle style, Color color)
        {
            return new Label
            {
                Text = text,
                Font = new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Point),
                ForeColor = color,
                BackColor = Color.Transparent,
                AutoSize = false,
                UseCompatibleTextRendering = true
            };
        }
    }
}
