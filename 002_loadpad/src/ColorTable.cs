/*
 * Holds a fixed palette of 28 colors and maps between a color and its index, so that a color can
 * be kept as an integer and read back.
 */
using System;
using Xamarin.Forms;

namespace loadpad
{
    public static class ColorTable
    {
        /// <summary>
        /// The first 20 entries step through the hues starting at red, and the last 8 are grays
        /// from black to white; reordering them changes the index that each color maps to.
        /// </summary>
        public static Color[] ExistingColors = new Color[]
{
                Color.FromRgb(255,0,0),
                Color.FromRgb(255,77,0),
                Color.FromRgb(255,153,0),
                Color.FromRgb(255,230,0),
                Color.FromRgb(204,255,0),
                Color.FromRgb(128,255,0),
                Color.FromRgb(51,255,0),
                Color.FromRgb(0,255,25),
                Color.FromRgb(0,255,102),
                Color.FromRgb(0,255,178),
                Color.FromRgb(0,255,255),
                Color.FromRgb(0,178,255),
                Color.FromRgb(0,102,255),
                Color.FromRgb(0,26,255),
                Color.FromRgb(51,0,255),
                Color.FromRgb(128,0,255),
                Color.FromRgb(204,0,255),
                Color.FromRgb(255,0,229),
                Color.FromRgb(255,0,153),
                Color.FromRgb(255,0,77),
                Color.FromRgb(0,0,0),
                Color.FromRgb(36,36,36),
                Color.FromRgb(73,73,73),
                Color.FromRgb(109,109,109),
                Color.FromRgb(146,146,146),
                Color.FromRgb(182,182,182),
                Color.FromRgb(219,219,219),
                Color.FromRgb(255,255,255),
};

        public static int GetColorPosition(Color color)
        {
            // Returns the first matching index, for example 10 for RGB (0,255,255), or -1 when the
            // color is not in the table.
            for (int i = 0; i < ExistingColors.Length; i++)
            {
                if (ExistingColors[i].Equals(color))
                {
                    return i;
                }
            }

            return -1;
        }

        public static Color TryReadColor(int index)
        {
            // Negative and too-large indices both give Color.Default, so index 28 or the -1 from
            // GetColorPosition read back as Color.Default.
            if (index < 0)
            {
                return Color.Default;
            }

            if (index < ExistingColors.Length)
            {
                return ExistingColors[index];
            }

            return Color.Default;
        }
    }
}
