using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using OpenCvSharp;
using Xunit;

namespace WelveMex.Tests.Image
{
    /// <summary>
    /// The image search step's template matching (IipUtils.ImageIdentificationImpl, which the step and its editor reach
    /// through the BitmapSource conversions) on images drawn here; the screen capture and those conversions need
    /// Windows and WPF's native parts and are left aside. OpenCV's native runtime is served for linux-x64 only
    /// (and needs libgtk-3-0).
    /// </summary>
    public class ImageMatchingTests
    {
        private static readonly MethodInfo Matching = typeof(WelveMex.ImageIdentificationPlugin.Plugin).Assembly
            .GetType("WelveMex.ImageIdentificationPlugin.Commons.IipUtils", true)
            .GetMethod("ImageIdentificationImpl", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>The hits as (X, Y, MatchRate), or null when the search was cancelled.</summary>
        private static List<(double X, double Y, double Rate)> Find(Mat screen, Mat pattern, double matchRate, int targetLimit = 50, CancellationToken? token = null)
        {
            var hits = (IList)Matching.Invoke(null, new object[] { screen, pattern, matchRate, targetLimit, token });
            return hits?.Cast<object>()
                .Select(h => ((double)Get(h, "X"), (double)Get(h, "Y"), (double)Get(h, "MatchRate")))
                .ToList();
        }

        private static object Get(object hit, string name) => hit.GetType().GetProperty(name).GetValue(hit);

        /// <summary>Seeded noise, so every place of the image differs from every other.</summary>
        private static Mat Noise(int width, int height, int channels, ulong seed)
        {
            var mat = new Mat(height, width, MatType.CV_8UC(channels));
            var rng = new RNG(seed);
            rng.Fill(mat, DistributionType.Uniform, Scalar.All(0), Scalar.All(256));
            return mat;
        }

        /// <summary>A 200×150 BGRA screen, as a capture gives it, with the pattern copied in at each place.</summary>
        private static Mat Screen(Mat pattern, params Point[] places)
        {
            var screen = Noise(200, 150, 4, 1);
            using var bgra = pattern.Channels() == 4 ? pattern.Clone() : pattern.CvtColor(ColorConversionCodes.BGR2BGRA);
            foreach (var p in places)
                bgra.CopyTo(screen[new Rect(p.X, p.Y, pattern.Width, pattern.Height)]);
            return screen;
        }

        [Theory]
        [InlineData(0, 0, 3)]
        [InlineData(120, 77, 3)]
        [InlineData(176, 134, 4)]
        public void APlacedPatternIsFoundAtItsPlace(int x, int y, int channels)
        {
            using var pattern = Noise(24, 16, channels, 2);
            using var screen = Screen(pattern, new Point(x, y));

            var hit = Assert.Single(Find(screen, pattern, 0.95));
            Assert.Equal((x, y), (hit.X, hit.Y));
            Assert.InRange(hit.Rate, 0.95, 1.0);
        }

        [Theory]
        [InlineData(0.80, true)]
        [InlineData(0.90, false)]
        public void AChangedPatternIsFoundOnlyUpToTheRateAsked(double matchRate, bool found)
        {
            using var pattern = Noise(24, 16, 3, 2);
            using var screen = Screen(pattern, new Point(60, 40));
            // A quarter of the pattern on the screen is covered with grey, which leaves it a rate of about 0.87.
            screen.Rectangle(new Rect(60, 40, 12, 8), Scalar.All(128), -1);

            var hits = Find(screen, pattern, matchRate);
            Assert.Equal(found, hits.Any(h => h.X == 60 && h.Y == 40));
            Assert.All(hits, h => Assert.InRange(h.Rate, matchRate, 1.0));
        }

        [Fact]
        public void AnAbsentPatternIsNotFound()
        {
            using var pattern = Noise(24, 16, 3, 3);
            using var screen = Screen(Noise(24, 16, 3, 2), new Point(60, 40));

            Assert.Empty(Find(screen, pattern, 0.95));
        }

        [Theory]
        [InlineData(50, 2)]
        [InlineData(1, 1)]
        public void EachPlaceIsFoundOnceUpToTheLimit(int targetLimit, int expected)
        {
            using var pattern = Noise(24, 16, 3, 2);
            using var screen = Screen(pattern, new Point(10, 20), new Point(150, 100));

            var hits = Find(screen, pattern, 0.95, targetLimit);
            Assert.Equal(expected, hits.Count);
            Assert.Subset(new HashSet<(double, double)> { (10, 20), (150, 100) }, hits.Select(h => (h.X, h.Y)).ToHashSet());
        }

        [Fact]
        public void ACancelledSearchGivesNoList()
        {
            using var pattern = Noise(24, 16, 3, 2);
            using var screen = Screen(pattern, new Point(60, 40));

            Assert.Null(Find(screen, pattern, 0.95, token: new CancellationToken(true)));
        }
    }
}
