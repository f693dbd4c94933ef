/*
 * Writes one log slot in the struct's field order with BinaryWriter, marshals it into
 * tRecordData_little through a pinned buffer, and checks fields across the whole record. A change
 * to field order, types, array sizes or packing would show up as a wrong value.
 */
using RendaRo;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace SharkLogTools10.Tests
{
    public class RecordDataTests
    {
        [Fact]
        public void LogSlotMarshalsIntoRecord()
        {
            // One 128-byte slot, little-endian, fields in their order and with no padding.
            MemoryStream slot = new MemoryStream(new byte[128]);
            BinaryWriter w = new BinaryWriter(slot);
            // Writes -1 through -9, so GyroX reads -1 and MagZ reads -9.
            for (short i = 1; i <= 9; i++)
                w.Write((short)-i);                 // GyroX..MagZ
            w.Write((ushort)12600);                 // BatterVolatge
            w.Write((ushort)35999);                 // Compass
            // An int literal picks the Int32 overload, giving 4 bytes to match Altitude.
            w.Write(-1234);                         // Altitude
            w.Write((ushort)150);                   // GpsSpeed
            w.Write((ushort)18000);                 // GpsCourse
            // This single byte leaves GpsAltitude at the odd offset 31, which only Pack=1 reads
            // correctly.
            w.Write((byte)11);                      // GpsStateNum
            w.Write(4321);                          // GpsAltitude
            w.Write((short)-707);                   // AttX
            w.Write((short)0);                      // AttY
            w.Write((short)707);                    // AttZ
            w.Write((short)-25);                    // VerticalSpeed
            for (ushort i = 0; i < 16; i++)
                w.Write((ushort)(1000 + i));        // Motor[8], RcInput[8]
            w.Write((byte)3);                       // FlightMode
            w.Write((short)-1);                     // HiSpdCtr[0]
            w.Write((short)2);                      // HiSpdCtr[1]
            w.Write((short)-3);                     // HiSpdCtr[2]
            w.Write((ushort)1500);                  // MotorThrottle
            w.Write((short)45);                     // GyroTemp
            w.Write((short)-6);                     // CompassError
            w.Write(1139876543);                    // Longitude
            w.Write(-223456789);                    // Latitude
            // The u suffix selects the 4-byte uint overload.
            w.Write(70000u);                        // HomeDistance
            w.Write(20260801u);                     // BuildTime
            w.Write(1785542400u);                   // GpsDateTime
            w.Write((byte)0x5A);                    // EndFlag

            // As WpfMiscFunction1.BytesToStruts does, which can't load here without WPF.
            GCHandle pinned = GCHandle.Alloc(slot.ToArray(), GCHandleType.Pinned);
            SGlobalVariable.tRecordData_little r = Marshal.PtrToStructure<SGlobalVariable.tRecordData_little>(pinned.AddrOfPinnedObject());
            pinned.Free();

            Assert.Equal(-1, r.GyroX);
            Assert.Equal(-9, r.MagZ);
            Assert.Equal(35999, r.Compass);
            Assert.Equal(-1234, r.Altitude);
            Assert.Equal(11, r.GpsStateNum);
            Assert.Equal(4321, r.GpsAltitude);
            Assert.Equal(707, r.AttZ);
            Assert.Equal(1000, r.Motor[0]);
            Assert.Equal(1015, r.RcInput[7]);
            Assert.Equal(3, r.FlightMode);
            Assert.Equal(new short[] { -1, 2, -3 }, r.HiSpdCtr);
            Assert.Equal(-6, r.CompassError);
            Assert.Equal(1139876543, r.Longitude);
            Assert.Equal(-223456789, r.Latitude);
            Assert.Equal(70000u, r.HomeDistance);
            Assert.Equal(20260801u, r.BuildTime);
            Assert.Equal(1785542400u, r.GpsDateTime);
            // EndFlag is the last byte at offset 108, so a correct value here shows that nothing
            // before it shifted.
            Assert.Equal(0x5A, r.EndFlag);
        }
    }
}
