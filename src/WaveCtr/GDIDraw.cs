/*
 * Renders a WPF visual into a new 96-dpi Pbgra32 bitmap and, as a separate step, shows the most
 * recent bitmap in the Image, so drawing and display can happen at different times.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WaveCtr
{
    /// <summary>
    /// Holds the waveform's bitmap and puts it on screen.
    /// </summary>
    public class GDIDraw
    {
        private readonly Image mImage;
        private RenderTargetBitmap mBitMap;

        public GDIDraw(Image image)
        {
            mImage = image;
        }

        public void Render(Visual visual, int width, int height)
        {
            mBitMap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            mBitMap.Render(visual);
        }

        public void RefreshBitMap()
        {
            // Source is reassigned only when a newer Render has replaced the bitmap, so repeated
            // refreshes without new drawing leave the Image alone.
            if (mImage.Source != mBitMap)
                mImage.Source = mBitMap;
        }
    }
}
