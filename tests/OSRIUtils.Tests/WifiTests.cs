/*
 * Checks that a Wi-Fi profile encrypted with a key derived from a service tag is decrypted by
 * OSRIWifiUtil.Instance back to the exact XML and parsed into the WLAN model. It also checks that
 * failures give false or null. Each test first calls WriteEncryptedProfile to place wifi.json in
 * the shared WorkFolder, then hands that path to the decryptor.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace OSRIUtils.Tests
{
    public class WifiTests : TestMachine
    {
        private const string Profile =
            "<?xml version=\"1.0\"?>" +
            "<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">" +
            "<name>Office</name>" +
            "<SSIDConfig><SSID><hex>4F6666696365</hex><name>Office</name></SSID></SSIDConfig>" +
            "<connectionType>ESS</connectionType><connectionMode>auto</connectionMode>" +
            "<MSM><security>" +
            "<authEncryption><authentication>WPA2PSK</authentication><encryption>AES</encryption><useOneX>false</useOneX></authEncryption>" +
            "<sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>s3cret pass</keyMaterial></sharedKey>" +
            "</security></MSM></WLANProfile>";

        /// <summary>Writes {"Data": Base64(IV + AES-256-CBC(text))} keyed by SHA-256 of the service tag.</summary>
        private string WriteEncryptedProfile(string text, string serviceTag)
        {
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                // SHA-256 always yields 32 bytes, so hashing the UTF-8 tag gives a 256-bit AES
                // key; any different tag gives an unrelated key.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(serviceTag));
                // A fresh random IV per call means two files from the same text differ, so the IV
                // must travel with the data.
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                // Aes.Create defaults to CBC with PKCS7 padding, so the cipher length is the
                // plaintext length rounded up to the next 16-byte block.
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                string file = Path.Combine(WorkFolder, "wifi.json");
                // The 16-byte IV comes first and the cipher follows, both inside one Base64 string
                // under the single "Data" key.
                File.WriteAllText(file, "{\r\n  \"Data\": \"" + Convert.ToBase64String(aes.IV.Concat(cipher).ToArray()) + "\"\r\n}");
                return file;
            }
        }

        [Fact]
        public void TheEncryptedProfileDecryptsWithTheServiceTagIntoTheWlanModel()
        {
            string file = WriteEncryptedProfile(Profile, "TAG1234");

            Assert.True(OSRIWifiUtil.Instance.GenDecryptedWifiProfile(file, out string xml, "TAG1234"));
            // Exact string equality proves the round trip neither trims nor re-serializes the XML.
            Assert.Equal(Profile, xml);

            var profile = OSRIWifiUtil.Instance.GenWlanProfileFromXml(xml);
            Assert.Equal("Office", profile.Name);
            Assert.Equal("Office", profile.SSIDConfig.SSID.Name);
            Assert.Equal("4F6666696365", profile.SSIDConfig.SSID.Hex);
            Assert.Equal("ESS", profile.ConnectionType);
            Assert.Equal("auto", profile.ConnectionMode);
            var security = profile.MSM.Security;
            Assert.Equal(new[] { "WPA2PSK", "AES", "false" },
                new[] { security.AuthEncryption.Authentication, security.AuthEncryption.Encryption, security.AuthEncryption.UseOneX });
            Assert.Equal(new[] { "passPhrase", "false", "s3cret pass" },
                new[] { security.SharedKey.KeyType, security.SharedKey.Protected, security.SharedKey.KeyMaterial });
        }

        [Fact]
        public void AWrongTagMissingFileOrBadXmlGiveNothing()
        {
            string file = WriteEncryptedProfile(Profile, "TAG1234");
            var wifi = OSRIWifiUtil.Instance;

            // A wrong tag fails, and the out value is still set, to an empty string rather than
            // null.
            Assert.False(wifi.GenDecryptedWifiProfile(file, out string xml, "OTHER99"));
            Assert.Equal("", xml);
            Assert.False(wifi.GenDecryptedWifiProfile(file, out xml, ""));
            Assert.False(wifi.GenDecryptedWifiProfile(Path.Combine(WorkFolder, "missing.json"), out xml, "TAG1234"));
            // Overwriting the file with non-JSON checks the parse failure path separately from the
            // key failure paths.
            File.WriteAllText(file, "not json");
            Assert.False(wifi.GenDecryptedWifiProfile(file, out xml, "TAG1234"));

            // Truncated XML, a profile without the WLAN namespace, and an empty string each give
            // null rather than an exception.
            foreach (string bad in new[] { "<WLANProfile><name>", "<WLANProfile><name>Office</name></WLANProfile>", "" })
            {
                Assert.Null(wifi.GenWlanProfileFromXml(bad));
            }
        }
    }
}
