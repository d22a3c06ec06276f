using System;
using System.Collections.Generic;

namespace ZalteRio.Devices
{
    /// <summary>What one poll of a device gave: whether it answered (else why not), the punches
    /// newer than the cursor, the users it holds (when read), its serial, firmware and clock,
    /// and how far its clock is from ours.</summary>
    public class BridgePoll
    {
        /// <summary>One punch as the device holds it: the person's code, the device's wall-clock
        /// time, its status (0..5, -1 none), verify mode (-1 none), the name when the device gives one.</summary>
        public class Record
        {
            public string Code = "";
            public DateTime Time;
            public int Status = -1;
            public int Verify = -1;
            public string Name = "";
            /// <summary>The device's own event number, where it numbers them (0 otherwise).</summary>
            public long Serial;
        }

        /// <summary>A person registered on the device.</summary>
        public class DeviceUser
        {
            public string Code = "";
            public string Name = "";
        }

        public bool Ok;
        public string Error = "";
        public List<Record> Punches = new List<Record>();
        public List<DeviceUser> Users = new List<DeviceUser>();
        public string Serial = "";
        public string Firmware = "";
        /// <summary>The device clock, "yyyy-MM-dd HH:mm:ss", "" when not read.</summary>
        public string Clock = "";
        /// <summary>Device clock less ours, in seconds.</summary>
        public int DriftSec;
    }
}
