/*
 * Scales a width and height so the longer side fits within a maximum while keeping the aspect
 * ratio.
 */
namespace NorneVia{
    using System;

    static class Utils
       {

        public static Size calculateNewDimensions(int maxRes, int width, int height)
        {

            // Capping maxRes at the longer side keeps mod at or below 1, so images are never
            // enlarged.
            maxRes = Math.Min(maxRes, Math.Max(width, height));
            var mod = 1f;
            if (width > height)
            {
                mod = maxRes / (float)width;
            }
            else
            {
                mod = maxRes / (float)height;
            }
            // For example, maxRes 1000 with 4000x3000 gives mod 0.25 and a result of 1000x750, and
            // the casts drop any fractions.
            width = (int)(width * mod);
            height = (int)(height * mod);

            return new Size() { Width = width, Height = height };
        }

        public class Size
           {
            public int Width;
            public int Height;
           }

       }
}
