// Stand-in for OpenNETCF's GraphicsEx and CopyPixelOperation (OpenNETCF.Drawing), screen copies on
// Windows CE. Here the copy is handed on to System.Drawing's Graphics.CopyFromScreen.
using System;
using System.Drawing;

namespace OpenNETCF.Drawing
{
    public enum CopyPixelOperation
    {
        SourceCopy = System.Drawing.CopyPixelOperation.SourceCopy
    }

    public class GraphicsEx : IDisposable
    {
        private Graphics _graphics;

        private GraphicsEx(Graphics graphics)
        {
            _graphics = graphics;
        }

        public static GraphicsEx FromGraphics(Graphics graphics)
        {
            return new GraphicsEx(graphics);
        }

        public void CopyFromScreen(int sourceX, int sourceY, int destinationX, int destinationY, Size blockRegionSize, CopyPixelOperation copyPixelOperation)
        {
            _graphics.CopyFromScreen(sourceX, sourceY, destinationX, destinationY, blockRegionSize,
                (System.Drawing.CopyPixelOperation)copyPixelOperation);
        }

        // The Graphics belongs to the caller, who disposes it; this only lets go of it.
        public void Dispose()
        {
            _graphics = null;
        }
    }
}
