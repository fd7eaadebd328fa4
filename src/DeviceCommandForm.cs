using System;
using System.Drawing;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RensaRen.FirmwareFlasher
{
    /// <summary>
    /// The frame of the small USB dialogs: it opens the port at 115200, asks @HELLO and enables the
    /// action button only after @INFO names the expected build and proto=4. Nothing else is sent
    /// before that. Lines are read on a UI timer, and closing releases the port.
    /// </summary>
    internal abstract class DeviceCommandForm : Form
    {
        private const string ExpectedBuild = "2026.12.11-r36-v8-no-response";

        private readonly string portName;
        private readonly Label connectionState;
        private readonly RichTextBox logBox;
        private readonly System.Windows.Forms.Timer pollTimer;
        private readonly StringBuilder receiveBuffer = new StringBuilder();
        private SerialPort serialPort;
        private bool identityVerified;

        protected readonly RoundedPanel Body;
        protected readonly RoundedButton ActionButton;

        protected DeviceCommandForm(string selectedPort, string title, string subtitle, string actionText)
        {
            portName = selectedPort;
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 460);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = DeviceValidationForm.WindowBackground;
            ForeColor = DeviceValidationForm.TextPrimary;
            Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            DoubleBuffered = true;

            Panel header = new Panel();
            header.Bounds = new Rectangle(0, 0, 560, 76);
            header.BackColor = Color.FromArgb(13, 17, 21);
            Controls.Add(header);
            Label titleLabel = DeviceValidationForm.CreateLabel(title, 16F, FontStyle.Bold, DeviceValidationForm.TextPrimary);
            titleLabel.Bounds = new Rectangle(22, 10, 340, 34);
            header.Controls.Add(titleLabel);
            Label subtitleLabel = DeviceValidationForm.CreateLabel(subtitle, 8.8F, FontStyle.Regular, DeviceValidationForm.TextSecondary);
            subtitleLabel.Bounds = new Rectangle(24, 46, 360, 22);
            header.Controls.Add(subtitleLabel);
            Badge portBadge = new Badge();
            portBadge.Bounds = new Rectangle(392, 21, 146, 34);
            portBadge.Text = portName + " · 115200";
            portBadge.FillColor = Color.FromArgb(20, 54, 67);
            portBadge.ForeColor = DeviceValidationForm.Cyan;
            portBadge.Font = new Font("Microsoft YaHei UI", 9.0F, FontStyle.Bold);
            header.Controls.Add(portBadge);

            RoundedPanel connectionCard = DeviceValidationForm.CreateCard(new Rectangle(20, 90, 520, 64));
            Controls.Add(connectionCard);
            Label connectionTitle = DeviceValidationForm.CreateLabel("设备连接", 10.5F, FontStyle.Bold, DeviceValidationForm.TextPrimary);
            connectionTitle.Bounds = new Rectangle(18, 8, 130, 24);
            connectionCard.Controls.Add(connectionTitle);
            connectionState = DeviceValidationForm.CreateLabel("正在连接 " + portName + "…", 8.8F, FontStyle.Regular, DeviceValidationForm.Yellow);
            connectionState.Bounds = new Rectangle(18, 34, 490, 22);
            connectionCard.Controls.Add(connectionState);

            Body = DeviceValidationForm.CreateCard(new Rectangle(20, 168, 520, 130));
            Controls.Add(Body);

            ActionButton = DeviceValidationForm.CreateButton(actionText, Color.FromArgb(20, 67, 82), DeviceValidationForm.TextPrimary);
            ActionButton.Bounds = new Rectangle(20, 312, 330, 44);
            ActionButton.Font = new Font("Microsoft YaHei UI", 10.0F, FontStyle.Bold);
            ActionButton.Enabled = false;
            ActionButton.Click += delegate { if (identityVerified && serialPort != null) OnAction(); };
            Controls.Add(ActionButton);
            RoundedButton closeButton = DeviceValidationForm.CreateButton("关闭", Color.FromArgb(29, 37, 43), DeviceValidationForm.TextPrimary);
            closeButton.Bounds = new Rectangle(364, 312, 176, 44);
            closeButton.Font = new Font("Microsoft YaHei UI", 10.0F, FontStyle.Bold);
            closeButton.Click += delegate { Close(); };
            Controls.Add(closeButton);

            RoundedPanel logCard = DeviceValidationForm.CreateCard(new Rectangle(20, 370, 520, 72));
            Controls.Add(logCard);
            logBox = new RichTextBox();
            logBox.Bounds = new Rectangle(14, 10, 492, 52);
            logBox.BackColor = Color.FromArgb(8, 11, 14);
            logBox.ForeColor = Color.FromArgb(176, 191, 202);
            logBox.BorderStyle = BorderStyle.None;
            logBox.Font = new Font("Microsoft YaHei UI", 8.2F, FontStyle.Regular);
            logBox.ReadOnly = true;
            logBox.TabStop = false;
            logCard.Controls.Add(logBox);

            pollTimer = new System.Windows.Forms.Timer();
            pollTimer.Interval = 250;
            pollTimer.Tick += delegate { ReadLines(); if (identityVerified) OnPoll(); };
            Shown += async delegate { await Connect(); };
            FormClosing += delegate { CloseSerial(); };
        }

        /// <summary>
        /// Runs when the action button is pressed, after the identity was confirmed.
        /// </summary>
        protected abstract void OnAction();

        /// <summary>
        /// Receives every device line other than @INFO.
        /// </summary>
        protected abstract void OnDeviceLine(string line);

        protected virtual void OnPoll()
        {
        }

        protected void SetState(string text, Color color)
        {
            connectionState.Text = text;
            connectionState.ForeColor = color;
        }

        protected void SendCommand(string command)
        {
            if (serialPort == null || !serialPort.IsOpen) return;
            try
            {
                serialPort.Write(command + "\n");
            }
            catch (Exception exception)
            {
                HandleSerialFailure(exception.Message);
                return;
            }
            if (command != "@GET STATUS") AppendLog("发送：" + command);
        }

        protected void AppendLog(string line)
        {
            logBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line + Environment.NewLine);
            logBox.SelectionStart = logBox.TextLength;
            logBox.ScrollToCaret();
        }

        private async Task Connect()
        {
            AppendLog("打开串口 " + portName + "，波特率 115200");
            try
            {
                SerialPort port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
                port.NewLine = "\n";
                port.Encoding = Encoding.ASCII;
                port.WriteTimeout = 800;
                port.DtrEnable = false;
                port.RtsEnable = false;
                port.Open();
                port.DiscardInBuffer();
                serialPort = port;
                // Opening USB CDC can restart the board, so the first line waits for it to settle.
                await Task.Delay(700);
                if (IsDisposed || serialPort == null) return;
                SendCommand("@HELLO");
                if (serialPort == null) return;
                pollTimer.Start();
                SetState("已连接 " + portName + "，正在核对固件身份", DeviceValidationForm.Yellow);
            }
            catch (Exception exception)
            {
                CloseSerial();
                SetState("连接未完成：" + exception.Message, DeviceValidationForm.Red);
                AppendLog("连接提示：" + exception.Message);
            }
        }

        private void ReadLines()
        {
            string chunk;
            try
            {
                // Under Mono, ReadExisting waits for a byte when nothing has arrived.
                if (serialPort == null || !serialPort.IsOpen || serialPort.BytesToRead == 0) return;
                chunk = serialPort.ReadExisting();
            }
            catch (Exception exception)
            {
                HandleSerialFailure(exception.Message);
                return;
            }
            receiveBuffer.Append(chunk);
            string pending = receiveBuffer.ToString();
            int newlineIndex;
            while ((newlineIndex = pending.IndexOf('\n')) >= 0)
            {
                string line = pending.Substring(0, newlineIndex).Trim('\r', ' ');
                pending = pending.Substring(newlineIndex + 1);
                if (line.StartsWith("@INFO", StringComparison.OrdinalIgnoreCase))
                {
                    HandleInfo(line);
                }
                else if (line.Length > 0)
                {
                    if (line.StartsWith("@ERR", StringComparison.OrdinalIgnoreCase)) AppendLog("设备：" + line);
                    OnDeviceLine(line);
                }
            }
            receiveBuffer.Clear();
            receiveBuffer.Append(pending);
        }

        private void HandleInfo(string line)
        {
            AppendLog("设备：" + line);
            string build = DeviceValidationForm.ReadStatusField(line, "build");
            identityVerified = build == ExpectedBuild && DeviceValidationForm.ReadStatusField(line, "proto") == "4";
            ActionButton.Enabled = identityVerified;
            if (identityVerified)
            {
                SetState("已连接 " + portName + "，固件身份已确认：" + build, DeviceValidationForm.Green);
            }
            else
            {
                SetState("固件身份不一致：设备 " + (build.Length == 0 ? "未知" : build) + "，需要 " + ExpectedBuild + "；请先刷入内置固件", DeviceValidationForm.Red);
            }
        }

        private void HandleSerialFailure(string message)
        {
            CloseSerial();
            identityVerified = false;
            ActionButton.Enabled = false;
            SetState("串口连接中断：" + message, DeviceValidationForm.Red);
            AppendLog("串口连接中断：" + message);
        }

        private void CloseSerial()
        {
            pollTimer.Stop();
            SerialPort port = serialPort;
            serialPort = null;
            if (port == null) return;
            try
            {
                if (port.IsOpen) port.Close();
            }
            catch
            {
            }
            port.Dispose();
        }
    }
}
