/*
 * Downloads a flight log over a USB link into a 512 KiB buffer one chunk at a time, saves it to a
 * file, and later loads such a file, reorders its circular record area, decodes fixed-size records
 * and plots their fields as oscilloscope lines. A download is a request/reply loop: each reply
 * handled in IsComComplete copies one chunk and asks for the next offset, until the device reports
 * length 0. UploadTimeOut is shared between that handler and the 20 ms timer, which counts it down
 * to detect a stalled transfer and also redraws the plot. Loading runs record_process, then
 * log_unpack, then fills the plot sample by sample, and the line-selection window decides which
 * lines are shown.
 */
using RendaRo;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WpfMiscFunction;

namespace SharkLogTools10
{
    public partial class MainWindow : Window
    {
        // 数据缓冲区大小
        public int LogBuffSize = 1024 * 512;

        /// <summary>
        /// Holds either the bytes being downloaded or, after LoadLogFromFile, the whole file, so
        /// once a file is loaded its length is not tied to LogBuffSize.
        /// </summary>
        private byte[] LogBuff;

        //log数据结构体列表
        private List<SGlobalVariable.tRecordData_little> log_data_list;

        /// <summary>
        /// Byte offset of the chunk most recently requested or received.
        /// </summary>
        private int LogUploadCount;

        /// <summary>
        /// Countdown in timer ticks: 50 ticks at 20 ms is about one second without a reply before
        /// the failure message, and 0 means no transfer is being watched.
        /// </summary>
        private int UploadTimeOut = 0;
        /// <summary>
        /// Created on demand; LoadLogFromFile reads its checkbox captions as line names even before
        /// the window is shown.
        /// </summary>
        private w_select win_line_select;

        /// <summary>
        /// Ends up holding the BuildTime of the last decoded record.
        /// </summary>
        public uint fwBulidTime_Last;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;

            //开启上位机协议解析库
            SGlobalVariable.mUsbCommunication.Open();
            // Replies can arrive on another thread; IsComComplete moves them to the UI thread
            // itself.
            SGlobalVariable.mUsbCommunication.ReceiveEvent += IsComComplete;

            //初始化数据缓冲区
            LogBuff = new byte[LogBuffSize];
            pro_GetLog.Visibility = Visibility.Hidden;
        }


        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SGlobalVariable.mUsbCommunication.Init(this);
            //读取飞机数据定时器
            DispatcherTimer timerWave = new DispatcherTimer();
            // Each tick decrements the upload countdown and redraws the plot, so this interval
            // sets both the timeout resolution and the refresh rate.
            timerWave.Interval = TimeSpan.FromMilliseconds(20);
            timerWave.IsEnabled = true;
            timerWave.Tick += TimerWave_Tick;
        }

        //读取Log数据
        private void button_Click_GetLog(object sender, RoutedEventArgs e)
        {
            // The progress indicator is shown before the link check and hidden again in the else
            // branch when there is no link.
            pro_GetLog.Visibility = Visibility.Visible;
            //如果打开了飞控串口
            if (SGlobalVariable.mUsbCommunication.IsLinkFail == false)
            {
                //超时检测
                UploadTimeOut = 50;
                //上传起始地址
                LogUploadCount = 0;
                //发送起始 地址
                // The request payload is the 4-byte offset to read from. A download always starts
                // at offset 0.
                byte[] u32 = BitConverter.GetBytes(LogUploadCount);
                SGlobalVariable.mUsbCommunication.UsbPackToUart(ref u32, SGlobalVariable.CI_RequestLog, 4);
            }
            else
            {
                pro_GetLog.Visibility = Visibility.Hidden;
                System.Windows.MessageBox.Show("no connect.", "error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 接收到数据的处理事件
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="databuf"></param>
        /// <param name="dlen"></param>
        private void IsComComplete(byte cmd, byte[] databuf, int dlen)
        {
            //不在界面线程时，转到界面线程处理
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                // Invoke is synchronous, so the receiving thread waits until the UI thread has
                // handled the reply, and replies are handled one at a time in arrival order.
                Dispatcher.Invoke(new HidUsbCommunication.Evnet_ReceiveEvent(IsComComplete), cmd, databuf, dlen);
                return;
            }
            //如果是log数据
            if (cmd == SGlobalVariable.CI_RequestLog)
            {
                // A reply needs at least the 4-byte offset and the 4-byte length; shorter ones are
                // dropped without restarting the timeout.
                if (databuf == null || databuf.Length < 8)
                    return;
                //获取log上传起始地址
                LogUploadCount = BitConverter.ToInt32(databuf, 0);
                //获取数据长度
                int lenUpload = BitConverter.ToInt32(databuf, 4);
                // Any reply with both fields restarts the one-second timeout, whatever its length
                // value.
                UploadTimeOut = 50;
                // The window title shows the current offset as a plain progress readout.
                Title = LogUploadCount.ToString();
                if (lenUpload > 0)
                {
                    // A chunk must fit both in the reply and in LogBuff; for example, offset
                    // 524000 with 512 bytes exceeds 524288 - 512 = 523776, so it is dropped, no
                    // next request is sent and the timer later reports failure.
                    if (lenUpload > databuf.Length - 8 || LogUploadCount < 0 || LogUploadCount > LogBuff.Length - lenUpload)
                        return;
                    // Chunks are written at the offset the device reports, not at a locally
                    // tracked position.
                    Array.Copy(databuf, 8, LogBuff, LogUploadCount, lenUpload);
                    //请求下一个数据包
                    // The next request asks for the offset just past this chunk. For example, 0
                    // plus a 256-byte chunk asks for offset 256.
                    byte[] u32 = BitConverter.GetBytes(LogUploadCount + lenUpload);
                    SGlobalVariable.mUsbCommunication.UsbPackToUart(ref u32, SGlobalVariable.CI_RequestLog, 4);
                }
                else if (lenUpload == 0)
                {
                    // Length 0 ends the transfer; clearing the countdown keeps the timer from
                    // reporting failure while the save dialog is open.
                    UploadTimeOut = 0;
                    // 处理Log数据，将保存文件路径，写入上位机本地

                    try
                    {
                        SaveFileDialog saveFileDialog = new SaveFileDialog();
                        saveFileDialog.FileName = "shark_log.xlog"; // 默认文件名
                        // On cancel, the return skips hiding the progress indicator.
                        if (saveFileDialog.ShowDialog() == false)
                            return;
                        // The whole buffer is written, so bytes past the last received chunk keep
                        // whatever they held before.
                        string sFileName = saveFileDialog.FileName;
                        // 把数据写入文件
                        File.WriteAllBytes(sFileName, LogBuff);
                    }
                    catch (Exception)
                    {
                        System.Windows.MessageBox.Show("Save file Error");
                    }
                    pro_GetLog.Visibility = Visibility.Hidden;
                }
                else if (lenUpload == -1)
                {
                    // Length -1 means the device has no log; other negative lengths match no
                    // branch and are ignored.
                    pro_GetLog.Visibility = Visibility.Hidden;
                    System.Windows.MessageBox.Show("Log system is not available !!!", "", MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// log数据处理(查找bufid)
        /// </summary>
        private void record_process()
        {
            int i, j;
            Int16 sumLen;
            uint rBuffStart;
            // The 16-bit value at byte 2 is where the record area begins; the 32-bit entries from
            // byte 4 up to it are positions inside that area.
            sumLen = BitConverter.ToInt16(LogBuff, 2);
            if (sumLen < 0 || sumLen > LogBuff.Length)
                throw new InvalidDataException("Invalid log header length.");
            rBuffStart = 0;
            // Scans for the first 0xFFFFFFFF entry and steps back to the entry before it; if no
            // such entry exists, rBuffStart keeps the last entry read.
            for (i = 4; i < sumLen; i += 4)
            {
                rBuffStart = BitConverter.ToUInt32(LogBuff, i);
                if (rBuffStart == uint.MaxValue)
                {
                    i = i - 4;
                    rBuffStart = BitConverter.ToUInt32(LogBuff, i);
                    break;
                }
            }
            // The start must lie within [sumLen, LogBuff.Length]; this also rejects the 0 left
            // when the header holds no entries, unless sumLen is 0.
            if (rBuffStart < sumLen || rBuffStart > LogBuff.Length)
                throw new InvalidDataException("Invalid log record start.");
            int LogDataLen = LogBuff.Length - sumLen;
            //备份信息的起始位置
            j = (int)rBuffStart;
            i = LogBuff.Length - (int)rBuffStart;

            byte[] log = new byte[LogDataLen];
            // Rotates the record area so the bytes from rBuffStart to the end come first, then the
            // bytes from sumLen up to rBuffStart; for example, with 524288 bytes, sumLen 256 and
            // rBuffStart 1000, 523288 bytes are copied, then 744, 524032 in all.
            Array.Copy(LogBuff, j, log, 0, i);
            Array.Copy(LogBuff, sumLen, log, i, (int)rBuffStart - sumLen);
            log_unpack(ref log);
        }
        /// <summary>
        /// 数据拆解
        /// </summary>
        /// <param name="tLogBuff"></param>
        private void log_unpack(ref byte[] tLogBuff)
        {
            SGlobalVariable.tRecordData_little log_data = new SGlobalVariable.tRecordData_little { };
            // Each record sits in a 128-byte slot, and only the first Marshal.SizeOf bytes of each
            // slot are decoded.
            int len = Marshal.SizeOf(log_data.GetType());
            byte[] bytearray = new byte[len];
            int ARR_LENGHT = 128;
            log_data_list = new List<SGlobalVariable.tRecordData_little>();
            for (int i = 0; i < tLogBuff.Length; i += ARR_LENGHT)
            {
                // If the last slot has fewer than len bytes left, Array.Copy throws;
                // LoadLogFromFile catches this and shows the exception.
                Array.Copy(tLogBuff, i, bytearray, 0, len);
                log_data = (SGlobalVariable.tRecordData_little)WpfMiscFunction1.BytesToStruts(bytearray, log_data.GetType());
                // Slots whose end flag is not 0x5A are skipped, so the list holds only the
                // accepted records, in rotated buffer order.
                if (log_data.EndFlag == 0x5A)  //判断结尾标志是否正确
                {
                    log_data_list.Add(log_data); //添加到任务列表
                }
            }
            // Shows how many records were accepted.
            System.Windows.MessageBox.Show(log_data_list.Count.ToString());
        }

        /// <summary>
        /// 波形数据写入
        /// </summary>
        /// <param name="dlist"></param>
        private void WriteWaveData(int[] dlist, uint UnixDataTime)
        {
            //注意数据来源是否正确，不正确该次数据将写入到错误的线条
            if (osc1.LineNameList == null)
                return;

            { // 单次发送数据

                // Writes min(dlist.Length, line count) values, each to the line with the same
                // index; for example, 48 values and 40 lines write only the first 40.
                int linecnt = osc1.LineNameList.Length;
                if (dlist.Length < osc1.LineNameList.Length)
                    linecnt = dlist.Length;

                for (int i = 0; i < linecnt; i++)
                {
                    osc1.WriteDataToBuff(i, dlist[i], UnixDataTime);
                }
                // The write counter advances once per sample, not once per value.
                osc1.LineDataWriteCnt++;
            }
        }

        /// <summary>
        /// 读取已经保存的log数据
        /// </summary>
        /// <param name="fpath"></param>
        private void LoadLogFromFile(string fpath)
        {
            Title = fpath;
            try
            {
                // If decoding fails, the error is shown and the plot is left untouched, though
                // LogBuff already holds the file contents.
                LogBuff = File.ReadAllBytes(fpath);
                record_process();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return;
            }
            // The selection window is created here, without being shown, only to read its checkbox
            // captions as line names.
            if (win_line_select == null)
                win_line_select = new w_select();
            string[] LineNameList = new string[win_line_select.cb_line_enable.Count];
            for (int i = 0; i < win_line_select.cb_line_enable.Count; i++)
                LineNameList[i] = win_line_select.cb_line_enable[i].Content.ToString();

            //波形数据结构体
            SGlobalVariable.tRecordData_little data = new SGlobalVariable.tRecordData_little { };
            //数据个数计数
            int cnt = 0;
            // tmp has one slot per checkbox and each record fills 48 of them, so the selection
            // window must define at least 48 checkboxes or the indexing throws.
            int[] tmp = new int[LineNameList.Length];

            //更改数据长度
            osc1.LineDataMaxLength = log_data_list.Count;
            osc1.MakeLineList(LineNameList);
            // Input stays enabled while the samples are written and is disabled again after the
            // last one.
            osc1.StopInput = false;
            for (int i = 0; i < log_data_list.Count; i++)
            {
                //读取飞机数据
                data = log_data_list[i];

                //重新用总个数计数
                cnt = 0;
                //结构体中的数据永久保存到数组中，顺便根据需求进行单位转换
                tmp[cnt++] = (int)(data.GyroX / 10);
                // Divided values are cast to int, which truncates toward zero, so a raw 57 divided
                // by 10 plots as 5.
                tmp[cnt++] = (int)(data.GyroY / 10);
                tmp[cnt++] = (int)(data.GyroZ / 10);

                tmp[cnt++] = (int)(data.AccX);
                tmp[cnt++] = (int)(data.AccY);
                tmp[cnt++] = (int)(data.AccZ);

                tmp[cnt++] = (int)(data.MagX);
                tmp[cnt++] = (int)(data.MagY);
                tmp[cnt++] = (int)(data.MagZ);


                tmp[cnt++] = (int)(data.BatterVolatge);
                tmp[cnt++] = (int)(data.Compass / 100);
                tmp[cnt++] = (int)(data.Altitude);

                tmp[cnt++] = (int)(data.GpsSpeed / 10);
                tmp[cnt++] = (int)(data.GpsCourse / 100);
                tmp[cnt++] = (int)(data.GpsStateNum);
                tmp[cnt++] = (int)(data.GpsAltitude / 10);

                //弧度单位不方便观察，转换为角度值
                tmp[cnt++] = (int)(Math.Asin(data.AttX / 1000d) / Math.PI * 1800d);
                // Both attitude values become tenths of a degree (radians / π × 1800); for
                // example, AttX 500 gives asin(0.5) = π/6, plotted as 300, and AttY 1000 with AttZ
                // 0 gives π/2, plotted as 900.
                tmp[cnt++] = (int)(Math.Atan2((data.AttY / 1000d), (data.AttZ / 1000d)) / Math.PI * 1800d);
                tmp[cnt++] = (int)(data.VerticalSpeed);


                //垂直轴加速度的差值，用于观察惯性加速度剔除效果
                tmp[cnt++] = (int)(data.AccX - data.AttX);
                // These three lines plot Acc minus Att on each axis.
                tmp[cnt++] = (int)(data.AccY - data.AttY);
                tmp[cnt++] = (int)(data.AccZ - data.AttZ);


                // The order of these assignments fixes which checkbox line each field lands on, so
                // inserting a field shifts every later line.
                tmp[cnt++] = (int)(data.Motor[0]);
                tmp[cnt++] = (int)(data.Motor[1]);
                tmp[cnt++] = (int)(data.Motor[2]);
                tmp[cnt++] = (int)(data.Motor[3]);
                tmp[cnt++] = (int)(data.Motor[4]);
                tmp[cnt++] = (int)(data.Motor[5]);
                tmp[cnt++] = (int)(data.Motor[6]);
                tmp[cnt++] = (int)(data.Motor[7]);

                tmp[cnt++] = (int)(data.RcInput[0]);
                tmp[cnt++] = (int)(data.RcInput[1]);
                tmp[cnt++] = (int)(data.RcInput[2]);
                tmp[cnt++] = (int)(data.RcInput[3]);
                tmp[cnt++] = (int)(data.RcInput[4]);
                tmp[cnt++] = (int)(data.RcInput[5]);
                tmp[cnt++] = (int)(data.RcInput[6]);
                tmp[cnt++] = (int)(data.RcInput[7]);

                tmp[cnt++] = (int)(data.FlightMode);

                // HiSpdCtr index 1 is written before index 0, so it occupies the earlier line.
                tmp[cnt++] = (int)(data.HiSpdCtr[1]);
                tmp[cnt++] = (int)(data.HiSpdCtr[0]);
                tmp[cnt++] = (int)(data.HiSpdCtr[2]);

                tmp[cnt++] = (int)(data.MotorThrottle);
                tmp[cnt++] = (int)(data.GyroTemp);
                tmp[cnt++] = (int)(data.CompassError);

                tmp[cnt++] = (int)(data.Longitude);
                tmp[cnt++] = (int)(data.Latitude);
                tmp[cnt++] = (int)(data.HomeDistance);

                // Each record overwrites this, so the label shows the last record's build time, or
                // the earlier value when no records were decoded.
                fwBulidTime_Last = data.BuildTime;
                //写入绘图数据
                WriteWaveData(tmp, data.GpsDateTime);
            }
            //显示固件版本
            L_FwBulitTime.Content = "fwVer:" + fwBulidTime_Last.ToString();
            osc1.MovePointToLast();
            osc1.StopInput = true;
        }

        private void TimerWave_Tick(object sender, EventArgs e)
        {
            // Counts down once per tick; the message appears on the tick that reaches 1, the next
            // tick brings it to 0, and nothing more is reported.
            if (UploadTimeOut > 0)
            {
                UploadTimeOut--;
                if (UploadTimeOut == 1)
                    System.Windows.MessageBox.Show("Failed to upload data...", "error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // 波形数据滚动
            osc1.UpdateWaveImage(true);
            //单次刷新位图 
            osc1.mWaveControl.mGDIDraw.RefreshBitMap();
        }

        private void button_Click_LoadLog1(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // 设置默认文件名  
            openFileDialog.FileName = "*.xlog";
            // 显示打开文件对话框  
            if (openFileDialog.ShowDialog() == false)
                return;

            LoadLogFromFile(openFileDialog.FileName);
            // Opens the line-selection window after every load attempt, including one that showed
            // an error.
            button_Click_SelectLine(null, null);
        }

        private void button_Click_SelectLine(object sender, RoutedEventArgs e)
        {
            if (win_line_select == null)
                win_line_select = new w_select();
            else
            {
                // A window that is not visible, including a closed one, is replaced, because a WPF
                // window cannot be shown again after Close.
                if (win_line_select.IsVisible == false)
                {
                    win_line_select.Close();
                    win_line_select = new w_select();
                }
            }
            // When a visible window is reused the handler is added again and runs once per
            // subscription; each run recomputes every flag, so the result is the same.
            win_line_select.EvnetLineIsClick += Win_line_select_EvnetLineIsClick;
            win_line_select.Show();
        }

        private void Win_line_select_EvnetLineIsClick(CheckBox cb)
        {
            // Copies every checkbox state by index rather than only the clicked one, and an
            // indeterminate state counts as hidden.
            for (int i = 0; i < win_line_select.cb_line_enable.Count; i++)
                osc1.LineIsShow[i] = win_line_select.cb_line_enable[i].IsChecked ?? false;
        }
    }
}
