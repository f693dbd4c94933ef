/*
 * Checks the frame layer without a device. PackReports builds 65-byte reports, ReceiveReport feeds
 * them to the parser, and the ReceiveEvent handler records the cmd and data of each frame
 * delivered.
 */
using RendaRo;
using System;
using System.Collections.Generic;
using Xunit;

namespace SharkLogTools10.Tests
{
    public class HidUsbCommunicationTests
    {
        /// <summary>
        /// One report-id byte followed by 64 frame bytes per report.
        /// </summary>
        private const int ReportLength = 65;

        private readonly HidUsbCommunication link = new HidUsbCommunication();
        private readonly List<Tuple<byte, byte[]>> received = new List<Tuple<byte, byte[]>>();

        public HidUsbCommunicationTests()
        {
            link.ReceiveEvent += (cmd, databuf, dlen) =>
            {
                // Each delivered buffer must be exactly the frame's data length.
                Assert.Equal(databuf.Length, dlen);
                received.Add(Tuple.Create(cmd, databuf));
            };
        }

        private void Feed(byte[] buf, int len)
        {
            foreach (byte[] report in HidUsbCommunication.PackReports(buf, SGlobalVariable.CI_RequestLog, len, ReportLength))
                link.ReceiveReport(report, report.Length);
        }

        [Fact]
        public void GetLogRequestAndReplyEachComeOutAsOneFrame()
        {
            // The request that Get Log sends: offset 0.
            byte[] request = BitConverter.GetBytes(0);
            // The 10-byte frame fits in a single report.
            Feed(request, 4);

            // The reply: offset 256, then a 300-byte chunk, which spans several reports; its data
            // holds header bytes too.
            byte[] reply = new byte[308];
            BitConverter.GetBytes(256).CopyTo(reply, 0);
            BitConverter.GetBytes(300).CopyTo(reply, 4);
            for (int i = 8; i < reply.Length; i++)
                reply[i] = (byte)(i * 37);
            // Header bytes inside the data check that the parser counts data by length instead of
            // resynchronising on them.
            reply[8] = 0xAA;
            reply[9] = 0x55;
            // A stray header byte before the frame.
            link.ReceiveReport(new byte[] { 0, 0xAA }, 2);
            // The stray 0xAA moves the parser to state 1, and the frame's own 0xAA keeps it there,
            // so its 0x55 still syncs. The 314-byte frame spans 5 reports of 64 bytes.
            Feed(reply, reply.Length);

            Assert.Equal(2, received.Count);
            Assert.Equal(SGlobalVariable.CI_RequestLog, received[0].Item1);
            Assert.Equal(request, received[0].Item2);
            Assert.Equal(SGlobalVariable.CI_RequestLog, received[1].Item1);
            Assert.Equal(reply, received[1].Item2);
        }

        [Fact]
        public void FrameWithBadChecksumIsDroppedAndNextFrameStillArrives()
        {
            byte[] request = BitConverter.GetBytes(512);
            // The 10-byte frame fits in one report, so the first report is the whole frame.
            byte[] bad = HidUsbCommunication.PackReports(request, SGlobalVariable.CI_RequestLog, 4, ReportLength)[0];
            // Report id, 2 header bytes, cmd, 2 length bytes, 4 data bytes, then the checksum.
            bad[10]++;
            link.ReceiveReport(bad, bad.Length);
            // A checksum mismatch returns the parser to state 0 without raising the event.
            Assert.Empty(received);

            // Since the state was reset, the next good frame is parsed normally.
            Feed(request, 4);
            Assert.Single(received);
            Assert.Equal(request, received[0].Item2);
        }
    }
}
