using System;

namespace PC_ALTADOR
{
    /// <summary>
    /// One weighing as AppendNewRecord logs it and WeighingList shows it; every value is stored as
    /// given.
    /// </summary>
    public class WeighingRecord
    {
        public DateTime Timestamp { get; }
        public string MachineName { get; }
        public string UserName { get; }
        public string ScaleName { get; }
        public long SerialNumber { get; }
        public string IP_Address { get; }
        public string ComPort { get; }
        public string Field_1 { get; }
        public string Field_2 { get; }
        public string Field_3 { get; }
        public string Brut { get; }
        public string Tare { get; }
        public string Net { get; }
        public string Unit { get; }
        public string IsManualTare { get; }

        public WeighingRecord(DateTime timestamp, string machineName, string userName, string scaleName, long serialNumber, string ip_Address, string comPort,
            string field_1, string field_2, string field_3, string brut, string tare, string net, string unit, string isManualTare)
        {
            Timestamp = timestamp;
            MachineName = machineName;
            UserName = userName;
            ScaleName = scaleName;
            SerialNumber = serialNumber;
            IP_Address = ip_Address;
            ComPort = comPort;
            Field_1 = field_1;
            Field_2 = field_2;
            Field_3 = field_3;
            Brut = brut;
            Tare = tare;
            Net = net;
            Unit = unit;
            IsManualTare = isManualTare;
        }
    }
}
