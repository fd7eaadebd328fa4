using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace RensaRen.FirmwareFlasher
{
    /// <summary>
    /// One firmware build per peristaltic pump. The combo shows it by its display name.
    /// </summary>
    internal sealed class PumpProfile
    {
        public PumpProfile(string displayName, int frequencyHz, int minimumPwm, int maximumPwm, string applicationFileName, string applicationSha256)
        {
            DisplayName = displayName;
            FrequencyHz = frequencyHz;
            MinimumPwm = minimumPwm;
            MaximumPwm = maximumPwm;
            ApplicationFileName = applicationFileName;
            ApplicationSha256 = applicationSha256;
        }

        public string DisplayName { get; private set; }
        public int FrequencyHz { get; private set; }
        public int MinimumPwm { get; private set; }
        public int MaximumPwm { get; private set; }
        public string ApplicationFileName { get; private set; }
        public string ApplicationSha256 { get; private set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// A file of the flash session. The SHA-256 is that of the file as esptool reads it, so for an
    /// encrypted payload it is the hash of the decrypted image.
    /// </summary>
    internal sealed class ResourceFile
    {
        public ResourceFile(string fileName, string sha256, bool encrypted)
        {
            FileName = fileName;
            Sha256 = sha256;
            Encrypted = encrypted;
        }

        public string FileName { get; private set; }
        public string Sha256 { get; private set; }
        public bool Encrypted { get; private set; }
    }

    /// <summary>
    /// The embedded esptool and firmware. Payloads are stored as "RRF1", a 16-byte IV, the
    /// AES-256-CBC ciphertext and an HMAC-SHA256 over all of that; the HMAC is checked before
    /// anything is decrypted. Decrypted files exist only inside a session folder under the temp
    /// directory, which is overwritten and deleted after every attempt.
    /// </summary>
    internal static class FirmwareBundle
    {
        private const string ResourcePrefix = "RensaRen.FirmwareFlasher.Firmware.";
        private const string SessionPrefix = "rensaren-flash-";
        private static readonly byte[] PayloadMagic = Encoding.ASCII.GetBytes("RRF1");
        private static readonly byte[] EncryptionKey = FromHex("a3a433c95676d869e055a87e78dd800f953ba06417af69dac722be4926af7d78");
        private static readonly byte[] AuthenticationKey = FromHex("f81165ed94ecbea02ad3e530ca8e73a21455b0e4a65a0df00727c57825d8fcb6");

        public static readonly PumpProfile PumpV1 = new PumpProfile("V1 旧款泵 · 5 kHz · PWM 56–186", 5000, 56, 186, "enhancer-app-v1-5khz.bin", "7a02d3ea59d314646b828dd22ad7b724083b714c137819e4c484282043a07848");
        public static readonly PumpProfile PumpV2 = new PumpProfile("V2 新款泵 · 16 kHz · PWM 74–158（默认）", 16000, 74, 158, "enhancer-app-v2-16khz.bin", "683ed1ea5aaf6971e435be8e483d9844901d6f3d619bfff9d0cd002d39156b8b");
        public static readonly PumpProfile DefaultPumpProfile = PumpV2;
        public static readonly ReadOnlyCollection<PumpProfile> PumpProfiles = Array.AsReadOnly(new[] { PumpV1, PumpV2 });

        public static readonly ReadOnlyCollection<ResourceFile> ResourceFiles = Array.AsReadOnly(new[]
        {
            new ResourceFile("esptool.exe", "19b617907683bee475d66260003e896e041dce17665c3f30a0e95f81e38cad37", false),
            new ResourceFile("bootloader.bin", "fd88fb860eeb2dcb3a61d02c57cf768ad14988b37cc751f7fe5d91a9eddecb58", true),
            new ResourceFile("partition-table.bin", "5115ff0111540b4f058340860ac8ff1cb4f915697c6e07b91ed5ff9c493829cc", true),
            new ResourceFile("boot_app0.bin", "5bd7676dbdb2c639f5807947d5fde945d862962b0b534e56ef2c19db239f4ebd", true),
            new ResourceFile(PumpV1.ApplicationFileName, PumpV1.ApplicationSha256, true),
            new ResourceFile(PumpV2.ApplicationFileName, PumpV2.ApplicationSha256, true)
        });

        /// <summary>
        /// Reads, authenticates and decrypts every resource in memory and checks its SHA-256. One
        /// line is logged a resource; the first missing or mismatching file throws.
        /// </summary>
        public static void ValidateEmbeddedResources(Action<string> log)
        {
            foreach (ResourceFile resource in ResourceFiles)
            {
                ReadVerified(resource);
                log(resource.FileName + (resource.Encrypted ? " · HMAC-SHA256 与 SHA-256 校验通过" : " · SHA-256 校验通过"));
            }
        }

        /// <summary>
        /// Writes esptool and the decrypted images into a new session folder and returns its path.
        /// On failure the folder is removed before the exception leaves.
        /// </summary>
        public static string CreateFlashSession(Action<string> log)
        {
            string session = Path.Combine(Path.GetTempPath(), SessionPrefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(session);
            try
            {
                foreach (ResourceFile resource in ResourceFiles)
                {
                    File.WriteAllBytes(Path.Combine(session, resource.FileName), ReadVerified(resource));
                    log(resource.FileName);
                }
                return session;
            }
            catch
            {
                CleanupFlashSession(session);
                throw;
            }
        }

        /// <summary>
        /// Overwrites every file with zeros before deleting it, then deletes the folder. Never
        /// throws; returns whether the folder is gone.
        /// </summary>
        public static bool CleanupFlashSession(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            File.SetAttributes(file, FileAttributes.Normal);
                            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Write))
                            {
                                stream.Write(new byte[stream.Length], 0, (int)stream.Length);
                                stream.Flush(true);
                            }
                            File.Delete(file);
                        }
                        catch
                        {
                        }
                    }
                    Directory.Delete(directory, true);
                }
            }
            catch
            {
            }
            return !Directory.Exists(directory);
        }

        public static void PurgeStaleSessions()
        {
            try
            {
                foreach (string directory in Directory.GetDirectories(Path.GetTempPath(), SessionPrefix + "*"))
                {
                    CleanupFlashSession(directory);
                }
            }
            catch
            {
            }
        }

        public static string ComputeSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return ToHex(sha.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Sparse layout: bootloader, partition table, boot_app0 and the profile's application.
        /// Nothing is written at 0x9000, so the NVS partition keeps the device settings, and the
        /// chip is never erased.
        /// </summary>
        public static string BuildFlashArguments(string port, int baud, string directory, PumpProfile profile)
        {
            return "--chip esp32s3 --port \"" + port + "\" --baud " + baud.ToString(CultureInfo.InvariantCulture) +
                " --before default_reset --after hard_reset write_flash --flash_size 8MB" +
                " 0x0 \"" + Path.Combine(directory, "bootloader.bin") + "\"" +
                " 0x8000 \"" + Path.Combine(directory, "partition-table.bin") + "\"" +
                " 0xE000 \"" + Path.Combine(directory, "boot_app0.bin") + "\"" +
                " 0x10000 \"" + Path.Combine(directory, profile.ApplicationFileName) + "\"";
        }

        /// <summary>
        /// Checks the HMAC over header and ciphertext with a fixed-time compare, and only then
        /// decrypts.
        /// </summary>
        internal static byte[] DecryptPayload(byte[] payload, string fileName)
        {
            const int headerLength = 4 + 16;
            const int macLength = 32;
            if (payload.Length < headerLength + 16 + macLength || !payload.Take(4).SequenceEqual(PayloadMagic))
            {
                throw new InvalidDataException("固件载荷格式无效：" + fileName);
            }
            int signedLength = payload.Length - macLength;
            byte[] expected;
            using (HMACSHA256 hmac = new HMACSHA256(AuthenticationKey))
            {
                expected = hmac.ComputeHash(payload, 0, signedLength);
            }
            int difference = 0;
            for (int i = 0; i < macLength; i++)
            {
                difference |= expected[i] ^ payload[signedLength + i];
            }
            if (difference != 0)
            {
                throw new InvalidDataException("固件载荷认证失败：" + fileName);
            }
            byte[] iv = new byte[16];
            Buffer.BlockCopy(payload, 4, iv, 0, 16);
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor(EncryptionKey, iv))
                {
                    return decryptor.TransformFinalBlock(payload, headerLength, signedLength - headerLength);
                }
            }
        }

        private static byte[] ReadVerified(ResourceFile resource)
        {
            string name = ResourcePrefix + resource.FileName + (resource.Encrypted ? ".enc" : String.Empty);
            byte[] data;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new InvalidDataException("缺少内置资源：" + resource.FileName);
                }
                using (MemoryStream copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    data = copy.ToArray();
                }
            }
            if (resource.Encrypted)
            {
                data = DecryptPayload(data, resource.FileName);
            }
            using (SHA256 sha = SHA256.Create())
            {
                if (!String.Equals(ToHex(sha.ComputeHash(data)), resource.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("资源哈希不一致：" + resource.FileName);
                }
            }
            return data;
        }

        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", String.Empty).ToLowerInvariant();
        }

        private static byte[] FromHex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
