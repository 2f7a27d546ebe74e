/*
 * Holds one device's access details and descriptive text as settable properties. unknownParameter
 * starts as an empty list, so it is not null unless it is reassigned.
 */
using System;
using System.Collections.Generic;

namespace TorraTra.Model.Devices
{
    public class DeviceEntity
    {
        public int conection { get; set; }
        public int protocol { get; set; }
        public string password { get; set; }
        public string secretKey { get; set; }
        public string username { get; set; }
        public UInt32 port { get; set; }
        public UInt32 rtspPort { get; set; }
        public string domain { get; set; }
        public string deviceName { get; set; }
        public string notes { get; set; }
        public List<object> unknownParameter = new List<object>();

        public DeviceEntity()
        {
        }
    }
}
