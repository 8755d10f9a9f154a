/*
 * Collects up to a fixed number of bright pixels while keeping them apart. The scans pass each
 * pixel brighter than the current cut-off to Add, which upgrades a nearby kept pixel or takes over
 * a slot, then recomputes the cut-off and returns it to the scan. Kept pixels persist across
 * scans.
 */
namespace imagelib
{
    public class PixelAndItensity
    {
        public int _x;
        public int _y;
        public int _intensity;

        public PixelAndItensity(int x, int y, int intensity)
        {
            _x = x;
            _y = y;
            _intensity = intensity;
        }
    }

    public class TopNPixels
    {
        private PixelAndItensity[] _pixels;
        
        /// <summary>
        /// The cut-off is -1 while a slot is empty and the lowest kept intensity once _pixels is
        /// full. The index names the next slot to overwrite: the first empty one, or else the first
        /// holding that lowest intensity.
        /// </summary>
        private int _minDistanceSquare;
        private int _minIntensity;
        private int _indexOfPixelWithMinItensity;

        public PixelAndItensity[] Pixels
        {
            get { return _pixels; }
        }

        public TopNPixels(int size, int minDistance)
        {
            _pixels = new PixelAndItensity[size];
            // Squared so Add can compare squared distances without a square root.
            _minDistanceSquare = minDistance*minDistance;
            _minIntensity = -1;
            _indexOfPixelWithMinItensity = 0;
        }

        public void GetTopNPixels(Image<int> image, int N, int minPixelDistance)
        {
            // Starting from the stored cut-off lets repeated calls build on the same set; a pixel
            // equal to the cut-off is skipped.
            int minIntensity = _minIntensity;

            for (int i = 0, maxI = image.Width * image.Height; i < maxI; i++)
            {
                if (image.Data[i] > minIntensity)
                {
                    PixelAndItensity newPixel = new PixelAndItensity(i % image.Width, i / image.Width, image.Data[i]);
                    minIntensity = Add(newPixel);
                }
            }
        }

        public void GetTopNPixelsOnArea(Image<short> image, int x0, int y0, int x1, int y1, int N, int minPixelDistance)
        {
            int minIntensity = _minIntensity;

            // Make sure point are in correct order. It's required for correct offset calculation.
            if (x0 > x1)
            {
                int t = x0; x0 = x1; x1 = t;
            }

            if (y0 > y1)
            {
                int t = y0; y0 = y1; y1 = t;
            }
            // Same walk as Processing.MaxGrayscaleIntensityOnArea: columns x0..x1-1 of rows
            // y0..y1-1, or only row y0 when y0 equals y1.
            int i = y0 * image.Width + x0;
            int inRowMax = i + x1 - x0;
            int i2Max = y1 * image.Width + x1;

            short[] data = image.Data;

            while (i < i2Max)
            {
                for (; i < inRowMax; i++)
                {
                    if (minIntensity < data[i])
                    {
                        PixelAndItensity newPixel = new PixelAndItensity(i % image.Width, i / image.Width, data[i]);
                        minIntensity = Add(newPixel);
                    }
                }
                inRowMax += image.Width;

                if (inRowMax >= i2Max)
                {
                    break;
                }

                i += image.Width - x1 + x0;
            }
        }

        private int Add(PixelAndItensity newPixel)
        {
            // O(N)
            // N - size of _pixels array.

            int N = _pixels.Length;
            // Only the first kept pixel closer than the minimum distance is weighed. The new pixel
            // replaces it in place if brighter and is dropped otherwise. With minDistance 3, (5,
            // 5) and (6, 7) are 5 apart squared, under 9, so they compete.
            for (int i1 = 0; i1 < N && _pixels[i1] != null; i1++)
            {
                int dx = _pixels[i1]._x - newPixel._x;
                int dy = _pixels[i1]._y - newPixel._y;
                int distSquare = dx * dx + dy * dy;
                if (distSquare < _minDistanceSquare)
                {
                    if (_pixels[i1]._intensity < newPixel._intensity)
                    {
                        _pixels[i1] = newPixel;
                        UpdateMinIntensity();       // O(N)
                    }
                    return _minIntensity;
                }
            }

            // With no kept pixel nearby, the new one fills the first empty slot or evicts the
            // weakest.
            _pixels[_indexOfPixelWithMinItensity] = newPixel;
            UpdateMinIntensity();       // O(N)

            return _minIntensity;
        }

        private void UpdateMinIntensity()
        {
            // O(N)

            int N = _pixels.Length;
            // Add fills slot 0 before this first runs.
            _minIntensity = _pixels[0]._intensity;
            _indexOfPixelWithMinItensity = 0;
            for (int i = 1; i < N; i++)
            {
                // The first empty slot becomes the next target and the cut-off drops to -1, so
                // slots fill front to back.
                if (_pixels[i] == null)
                {
                    _minIntensity = -1;
                    _indexOfPixelWithMinItensity = i;
                    return;
                }

                if (_pixels[i]._intensity < _minIntensity)
                {
                    _minIntensity = _pixels[i]._intensity;
                    _indexOfPixelWithMinItensity = i;
                }
            }
        }
    }
}
