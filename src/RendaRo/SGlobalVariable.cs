using System.Runtime.InteropServices;

namespace RendaRo
{
    public static class SGlobalVariable
    {
        /// <summary>
        /// The one USB link to the flight controller that the program uses.
        /// </summary>
        public static HidUsbCommunication mUsbCommunication = new HidUsbCommunication();

        /// <summary>
        /// Command id of a log request and of the device's log replies.
        /// </summary>
        public const byte CI_RequestLog = 0x20;

        /// <summary>
        /// One flight record, little-endian, at the start of each 128-byte log slot. EndFlag is
        /// 0x5A in a good record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tRecordData_little
        {
            public short GyroX;
            public short GyroY;
            public short GyroZ;
            public short AccX;
            public short AccY;
            public short AccZ;
            public short MagX;
            public short MagY;
            public short MagZ;
            public ushort BatterVolatge;
            // Hundredths of a degree.
            public ushort Compass;
            public int Altitude;
            public ushort GpsSpeed;
            // Hundredths of a degree.
            public ushort GpsCourse;
            public byte GpsStateNum;
            public int GpsAltitude;
            // Attitude unit vector, each part times 1000.
            public short AttX;
            public short AttY;
            public short AttZ;
            public short VerticalSpeed;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public ushort[] Motor;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public ushort[] RcInput;
            public byte FlightMode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public short[] HiSpdCtr;
            public ushort MotorThrottle;
            public short GyroTemp;
            public short CompassError;
            // Degrees times 1e7.
            public int Longitude;
            public int Latitude;
            public uint HomeDistance;
            public uint BuildTime;
            // GPS time, Unix seconds.
            public uint GpsDateTime;
            public byte EndFlag;
        }
    }
}
