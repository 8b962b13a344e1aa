/*
 * Turns a stored Wi-Fi record into a WLAN profile object in two steps. GenDecryptedWifiProfile
 * reads a JSON file whose Data field holds an encrypted profile. It hands that field, with a
 * service tag, to Utils.DecryptedWifiProfile, which fills the profile XML string.
 * GenWlanProfileFromXml then deserializes that XML into the nested WLANProfile classes, which
 * mirror the WLAN profile schema element by element. Both methods log failures and report them
 * through their return value instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using TorritixExcaliburShareWinRE;
using utilities;
using Newtonsoft.Json;

namespace OSRIUtils
{
    public class OSRIWifiUtil : Singleton<OSRIWifiUtil>
    {
        /// <summary>
        /// profileXML starts empty and is filled only by the decryption call. A missing file
        /// returns false before the closing result log, and any exception is logged by message only
        /// and yields false.
        /// </summary>
        public bool GenDecryptedWifiProfile(string sourceFilePath, out string profileXML, string serviceTag)
        {
            bool result = false;
            profileXML = string.Empty;

            try
            {
                LogWrapper.Logger.Info("Start GenDecryptedWifiProfile: sourceFilePath=" + sourceFilePath);
                profileXML = string.Empty;

                if (!File.Exists(sourceFilePath))
                {
                    return false;
                }

                var builder = new StringBuilder();
                string sLine;
                using (StreamReader sr = new StreamReader(sourceFilePath))
                {
                    // Reading line by line rejoins the file with the platform newline and adds one
                    // at the end, which the JSON parser ignores.
                    while ((sLine = sr.ReadLine()) != null)
                    {
                        builder.AppendLine(sLine);
                    }
                }
                string contentText = builder.ToString();
                builder.Clear();

                // A JSON literal null gives a null object and leaves result false.
                WifiInfo wifi = JsonConvert.DeserializeObject<WifiInfo>(contentText, new JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver() });
                if (wifi != null)
                {
                    result = Utils.DecryptedWifiProfile(wifi.Data, serviceTag, ref profileXML);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(ex.Message);
            }

            LogWrapper.Logger.Info("GenDecryptedWifiProfile: result=" + result);
            return result;
        }

        public WLANProfile GenWlanProfileFromXml(string profileXml)
        {
            WLANProfile profile = new WLANProfile();
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(WLANProfile));

                using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(profileXml)))
                {
                    profile = (WLANProfile)serializer.Deserialize(memoryStream);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a null profileXml or a root element in another namespace,
                // is logged and returns null rather than the empty profile created above.
                LogWrapper.Logger.Error("OSRIWifiUtil.GenWlanProfileFromXml():" + ex.Message);
                profile = null;
            }
            return profile;
        }

        #region WifiInfo to JSON

        /// <summary>
        /// Has no parameterless constructor, so Json.NET builds it through this one, matching the
        /// data parameter to the JSON property by name.
        /// </summary>
        public class WifiInfo
        {
            public string Data { get; set; }

            public WifiInfo(string data)
            {
                Data = data;
            }
        }

        #endregion

        #region WLANProfile Class define

        /// <summary>
        /// The XmlRoot attributes on the nested classes below apply only when such a class is
        /// serialized on its own. As members, their element names come from each property's
        /// XmlElement, and they inherit this root's namespace.
        /// </summary>
        [Serializable]
        [XmlRoot("WLANProfile", Namespace = "http://www.microsoft.com/networking/WLAN/profile/v1", IsNullable = false)]
        public class WLANProfile
        {
            [XmlElement("name", IsNullable = false)]
            public string Name { get; set; }
            [XmlElement("SSIDConfig")]
            public SSIDConfig SSIDConfig { get; set; }
            [XmlElement("connectionType")]
            public string ConnectionType { get; set; }
            [XmlElement("connectionMode")]
            public string ConnectionMode { get; set; }
            [XmlElement("MSM")]
            public MSM MSM { get; set; }
        }

        [XmlRoot("SSIDConfig")]
        public class SSIDConfig
        {
            [XmlElement("SSID")]
            public SSID SSID { get; set; }
        }

        [XmlRoot("SSID")]
        public class SSID
        {
            [XmlElement("hex")]
            public string Hex { get; set; }
            [XmlElement("name")]
            public string Name { get; set; }
        }

        [XmlRoot("MSM")]
        public class MSM
        {
            [XmlElement("security")]
            public Security Security { get; set; }
        }

        [XmlRoot("security")]
        public class Security
        {
            [XmlElement("authEncryption")]
            public AuthEncryption AuthEncryption { get; set; }
            [XmlElement("sharedKey")]
            public SharedKey SharedKey { get; set; }
        }

        [XmlRoot("authEncryption")]
        public class AuthEncryption
        {
            [XmlElement("authentication")]
            public string Authentication { get; set; }
            [XmlElement("encryption")]
            public string Encryption { get; set; }
            [XmlElement("useOneX")]
            public string UseOneX { get; set; }
        }

        [XmlRoot("sharedKey")]
        public class SharedKey
        {
            [XmlElement("keyType")]
            public string KeyType { get; set; }
            [XmlElement("protected")]
            public string Protected { get; set; }
            [XmlElement("keyMaterial")]
            public string KeyMaterial { get; set; }
        }
        #endregion
    }
}
