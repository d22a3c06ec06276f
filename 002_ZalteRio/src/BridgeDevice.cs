using System;

namespace ZalteRio.Devices
{
    /// <summary>
    /// One attendance device the LAN bridge polls: its protocol ("zk", "hik" or "anviz"), where
    /// it is (host and port; 0 takes the protocol's usual port), its secrets (the ZK comm key,
    /// the Hikvision account), the device number, and the cursor of what was read last.
    /// </summary>
    public class BridgeDevice
    {
        public string Id = "";
        public string Name = "";
        public string Brand = "zk";
        public string Host = "";
        public int Port;
        /// <summary>The ZK comm key (digits), "" for none.</summary>
        public string Key = "";
        public string User = "";
        public string Password = "";
        public uint DeviceNo = 1;
        public bool Enabled = true;
        public string LastError = "";
        /// <summary>The device time of the newest punch read, "yyyy-MM-dd HH:mm:ss", "" before the first read.</summary>
        public string LastTime = "";
        /// <summary>The newest event serial read (Hikvision), 0 before the first.</summary>
        public long LastSerial;
        public int Users;

        /// <summary>"" when the device can be polled, else the text key of what is wrong.</summary>
        public string Check()
        {
            if (Brand != "zk" && Brand != "hik" && Brand != "anviz") return "att_br_err_brand";
            string h = (Host ?? "").Trim();
            if (h.Length == 0 || h.Length > 253) return "att_br_err_host";
            foreach (char c in h)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == ':' || c == '_'))
                    return "att_br_err_host";
            if (Port < 0 || Port > 65535) return "att_br_err_port";
            if (Key.Length > 0)
            {
                long k;
                if (!long.TryParse(Key, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out k) || k > 999999)
                    return "att_br_err_key";
            }
            if (Brand == "hik" && User.Length == 0) return "att_br_err_user";
            if (DeviceNo == 0) return "att_br_err_device_no";
            return "";
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("name", Name).Set("brand", Brand).Set("host", Host).Set("port", Port)
                .Set("key", Key).Set("user", User).Set("password", Password).Set("device_no", (long)DeviceNo)
                .Set("enabled", Enabled).Set("last_error", LastError).Set("last_time", LastTime)
                .Set("last_serial", LastSerial).Set("users", Users);
        }

        /// <summary>Null for a record without an id or host.</summary>
        public static BridgeDevice FromJson(object v)
        {
            if (v == null) return null;
            long no = JsonText.Long(v, "device_no", 1);
            var b = new BridgeDevice
            {
                Id = JsonText.Str(v, "id"), Name = JsonText.Str(v, "name"), Brand = JsonText.Str(v, "brand", "zk"),
                Host = JsonText.Str(v, "host"), Port = JsonText.Int(v, "port"), Key = JsonText.Str(v, "key"),
                User = JsonText.Str(v, "user"), Password = JsonText.Str(v, "password"),
                DeviceNo = no > 0 && no <= uint.MaxValue ? (uint)no : 1u, Enabled = JsonText.Bool(v, "enabled", true),
                LastError = JsonText.Str(v, "last_error"), LastTime = JsonText.Str(v, "last_time"),
                LastSerial = JsonText.Long(v, "last_serial"), Users = JsonText.Int(v, "users")
            };
            return b.Id.Length > 0 && b.Host.Length > 0 ? b : null;
        }
    }
}
