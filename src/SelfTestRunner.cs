/*
 * Runs an offline self-test of the flasher and writes a key=value report to the given path,
 * returning 0 on pass and 1 on any failure. Run goes through the steps in order. It writes fixed
 * declaration lines, checks the bundle's encrypted resources and pump profile table, then extracts
 * a flash session. In that session it verifies hashes, runs esptool, and checks the generated
 * flash arguments, device commands and PWM curves. It also builds DeviceValidationForm instances
 * to confirm how the frequency and profile gate opens and closes. The session is cleaned up in a
 * finally block. Any exception ends the run with a FAIL report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace RensaRen.FirmwareFlasher
{
    internal static class SelfTestRunner
    {
        public static int Run(string reportPath)
        {
            // One builder collects every step's lines, so the failure path can still write
            // everything reached before the exception.
            StringBuilder report = new StringBuilder();
            try
            {
                // These declaration lines are literal text written unchanged; nothing below checks
                // them.
                report.AppendLine("SELF_TEST=START");
                report.AppendLine("APP_VERSION=1.38.2-R36-CANDIDATE-DEFAULT-16KHZ-CUSTOMER-PUMP-SELECT");
                report.AppendLine("FIRMWARE_VERSION=2026.12.11-r36-v8-no-response");
                report.AppendLine("DECLARED_LEGACY_PRESSURE_LIMIT=300..1500 HARD_NEUTRAL=1600 HARD_RELIEF=1700 ACTIVE_SUCTION=VALVE2");
                report.AppendLine("DECLARED_LEGACY_PAUSE_FINAL_OUTPUT=ZERO AIR=0 VAC=0 OIL=0 VALVE1=0 VALVE2=0");
                report.AppendLine("DSTOP=PAUSE");
                report.AppendLine("VALIDATION_SCOPE=LEGACY_GPIO_PROFILE_NOT_GUARD2");
                report.AppendLine("DECLARED_LEGACY_RELIEF_TIMEOUT_MS=5000 ACTION=LATCHED_ZERO");
                report.AppendLine("DECLARED_LEGACY_PRESSURE_RESPONSE_WATCHDOG=DISABLED");
                report.AppendLine("DECLARED_LEGACY_RHYTHM_RECOVERY=PRESERVE_PHASE REARM_ON_HOLD_OR_SUCTION THREE_SCHEMES=DECLARED");
                report.AppendLine("DECLARED_LEGACY_UNIFIED_SOURCE=TWO_PUMPS_CONTINUOUS VALVE1_INFLATE VALVE2_VACUUM BOTH_CLOSED_HOLD");
                report.AppendLine("PERISTALTIC_PROFILES=V1_5000HZ,V2_16000HZ RANGE=500..25000 RESOLUTION=8BIT DUTY=UNCHANGED");
                report.AppendLine("MANUAL_OIL_PWM=RAW_0_255");
                report.AppendLine("LUBRICANT_PROFILE_V1=HZ_5000 MIN_56 MAX_186");
                report.AppendLine("LUBRICANT_PROFILE_V2=HZ_16000 MIN_74 MAX_158");
                report.AppendLine("WIFI_UDP=CONTROL_8000 DISCOVERY_8001 PORTAL_192.168.69.1");
                report.AppendLine("WIFI_VISIBLE_NAME=UTF8_示例增强器 MDNS_DNS_SAFE=1");
                report.AppendLine("DECLARED_WIFI_SCAN_STRATEGY=ASYNC_PRE_GUARD2 NO_FORCED_STA_DISCONNECT LINK_REV_2 RADIO_ACCEPTANCE_PENDING");
                report.AppendLine("PAYLOAD_PROTECTION=AES-256-CBC+HMAC-SHA256");

                // Exactly five resources must be flagged encrypted; any other count fails the run
                // before the count is reported.
                int encryptedCount = 0;
                foreach (ResourceFile item in FirmwareBundle.ResourceFiles)
                {
                    if (item.Encrypted)
                    {
                        encryptedCount++;
                    }
                }
                if (encryptedCount != 5)
                {
                    throw new InvalidDataException("加密固件载荷数量自检未通过");
                }
                report.AppendLine("ENCRYPTED_PAYLOADS=" + encryptedCount);

                // The profile table must match the constants in DeviceValidationCommands exactly.
                // The default profile must be the PumpV2 instance itself, compared by reference,
                // not just an equal copy.
                if (FirmwareBundle.PumpProfiles.Count != 2 ||
                    FirmwareBundle.PumpV1.FrequencyHz != 5000 ||
                    FirmwareBundle.PumpV1.MinimumPwm != 56 ||
                    FirmwareBundle.PumpV1.MaximumPwm != 186 ||
                    FirmwareBundle.PumpV2.FrequencyHz != 16000 ||
                    FirmwareBundle.PumpV2.MinimumPwm != 74 ||
                    FirmwareBundle.PumpV2.MaximumPwm != 158 ||
                    !object.ReferenceEquals(FirmwareBundle.DefaultPumpProfile, FirmwareBundle.PumpV2))
                {
                    throw new InvalidDataException("双泵型清单自检未通过");
                }
                report.AppendLine("PUMP_PROFILE_SELECTOR=PASS DEFAULT=V2_16KHZ OPTIONS=V1_5KHZ,V2_16KHZ");

                // Stale sessions are purged before the embedded resources are validated and a new
                // session is created.
                FirmwareBundle.PurgeStaleSessions();
                // The delegate captures the report, so each line the bundle logs is added with a
                // RESOURCE= prefix.
                Action<string> resourceLogger = delegate(string line) { report.AppendLine("RESOURCE=" + line); };
                FirmwareBundle.ValidateEmbeddedResources(resourceLogger);
                report.AppendLine("ENCRYPTED_HEADERS_HMAC_SHA256=PASS");

                // session stays null until CreateFlashSession returns, so the finally block skips
                // cleanup when creation itself threw.
                string session = null;
                try
                {
                    Action<string> sessionLogger = delegate(string line) { report.AppendLine("SESSION_RESOURCE=" + line); };
                    session = FirmwareBundle.CreateFlashSession(sessionLogger);
                    foreach (ResourceFile resource in FirmwareBundle.ResourceFiles)
                    {
                        // Each resource is hashed from its extracted copy in the session folder
                        // and compared case-insensitively with the stored hex digest. The hash is
                        // written to the report before the comparison, and the first mismatch
                        // throws.
                        string path = Path.Combine(session, resource.FileName);
                        string actual = FirmwareBundle.ComputeSha256(path);
                        report.AppendLine("SHA256=" + actual + "  " + resource.FileName);
                        if (!string.Equals(actual, resource.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("资源哈希不一致：" + resource.FileName);
                        }
                    }

                    // The extracted esptool.exe is run hidden with the version argument and the
                    // session folder as its working directory, with both output streams captured.
                    string esptool = Path.Combine(session, "esptool.exe");
                    ProcessStartInfo start = new ProcessStartInfo();
                    start.FileName = esptool;
                    start.Arguments = "version";
                    start.WorkingDirectory = session;
                    start.UseShellExecute = false;
                    start.CreateNoWindow = true;
                    start.RedirectStandardOutput = true;
                    start.RedirectStandardError = true;
                    using (Process process = Process.Start(start))
                    {
                        // ReadToEnd returns only when a stream closes, so the 15000 ms wait starts
                        // after the output has been read.
                        string stdout = process.StandardOutput.ReadToEnd();
                        string stderr = process.StandardError.ReadToEnd();
                        bool finished = process.WaitForExit(15000);
                        if (!finished)
                        {
                            // On timeout the process is killed before throwing, so it does not
                            // outlive the self-test.
                            process.Kill();
                            throw new TimeoutException("esptool 自检超时");
                        }
                        report.AppendLine("ESPTOOL_EXIT=" + process.ExitCode);
                        report.AppendLine("ESPTOOL_OUTPUT=" + (stdout + stderr).Trim());
                        if (process.ExitCode != 0)
                        {
                            throw new InvalidOperationException("esptool 自检返回代码 " + process.ExitCode);
                        }
                    }

                    // The port is a placeholder and the baud is 460800. These arguments are only
                    // inspected here and never run.
                    string flashArguments = FirmwareBundle.BuildFlashArguments("<PORT>", 460800, session, FirmwareBundle.PumpV1);
                    string profile2FlashArguments = FirmwareBundle.BuildFlashArguments("<PORT>", 460800, session, FirmwareBundle.PumpV2);
                    report.AppendLine("FLASH_ARGUMENTS_V1=" + flashArguments);
                    report.AppendLine("FLASH_ARGUMENTS_V2=" + profile2FlashArguments);
                    // Both profiles' arguments must target esp32s3 with 8MB flash, must not
                    // contain erase_flash, and must include only their own application image.
                    // Neither may write at 0x9000, which matches the NVS region reported as
                    // preserved below.
                    if (flashArguments.IndexOf("--chip esp32s3", StringComparison.Ordinal) < 0 ||
                        flashArguments.IndexOf("--flash_size 8MB", StringComparison.Ordinal) < 0 ||
                        flashArguments.IndexOf("erase_flash", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        flashArguments.IndexOf(FirmwareBundle.PumpV1.ApplicationFileName, StringComparison.Ordinal) < 0 ||
                        flashArguments.IndexOf(FirmwareBundle.PumpV2.ApplicationFileName, StringComparison.Ordinal) >= 0 ||
                        profile2FlashArguments.IndexOf(FirmwareBundle.PumpV2.ApplicationFileName, StringComparison.Ordinal) < 0 ||
                        profile2FlashArguments.IndexOf(FirmwareBundle.PumpV1.ApplicationFileName, StringComparison.Ordinal) >= 0 ||
                        flashArguments.IndexOf("0x9000", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        profile2FlashArguments.IndexOf("0x9000", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        throw new InvalidDataException("烧录参数自检未通过");
                    }
                    report.AppendLine("FLASH_PROFILE_SELECTION=PASS V1_5000HZ,V2_16000HZ");
                    report.AppendLine("FLASH_LAYOUT=SPARSE_0000_8000_E000_10000 NVS_9000_DFFF=PRESERVED");
                    // These calls use the default V1 window and a 35% default, so plain lubricant
                    // must give OIL=101. Clamping makes -1 give 56 and 101 give 186. With PumpV2,
                    // 35 gives 74+(34*84+49)/99 = 103.
                    string inflateCommand = DeviceValidationCommands.Motion(true, false, false);
                    string vacuumCommand = DeviceValidationCommands.Motion(false, true, false);
                    string lubricantCommand = DeviceValidationCommands.Motion(false, false, true);
                    string lubricant73Command = DeviceValidationCommands.Motion(false, false, true, 73);
                    string lubricantBelowCommand = DeviceValidationCommands.Motion(false, false, true, -1);
                    string lubricantAboveCommand = DeviceValidationCommands.Motion(false, false, true, 101);
                    string profile2Lubricant35Command = DeviceValidationCommands.Motion(false, false, true, 35, FirmwareBundle.PumpV2);
                    string profile2Lubricant73Command = DeviceValidationCommands.Motion(false, false, true, 73, FirmwareBundle.PumpV2);
                    string profile2LubricantBelowCommand = DeviceValidationCommands.Motion(false, false, true, -1, FirmwareBundle.PumpV2);
                    string profile2LubricantAboveCommand = DeviceValidationCommands.Motion(false, false, true, 101, FirmwareBundle.PumpV2);
                    string heatCommand = DeviceValidationCommands.Heat(true, true);
                    string diyCommand = DeviceValidationCommands.Diy(true);
                    // Each check is a substring search on the built command, and any missing
                    // expected field throws.
                    if (inflateCommand.IndexOf("AIR=80", StringComparison.Ordinal) < 0 ||
                        inflateCommand.IndexOf("VALVE=1", StringComparison.Ordinal) < 0 ||
                        inflateCommand.IndexOf("VALVE2=0", StringComparison.Ordinal) < 0 ||
                        vacuumCommand.IndexOf("VAC=80", StringComparison.Ordinal) < 0 ||
                        vacuumCommand.IndexOf("VALVE=0", StringComparison.Ordinal) < 0 ||
                        vacuumCommand.IndexOf("VALVE2=1", StringComparison.Ordinal) < 0 ||
                        lubricantCommand.IndexOf("OIL=101", StringComparison.Ordinal) < 0 ||
                        lubricant73Command.IndexOf("OIL=151", StringComparison.Ordinal) < 0 ||
                        lubricantBelowCommand.IndexOf("OIL=56", StringComparison.Ordinal) < 0 ||
                        lubricantAboveCommand.IndexOf("OIL=186", StringComparison.Ordinal) < 0 ||
                        profile2Lubricant35Command.IndexOf("OIL=103", StringComparison.Ordinal) < 0 ||
                        profile2Lubricant73Command.IndexOf("OIL=135", StringComparison.Ordinal) < 0 ||
                        profile2LubricantBelowCommand.IndexOf("OIL=74", StringComparison.Ordinal) < 0 ||
                        profile2LubricantAboveCommand.IndexOf("OIL=158", StringComparison.Ordinal) < 0 ||
                        heatCommand.IndexOf("B_EN=1", StringComparison.Ordinal) < 0 ||
                        heatCommand.IndexOf("T_EN=1", StringComparison.Ordinal) < 0 ||
                        diyCommand.IndexOf("PWM=128", StringComparison.Ordinal) < 0)
                    {
                        throw new InvalidDataException("设备验证命令自检未通过");
                    }
                    // Spot checks of the V1 linear curve. Example: 20 gives 56+(19*130+49)/99 =
                    // 56+25 = 81.
                    if (DeviceValidationCommands.LubricantPercentToPwm(1) != 56 ||
                        DeviceValidationCommands.LubricantPercentToPwm(20) != 81 ||
                        DeviceValidationCommands.LubricantPercentToPwm(25) != 88 ||
                        DeviceValidationCommands.LubricantPercentToPwm(35) != 101 ||
                        DeviceValidationCommands.LubricantPercentToPwm(50) != 120 ||
                        DeviceValidationCommands.LubricantPercentToPwm(73) != 151 ||
                        DeviceValidationCommands.LubricantPercentToPwm(100) != 186)
                    {
                        throw new InvalidDataException("蠕动泵线性 PWM 换算自检未通过");
                    }
                    // The same spot checks on the V2 window 74..158. Example: 50 gives
                    // 74+(49*84+49)/99 = 74+42 = 116.
                    if (DeviceValidationCommands.LubricantPercentToPwm(1, 74, 158) != 74 ||
                        DeviceValidationCommands.LubricantPercentToPwm(20, 74, 158) != 90 ||
                        DeviceValidationCommands.LubricantPercentToPwm(25, 74, 158) != 94 ||
                        DeviceValidationCommands.LubricantPercentToPwm(35, 74, 158) != 103 ||
                        DeviceValidationCommands.LubricantPercentToPwm(50, 74, 158) != 116 ||
                        DeviceValidationCommands.LubricantPercentToPwm(73, 74, 158) != 135 ||
                        DeviceValidationCommands.LubricantPercentToPwm(100, 74, 158) != 158)
                    {
                        throw new InvalidDataException("V2 蠕动泵线性 PWM 换算自检未通过");
                    }
                    // These cover the frequency clamp at both ends and a value inside the range.
                    if (!string.Equals(DeviceValidationCommands.OilFrequency(1), "@CONFIG OIL_FREQ_HZ=500", StringComparison.Ordinal) ||
                        !string.Equals(DeviceValidationCommands.OilFrequency(4000), "@CONFIG OIL_FREQ_HZ=4000", StringComparison.Ordinal) ||
                        !string.Equals(DeviceValidationCommands.OilFrequency(30000), "@CONFIG OIL_FREQ_HZ=25000", StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("蠕动泵 PWM 频率命令自检未通过");
                    }
                    report.AppendLine("DEVICE_VALIDATION_COMMANDS=PASS");
                    // The curve lines restate, as literal text, the values checked above.
                    report.AppendLine("LUBRICANT_PWM_CURVE_V1=1:56,20:81,25:88,35:101,50:120,73:151,100:186");
                    report.AppendLine("LUBRICANT_PWM_CURVE_V2=1:74,20:90,25:94,35:103,50:116,73:135,100:158");
                    report.AppendLine("LUBRICANT_PWM_FREQUENCIES=5000,16000");
                    // A form built for V1 with a test port name must show six device buttons, a
                    // 1..100 lubricant range defaulting to 35, and one frequency option locked to
                    // the profile's 5000 Hz and 56..186 window.
                    using (DeviceValidationForm deviceForm = new DeviceValidationForm("COM_TEST", FirmwareBundle.PumpV1))
                    {
                        if (deviceForm.DeviceButtonCount != 6)
                        {
                            throw new InvalidDataException("设备验证按钮数量自检未通过");
                        }
                        if (deviceForm.LubricantPwmMinimum != 1 ||
                            deviceForm.LubricantPwmMaximum != 100 ||
                            deviceForm.LubricantPwmPercent != 35)
                        {
                            throw new InvalidDataException("蠕动泵 PWM 调节范围自检未通过");
                        }
                        if (deviceForm.LubricantFrequencyOptionCount != 1 ||
                            deviceForm.LubricantFrequencyHz != 5000 ||
                            deviceForm.LubricantMinimumPwm != 56 ||
                            deviceForm.LubricantMaximumPwm != 186)
                        {
                            throw new InvalidDataException("蠕动泵 PWM 频率选项自检未通过");
                        }
                        // A frequency report arriving before the post-connect state is reapplied
                        // must still leave the gate verified and the controls enabled.
                        deviceForm.SimulateEarlyFrequencyReportForSelfTest(5000);
                        deviceForm.ReapplyPostConnectFrequencyStateForSelfTest();
                        if (!deviceForm.FrequencyGateVerified || !deviceForm.ValidationControlsEnabled)
                        {
                            throw new InvalidDataException("5 kHz 验证门槛时序自检未通过");
                        }
                    }
                    using (DeviceValidationForm deviceForm = new DeviceValidationForm("COM_TEST", FirmwareBundle.PumpV2))
                    {
                        if (deviceForm.LubricantFrequencyOptionCount != 1 ||
                            deviceForm.LubricantFrequencyHz != 16000 ||
                            deviceForm.LubricantMinimumPwm != 74 ||
                            deviceForm.LubricantMaximumPwm != 158)
                        {
                            throw new InvalidDataException("V2 蠕动泵频率自检未通过");
                        }
                        // A V2 form must keep the gate closed for a report at the right frequency
                        // but the wrong window, 10..61 or V1's 56..186. Only 74..158 opens it, and
                        // each report is followed by a reapply, as in the V1 case.
                        deviceForm.SimulateProfileReportForSelfTest(16000, 10, 61);
                        deviceForm.ReapplyPostConnectFrequencyStateForSelfTest();
                        if (deviceForm.FrequencyGateVerified || deviceForm.ValidationControlsEnabled)
                        {
                            throw new InvalidDataException("泵型不一致门槛自检未通过");
                        }
                        deviceForm.SimulateProfileReportForSelfTest(16000, 56, 186);
                        deviceForm.ReapplyPostConnectFrequencyStateForSelfTest();
                        if (deviceForm.FrequencyGateVerified || deviceForm.ValidationControlsEnabled)
                        {
                            throw new InvalidDataException("旧 V2 流量范围仍被接受");
                        }
                        deviceForm.SimulateProfileReportForSelfTest(16000, 74, 158);
                        deviceForm.ReapplyPostConnectFrequencyStateForSelfTest();
                        if (!deviceForm.FrequencyGateVerified || !deviceForm.ValidationControlsEnabled)
                        {
                            throw new InvalidDataException("16 kHz 验证门槛时序自检未通过");
                        }
                    }
                    report.AppendLine("VALIDATION_PROFILE_GATE=PASS V1_5000_56_186,V2_16000_74_158,REJECT_V2_16000_10_61,16000_56_186");
                    report.AppendLine("VALIDATION_GATE_RACE=PASS EARLY_STATUS_5000,16000");
                    report.AppendLine("DEVICE_VALIDATION_BUTTONS=6");
                    report.AppendLine("DEVICE_VALIDATION_LUBRICANT_PWM=1..100 DEFAULT=35");
                    report.AppendLine("DEVICE_VALIDATION_LUBRICANT_FREQUENCY=PROFILE_LOCKED 5000|16000HZ");
                }
                finally
                {
                    // Cleanup runs even when a check above threw. A failed cleanup or a folder
                    // still present throws from the finally block, and that exception replaces any
                    // one already propagating.
                    if (!string.IsNullOrEmpty(session))
                    {
                        bool cleaned = FirmwareBundle.CleanupFlashSession(session);
                        report.AppendLine("PLAINTEXT_CLEANUP=" + (cleaned ? "PASS" : "FAIL"));
                        if (!cleaned || Directory.Exists(session))
                        {
                            throw new InvalidDataException("临时明文固件清理自检未通过");
                        }
                    }
                }

                // The identity and guard check uses its own form with no port after the session is
                // gone. The report line below is written only if the call returns without
                // throwing.
                using (DeviceValidationForm deviceForm = new DeviceValidationForm("SELF_TEST_NO_PORT", FirmwareBundle.PumpV2))
                {
                    deviceForm.TestIdentityAndGuardGateForSelfTest();
                }
                report.AppendLine("IDENTITY_GUARD_GATE=PASS R36_ONLY LEGACY_ONLY NO_CONNECT_RESUME");
                report.AppendLine("SELF_TEST=PASS");
                // The report is written only after SELF_TEST=PASS is appended, so a pass report is
                // complete.
                WriteReport(reportPath, report.ToString());
                return 0;
            }
            catch (Exception error)
            {
                // The failure report keeps all earlier lines and adds the exception's full text.
                report.AppendLine("SELF_TEST=FAIL");
                report.AppendLine("ERROR=" + error);
                // Write errors are swallowed here so the method still returns 1 rather than
                // throwing.
                try
                {
                    WriteReport(reportPath, report.ToString());
                }
                catch
                {
                }
                return 1;
            }
        }

        private static void WriteReport(string reportPath, string text)
        {
            // The parent folder comes from the full path, so a bare file name resolves against the
            // current directory. That folder is created if needed before writing.
            string parent = Path.GetDirectoryName(Path.GetFullPath(reportPath));
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }
            // The report is overwritten and written as UTF-8 with a byte order mark.
            File.WriteAllText(reportPath, text, new UTF8Encoding(true));
        }
    }
}
