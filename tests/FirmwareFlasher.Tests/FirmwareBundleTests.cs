/*
 * Checks FirmwareBundle both from outside and from inside. The first test runs the assembly
 * holding FirmwareBundle as a process with --self-test and reads the report file it writes. The
 * second test loads an embedded encrypted resource and shows that DecryptPayload accepts it
 * unchanged but throws once a single bit is flipped.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RensaRen.FirmwareFlasher.Tests
{
    public class FirmwareBundleTests
    {
        [Fact]
        public void SelfTestPassesWithExitCodeZero()
        {
            string report = Path.Combine(Path.GetTempPath(), "self-test-report.txt");
            // Removes any report left by an earlier run, so the assertion at the end can only pass
            // on a file this run wrote.
            File.Delete(report);
            // The report path is wrapped in quotes so that a temp path containing spaces still
            // reaches the process as one argument.
            ProcessStartInfo start = new ProcessStartInfo(typeof(FirmwareBundle).Assembly.Location, "--self-test \"" + report + "\"");
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            // Trim drops the trailing line break, so the marker has to be the very last text in
            // the report.
            Assert.EndsWith("SELF_TEST=PASS", File.ReadAllText(report).Trim());
        }

        [Fact]
        public void APayloadWithOneByteChangedIsRefusedBeforeDecryption()
        {
            byte[] payload;
            using (Stream stream = typeof(FirmwareBundle).Assembly.GetManifestResourceStream("RensaRen.FirmwareFlasher.Firmware.bootloader.bin.enc"))
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                payload = copy.ToArray();
            }
            FirmwareBundle.DecryptPayload(payload, "bootloader.bin");
            // Flips the low bit of the byte 40 from the end, for example index 960 of a 1000-byte
            // payload; the same bytes decrypted without error in the call just above, so the throw
            // comes from this one change.
            payload[payload.Length - 40] ^= 1;
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => FirmwareBundle.DecryptPayload(payload, "bootloader.bin"));
            Assert.Equal("固件载荷认证失败：bootloader.bin", error.Message);
        }
    }
}
