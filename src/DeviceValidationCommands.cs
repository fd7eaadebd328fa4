/*
 * Builds the text commands used for device validation: motion outputs, lubricant pump frequency,
 * heater enable and the DIY output. Lubricant strength is a percent from 1 to 100 that is mapped
 * linearly onto a pump's PWM window. Overloads without a profile fall back to the V1 window of
 * 56..186, and the PumpProfile overload takes its window from the profile.
 */
using System;

namespace RensaRen.FirmwareFlasher
{
    internal sealed class FlashResult
    {
        public int ExitCode;
        public string Output;
    }

    internal static class DeviceValidationCommands
    {
        /// <summary>
        /// Fixed duty for the AIR and VAC outputs whenever inflate or vacuum is requested; the
        /// self-test expects AIR=80 and VAC=80.
        /// </summary>
        public const int PneumaticTestPwm = 80;
        public const int LubricantTestPercent = 35;
        public const int LubricantMinimumPercent = 1;
        public const int LubricantMaximumPercent = 100;
        /// <summary>
        /// PWM window for V1 and V2 pumps: percent 1 maps to the minimum and percent 100 to the
        /// maximum.
        /// </summary>
        public const int LubricantV1MinimumRunPwm = 56;
        public const int LubricantV1FullFlowPwm = 186;
        public const int LubricantV2MinimumRunPwm = 74;
        public const int LubricantV2FullFlowPwm = 158;
        public const int LubricantDefaultFrequencyHz = 16000;
        public const int LubricantMinimumFrequencyHz = 500;
        public const int LubricantMaximumFrequencyHz = 25000;
        public const int DiyTestPwm = 128;
        public static readonly int[] LubricantFrequencyOptionsHz = { 5000, 16000 };

        public static string Motion(bool inflate, bool vacuum, bool lubricant)
        {
            return Motion(inflate, vacuum, lubricant, LubricantTestPercent, LubricantV1MinimumRunPwm, LubricantV1FullFlowPwm);
        }

        public static string Motion(bool inflate, bool vacuum, bool lubricant, int lubricantPercent)
        {
            return Motion(inflate, vacuum, lubricant, lubricantPercent, LubricantV1MinimumRunPwm, LubricantV1FullFlowPwm);
        }


        public static string Motion(bool inflate, bool vacuum, bool lubricant, int lubricantPercent, PumpProfile pumpProfile)
        {
            return Motion(inflate, vacuum, lubricant, lubricantPercent, pumpProfile.MinimumPwm, pumpProfile.MaximumPwm);
        }

        public static string Motion(
            bool inflate,
            bool vacuum,
            bool lubricant,
            int lubricantPercent,
            int minimumPwm,
            int maximumPwm)
        {
            // Inflate takes precedence: when both are requested, vacuum is dropped, so only
            // VALVE=1 is sent and VAC and VALVE2 stay 0.
            if (inflate)
            {
                vacuum = false;
            }
            // Out-of-range percents are clamped before mapping, so -1 becomes 1 and 101 becomes
            // 100.
            int percent = Math.Max(
                LubricantMinimumPercent,
                Math.Min(LubricantMaximumPercent, lubricantPercent));
            int lubricantPwm = LubricantPercentToPwm(percent, minimumPwm, maximumPwm);
            // AIR and VAC get the fixed test duty, and OIL gets the mapped PWM only when lubricant
            // is set. Each valve flag follows its pump flag.
            return "@OUT AIR=" + (inflate ? PneumaticTestPwm : 0) +
                " VAC=" + (vacuum ? PneumaticTestPwm : 0) +
                " OIL=" + (lubricant ? lubricantPwm : 0) +
                " VALVE=" + (inflate ? 1 : 0) +
                " VALVE2=" + (vacuum ? 1 : 0) +
                " P_MIN_RAW=0";
        }

        public static int LubricantPercentToPwm(int percent)
        {
            return LubricantPercentToPwm(
                percent,
                LubricantV1MinimumRunPwm,
                LubricantV1FullFlowPwm);
        }

        public static int LubricantPercentToPwm(
            int percent,
            int minimumPwm,
            int maximumPwm)
        {
            int clamped = Math.Max(
                LubricantMinimumPercent,
                Math.Min(LubricantMaximumPercent, percent));
            // Both window ends are clamped to the 8-bit range 0..255, and the ceiling is never
            // below the floor, so a reversed window collapses to the floor value.
            int floor = Math.Max(0, Math.Min(255, minimumPwm));
            int ceiling = Math.Max(floor, Math.Min(255, maximumPwm));
            // Adding 49, half of the 99-step span, makes the integer division round to nearest.
            // Example: 35 on 56..186 gives (34*130+49)/99 = 45, so 56+45 = 101.
            return floor + (((clamped - LubricantMinimumPercent) * (ceiling - floor) +
                (LubricantMaximumPercent - LubricantMinimumPercent) / 2) /
                (LubricantMaximumPercent - LubricantMinimumPercent));
        }

        public static string OilFrequency(int frequencyHz)
        {
            // Frequency is clamped to 500..25000 Hz, so 1 becomes 500, 4000 is unchanged and 30000
            // becomes 25000.
            int constrained = Math.Max(
                LubricantMinimumFrequencyHz,
                Math.Min(LubricantMaximumFrequencyHz, frequencyHz));
            return "@CONFIG OIL_FREQ_HZ=" + constrained;
        }

        public static string Heat(bool bottle, bool tube)
        {
            // Only the enable flags vary; the bottle and tube setpoints are always 40 and 38.
            return "@HEAT B_EN=" + (bottle ? 1 : 0) + " B_SET=40 T_EN=" + (tube ? 1 : 0) + " T_SET=38";
        }

        public static string Diy(bool enabled)
        {
            return "@DIY PWM=" + (enabled ? DiyTestPwm : 0);
        }
    }
}
