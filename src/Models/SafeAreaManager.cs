/*
 * Gives fixed safe-area margins for the page chrome and loads the top border image that matches
 * the top margin from the app's embedded assets. The two Global properties only store values that
 * other code sets; the margin methods do not read them.
 */
using System;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Controls;

namespace eldaTor.Models
{
    internal static class SafeAreaManager
    {
        private static int _globalSafeAreaTop = 0;
        private static int _globalSafeAreaBottom = 0;

        public static int GlobalSafeAreaTop { get => _globalSafeAreaTop; set => _globalSafeAreaTop = value; }
        public static int GlobalSafeAreaBottom { get => _globalSafeAreaBottom; set => _globalSafeAreaBottom = value; }

        public static int GetSafeAreaMargin()
        {
            return 10;
        }

        public static int GetBottomSafeAreaMargin()
        {
            return 0;
        }

        private static bool IsMobileBuild()
        {
            return false;
        }

        public static Bitmap GetTopBorderImage()
        {
            int margin = GetSafeAreaMargin();
            string imageName;

            // Because the top margin is fixed at 10, the first branch is taken and the small
            // border image is loaded.
            if (margin < 20)
            {
                imageName = "white_border_small.png";
            }
            else if (margin <= 40)
            {
                imageName = "white_border_small_phoneAndroid.png";
            }
            else
            {
                imageName = "white_border_small_phone2.png";
            }

            var assetUri = new Uri($"avares://eldaTor/Assets/Images/TopBorderSmall/{imageName}");
            var assetStream = AssetLoader.Open(assetUri);
            return new Bitmap(assetStream);
        }
    }
}
