using HidSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace RendaRo
{
    /// <summary>
    /// The USB HID link to the flight controller. A frame is FrameHead1, FrameHead2, cmd, a 16-bit
    /// little-endian data length, the data and a checksum (the low byte of the sum of cmd, the
    /// length bytes and the data). Frames are carried in HID reports whose first byte is the
    /// report id 0; a frame may span several reports, and the rest of the last one is padded
    /// with zeros.
    /// </summary>
    public class HidUsbCommunication
    {
        public delegate void Evnet_ReceiveEvent(byte cmd, byte[] databuf, int dlen);
        /// <summary>
        /// Raised on the reading thread once for each good frame.
        /// </summary>
        public event Evnet_ReceiveEvent ReceiveEvent;

        // The flight controller's USB ids.
        public const int VendorId = 0x0483;
        public const int ProductId = 0x5750;

        internal const byte FrameHead1 = 0xAA;
        internal const byte FrameHead2 = 0x55;

        private const int WM_DEVICECHANGE = 0x0219;

        private HidStream mStream;
        private int mOutputReportLength;

        // Receiving state: which part of a frame the next byte belongs to.
        private int mRxState;
        private byte mRxCmd;
        private int mRxLen;
        private int mRxCnt;
        private byte mRxSum;
        private byte[] mRxData;

        public bool IsLinkFail { get; private set; } = true;

        /// <summary>
        /// Opens the flight controller and starts reading from it. Without a device, the link
        /// stays failed.
        /// </summary>
        public void Open()
        {
            HidDevice device = DeviceList.Local.GetHidDeviceOrNull(VendorId, ProductId);
            HidStream stream;
            if (device == null || device.TryOpen(out stream) == false)
                return;
            stream.ReadTimeout = Timeout.Infinite;
            mOutputReportLength = device.GetMaxOutputReportLength();
            mStream = stream;
            IsLinkFail = false;
            int inputReportLength = device.GetMaxInputReportLength();
            Thread reader = new Thread(() => ReadLoop(stream, inputReportLength));
            reader.IsBackground = true;
            reader.Start();
        }

        /// <summary>
        /// Watches the window's device messages, so that a controller plugged in later is opened.
        /// </summary>
        public void Init(Window win)
        {
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(win).Handle);
            source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE && IsLinkFail)
                Open();
            return IntPtr.Zero;
        }

        /// <summary>
        /// Sends the first len bytes of buf as one frame with the command cmd.
        /// </summary>
        public void UsbPackToUart(ref byte[] buf, byte cmd, int len)
        {
            if (IsLinkFail)
                return;
            try
            {
                foreach (byte[] report in PackReports(buf, cmd, len, mOutputReportLength))
                    mStream.Write(report);
            }
            catch (Exception)
            {
                CloseLink();
            }
        }

        /// <summary>
        /// Frames the first len bytes of buf and splits the frame into reports of reportLength
        /// bytes.
        /// </summary>
        internal static List<byte[]> PackReports(byte[] buf, byte cmd, int len, int reportLength)
        {
            byte[] frame = new byte[len + 6];
            frame[0] = FrameHead1;
            frame[1] = FrameHead2;
            frame[2] = cmd;
            frame[3] = (byte)len;
            frame[4] = (byte)(len >> 8);
            Array.Copy(buf, 0, frame, 5, len);
            for (int i = 2; i < len + 5; i++)
                frame[len + 5] += frame[i];

            List<byte[]> reports = new List<byte[]>();
            for (int i = 0; i < frame.Length; i += reportLength - 1)
            {
                byte[] report = new byte[reportLength];
                Array.Copy(frame, i, report, 1, Math.Min(reportLength - 1, frame.Length - i));
                reports.Add(report);
            }
            return reports;
        }

        private void ReadLoop(HidStream stream, int reportLength)
        {
            byte[] report = new byte[reportLength];
            try
            {
                for (; ; )
                    ReceiveReport(report, stream.Read(report, 0, report.Length));
            }
            catch (Exception)
            {
                // Unplugged, or the read failed.
                if (stream == mStream)
                    CloseLink();
            }
        }

        private void CloseLink()
        {
            IsLinkFail = true;
            mStream.Dispose();
        }

        /// <summary>
        /// Parses the first count bytes of an input report, its report id left out.
        /// </summary>
        internal void ReceiveReport(byte[] report, int count)
        {
            for (int i = 1; i < count; i++)
                ReceiveByte(report[i]);
        }

        private void ReceiveByte(byte b)
        {
            switch (mRxState)
            {
                case 0:
                    if (b == FrameHead1)
                        mRxState = 1;
                    break;
                case 1:
                    if (b == FrameHead2)
                        mRxState = 2;
                    else if (b != FrameHead1)
                        mRxState = 0;
                    break;
                case 2:
                    mRxCmd = b;
                    mRxSum = b;
                    mRxState = 3;
                    break;
                case 3:
                    mRxLen = b;
                    mRxSum += b;
                    mRxState = 4;
                    break;
                case 4:
                    mRxLen |= b << 8;
                    mRxSum += b;
                    mRxData = new byte[mRxLen];
                    mRxCnt = 0;
                    mRxState = mRxLen > 0 ? 5 : 6;
                    break;
                case 5:
                    mRxData[mRxCnt++] = b;
                    mRxSum += b;
                    if (mRxCnt == mRxLen)
                        mRxState = 6;
                    break;
                default:
                    // A frame whose checksum does not match is dropped.
                    mRxState = 0;
                    if (b == mRxSum && ReceiveEvent != null)
                        ReceiveEvent(mRxCmd, mRxData, mRxLen);
                    break;
            }
        }
    }
}
