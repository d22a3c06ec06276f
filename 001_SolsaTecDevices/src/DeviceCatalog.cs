/*
 * Declares the data contracts that carry devices as JSON and the helper that converts them.
 * Catalogue rows describe known products, found devices describe live hardware with its setup
 * status, and a report collects devices, errors and created queues. CanCreateQueue decides from a
 * found device's own fields whether a queue may be created for it without help.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace SolsaTec.Devices
{
    /// <summary>
    /// One row of the device catalogue: a known POS product by USB vendor and product ID, its role,
    /// driver and where the entry comes from.
    /// </summary>
    [DataContract]
    public sealed class DeviceDefinition
    {
        /// <summary>
        /// Members marked IsRequired must appear in the JSON being read, or deserialisation throws.
        /// The others may be absent and then stay null or false.
        /// </summary>
        [DataMember(IsRequired = true)] public string vid;
        [DataMember(IsRequired = true)] public string pid;
        [DataMember(IsRequired = true)] public string vendor;
        [DataMember(IsRequired = true)] public string model;
        [DataMember(IsRequired = true)] public string role;
        [DataMember(IsRequired = true)] public string driver;
        [DataMember(IsRequired = true)] public string notes;
        [DataMember(IsRequired = true)] public string source;
        [DataMember(IsRequired = true)] public string verified;
        [DataMember] public string driverUrl;
        /// <summary>How sure the catalogue is of this entry, e.g. high.</summary>
        [DataMember(IsRequired = true)] public string confidence;
        [DataMember] public string sourceType;
        [DataMember] public string usbClass;
        [DataMember] public string drawerCommand;
        [DataMember] public string[] markets;
        [DataMember] public string[] marketSources;
        [DataMember] public bool autoSetup;
        [DataMember] public bool matchPrinterClassOnly;
        [DataMember] public string connection;
        [DataMember] public string support;
        [DataMember] public string[] interfaceSources;
        [DataMember] public string marketRegion;
        [DataMember] public string availability;
    }

    [DataContract]
    public sealed class FoundDevice
    {
        /// <summary>
        /// These initialisers apply to a device built in code. DataContractJsonSerializer runs
        /// neither constructors nor initialisers, so a member missing from read JSON stays null or
        /// false instead of taking these values.
        /// </summary>
        [DataMember] public string instanceId = "";
        [DataMember] public string role = "unknown";
        [DataMember] public string vendor = "";
        [DataMember] public string model = "";
        [DataMember] public string port = "";
        [DataMember] public string queueName = "";
        [DataMember] public bool   ready;
        [DataMember] public string status = "unknown";
        [DataMember] public string driver = "none";
        [DataMember] public string driverUrl = "";
        [DataMember] public string error = "";
        [DataMember] public bool   known;
        [DataMember] public string confidence = "unverified";

        /// <summary>
        /// The Bluetooth finder overwrites this with bluetooth and also clears known, so its
        /// devices fail the first gate of CanCreateQueue.
        /// </summary>
        [DataMember] public string transport = "usb";
        [DataMember] public bool   printerClass;
        [DataMember] public bool   keyboardClass;
        [DataMember] public bool   autoSetup;

        /// <summary>
        /// True for a printer we can set up unaided: known from our own catalogue with automatic
        /// setup allowed and high confidence, a printer-class receipt or label printer on the
        /// generic text driver without error, on a USB port and with no queue yet.
        /// </summary>
        public bool CanCreateQueue
        {
            get
            {
                // All gates must pass, and the first one that fails returns false. For example, a
                // device with confidence "medium" or driver "none" is rejected here.
                if (!known || !autoSetup || confidence != "high" || !printerClass ||
                    !string.IsNullOrEmpty(error) || driver != "generic_text")
                    return false;
                if (role != "receipt_printer" && role != "label_printer") return false;
                // A null port counts as empty. USB001 passes, while USB1 and COM3 do not.
                if (!Regex.IsMatch(port ?? "", "^USB[0-9]{3,}$")) return false;
                // A device that already has a queue name is not offered another queue.
                return string.IsNullOrEmpty(queueName);
            }
        }
    }

    [DataContract]
    public sealed class DeviceReport
    {
        /// <summary>
        /// Written with every report, so its JSON carries a layout version.
        /// </summary>
        [DataMember] public int schemaVersion = 1;
        [DataMember] public List<FoundDevice> devices = new List<FoundDevice>();
        [DataMember] public List<string> errors = new List<string>();
        [DataMember] public List<string> createdQueues = new List<string>();
        [DataMember] public string firstReceiptQueue = "";
    }

    public static class DeviceJson
    {
        /// <summary>
        /// Serialises against the static type T rather than the runtime type. The UTF-8 bytes
        /// written to the memory stream are decoded back into a string.
        /// </summary>
        public static string Write<T>(T value)
        {
            using (var ms = new MemoryStream())
            {
                var s = new DataContractJsonSerializer(typeof(T));
                s.WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Reverses Write by re-encoding the string as UTF-8 and parsing it. Null input, malformed
        /// JSON or a missing required member throws rather than yielding a partial object.
        /// </summary>
        public static T Read<T>(string json)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var s = new DataContractJsonSerializer(typeof(T));
                return (T)s.ReadObject(ms);
            }
        }
    }
}
