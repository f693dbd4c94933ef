using System;
using System.Windows.Controls;

namespace WaveCtr
{
    /// <summary>
    /// Waveform control: keeps the last LineDataMaxLength samples of each line and draws the shown
    /// lines into its bitmap.
    /// </summary>
    public class UC_WaveShow : UserControl
    {
        public WaveControl mWaveControl;

        public string[] LineNameList;
        // Lines chosen to be drawn; room for w_select's 48 lines before any log is loaded.
        public bool[] LineIsShow = new bool[48];
        public int LineDataMaxLength;
        public int LineDataWriteCnt;
        public bool StopInput;

        private int[][] mLineData;
        private uint[] mLineTime;
        // The view ends before this sample.
        private int mViewEnd;
        private bool mChanged;
        private bool[] mLineIsShowDrawn = new bool[0];

        public UC_WaveShow()
        {
            Image image = new Image();
            image.Stretch = System.Windows.Media.Stretch.Fill;
            Content = image;
            mWaveControl = new WaveControl(image);
            SizeChanged += (s, e) => mChanged = true;
        }

        /// <summary>
        /// Makes an empty buffer of LineDataMaxLength samples for each line.
        /// </summary>
        public void MakeLineList(string[] names)
        {
            LineNameList = names;
            if (LineIsShow.Length < names.Length)
                Array.Resize(ref LineIsShow, names.Length);
            mLineData = new int[names.Length][];
            for (int i = 0; i < names.Length; i++)
                mLineData[i] = new int[LineDataMaxLength];
            mLineTime = new uint[LineDataMaxLength];
            LineDataWriteCnt = 0;
            mViewEnd = 0;
            mChanged = true;
        }

        public void WriteDataToBuff(int line, int value, uint time)
        {
            if (StopInput)
                return;
            int index = LineDataWriteCnt % LineDataMaxLength;
            mLineData[line][index] = value;
            mLineTime[index] = time;
            mChanged = true;
        }

        public void MovePointToLast()
        {
            if (mViewEnd == LineDataWriteCnt)
                return;
            mViewEnd = LineDataWriteCnt;
            mChanged = true;
        }

        /// <summary>
        /// Draws the shown lines into the bitmap when the data, the view or LineIsShow changed.
        /// While input runs, the view follows the newest sample.
        /// </summary>
        public void UpdateWaveImage(bool follow)
        {
            if (follow && StopInput == false)
                MovePointToLast();
            if (mChanged == false && LineIsShow.AsSpan().SequenceEqual(mLineIsShowDrawn))
                return;
            if (ActualWidth < 1 || ActualHeight < 1)
                return;
            mChanged = false;
            mLineIsShowDrawn = (bool[])LineIsShow.Clone();

            int count = LineNameList == null ? 0 : Math.Min(mViewEnd, LineDataMaxLength);
            mWaveControl.DrawLines(LineNameList, mLineIsShowDrawn, mLineData, mLineTime, mViewEnd - count, count, (int)ActualWidth, (int)ActualHeight);
        }
    }
}
