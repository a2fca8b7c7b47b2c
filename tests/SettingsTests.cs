/*
 * Checks settings loading and the text and card helpers. Write puts lines into a fresh temp file.
 * Encrypt builds an encrypted value in the stored layout: a 4-byte IV length, the IV, then the AES
 * ciphertext, all in Base64, with a key derived by Rfc2898 from CCUtil's passphrase and salt. The
 * tests cover loadIniFile on an encrypted or plain key and its null results, CCStrings lookups
 * with a resource override, the Luhn check, and card-number masking.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.TerminalLink;
using TellaVex;
using Xunit;

namespace PanPad.Tests
{
    public class SettingsTests
    {
        private static string Write(params string[] lines)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>Encrypts as the settings tool does: IV length, IV, then the AES text.</summary>
        private static string Encrypt(string plain)
        {
            // RijndaelManaged defaults to a 256-bit key and a 128-bit block, so the key below is
            // 32 bytes and the IV it generates is 16.
            using (RijndaelManaged aes = new RijndaelManaged())
            using (MemoryStream stored = new MemoryStream())
            {
                aes.Key = new Rfc2898DeriveBytes(CCUtil.Passphrase, CCUtil.Salt).GetBytes(aes.KeySize / 8);
                // BitConverter writes the IV length as four bytes in host byte order, for example
                // 16 as 10 00 00 00 on a little-endian host.
                stored.Write(BitConverter.GetBytes(aes.IV.Length), 0, 4);
                stored.Write(aes.IV, 0, aes.IV.Length);
                // Disposing the CryptoStream flushes the final padded block; ToArray still works
                // even though that dispose also closes the MemoryStream.
                using (CryptoStream crypto = new CryptoStream(stored, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(plain);
                    crypto.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(stored.ToArray());
            }
        }

        [Fact]
        public void LoadsSettingsWithAnEncryptedOrAPlainKey()
        {
            // The second line carries an extra leading text and the value 1, and the check for
            // 9100 below expects only the third line's port to count.
            Hashtable encrypted = TerminalConnector.loadIniFile(Write(Rig.Line(798, Encrypt("MERCHANT-7")), StringTable.Get(792) + Rig.Line(1181, 1), Rig.Line(1181, 9100)));
            Assert.Equal("MERCHANT-7", encrypted[StringTable.Get(819)]);
            Assert.Equal("MERCHANT-7", encrypted[StringTable.Get(2010)]);
            Assert.Equal("9100", encrypted[StringTable.Get(1192)]);
            // No line in the file supplies this entry, so the loader must fill it in from three
            // table texts.
            Assert.Equal(StringTable.Get(1900) + StringTable.Get(783) + StringTable.Get(1913), encrypted[StringTable.Get(1883)]);

            // A key that starts with this table text is expected back unchanged under the same
            // entry rather than decrypted.
            string plain = StringTable.Get(810) + "MERCHANT-8";
            Assert.Equal(plain, TerminalConnector.loadIniFile(Write(Rig.Line(798, plain)))[StringTable.Get(819)]);
        }

        [Fact]
        public void MissingFileOrRequiredKeyGivesNull()
        {
            // A GUID name in the temp folder that was never created.
            Assert.Null(TerminalConnector.loadIniFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
            // A file holding only the port line lacks the required key, so the whole load yields
            // null.
            Assert.Null(TerminalConnector.loadIniFile(Write(Rig.Line(1181, 9100))));
        }

        [Fact]
        public void ResourceFileOverridesAText()
        {
            // Reading Rig.Texts runs Rig's static constructor first, which writes the resource
            // file before CCStrings opens it.
            Assert.Equal(StringTable.Get(5994) + StringTable.Get(2117), new CCStrings(Rig.Texts).Lookup(CCStrings.DEVICE_INIT));
        }

        [Fact]
        public void TextMissingFromTheTableThrowsAndAnEmptyDefaultComesBack()
        {
            CCStrings strings = new CCStrings(Rig.Texts);
            Assert.Throws<ArgumentException>(() => strings.Lookup(StringTable.Get(1)));
            // A known key whose text is empty comes back as "", unlike an unknown key, which
            // throws.
            Assert.Equal("", strings.Lookup(CCStrings.APP_CONNECTED));
        }

        [Fact]
        public void LuhnCheck()
        {
            // Doubling every second digit from the right gives seven 2s plus 8 from the leading 4,
            // which is 22; the other eight 1s add 8, for a total of 30, which divides by 10. A
            // final 2 makes the total 31, which fails.
            Assert.True(CCUtil.Luhnsum("4111111111111111"));
            Assert.False(CCUtil.Luhnsum("4111111111111112"));
            Assert.False(CCUtil.Luhnsum("41111111111111a1"));
        }

        [Fact]
        public void MasksCardNumbersInADeclinedResponse()
        {
            string fields = "T6CL=4111111111111111\u001CPANDAT=5500000000000004\u001CAM=1250";
            Assert.Equal("0105T6CL=************1111\u001CPANDAT=************0004\u001CAM=1250", CCLogUtil.MaskPanInCSResponse("0105" + fields));
            // With the "0100" prefix the response is returned unmasked.
            Assert.Equal("0100" + fields, CCLogUtil.MaskPanInCSResponse("0100" + fields));
        }
    }
}
