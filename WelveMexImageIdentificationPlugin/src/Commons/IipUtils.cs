/*
 * Finds where a template image appears inside a larger image and returns up to a set number of hit
 * rectangles with their similarity scores. The public overloads turn Bitmap or BitmapSource inputs
 * into OpenCV Mats and pass them to one shared implementation, either on the calling thread or on
 * a thread-pool task. That implementation runs normalized correlation-coefficient matching once.
 * It then keeps taking the best remaining score, records it as a hit, and blanks out the area
 * around it in the score map so the next pass finds a different peak.
 */
using WelveMex.ImageIdentificationPlugin.Structures;
using WelveMex.Logging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using WelveMex.WinApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace WelveMex.ImageIdentificationPlugin.Commons
{
    class IipUtils
    {
        /// <summary>
        /// Retries until a capture converts without throwing, logging each failure and waiting 100
        /// ms between attempts, so it never returns null but can block forever.
        /// </summary>
        public static BitmapSource GetScreenCapture()
        {
            while (true)
            {
                try
                {
                    using (System.Drawing.Bitmap bmp = Monitor32.GetDisplayCapture())
                    {
                        return bmp.ToBitmapSource();
                    }
                }
                catch (Exception ex)
                {
                    OsLogger.Warn(ex);
                }

                Task.Delay(100).Wait();
            }
        }

        public static List<HitTargetInfo> ImageIdentification(System.Drawing.Bitmap source, BitmapSource template, CancellationToken cancellationToken, double matchRate = 0.5, int targetLimit = 50)
        {
            return ImageIdentification(source.ToBitmapSource(), template, cancellationToken, matchRate, targetLimit);
        }

        public static List<HitTargetInfo> ImageIdentification(BitmapSource source, BitmapSource template, CancellationToken? cancellationToken, double matchRate = 0.5, int targetLimit = 50)
        {
            using (Mat matSource = source.ToMat())
            using (Mat matTemplate = template.ToMat())
            {
                return ImageIdentificationImpl(matSource, matTemplate, matchRate, targetLimit, cancellationToken);
            }
        }

        public async static Task<List<HitTargetInfo>> ImageIdentificationAsync(BitmapSource source, BitmapSource template, CancellationToken? cancellationToken, double matchRate = 0.5, int targetLimit = 50)
        {
            using (Mat matSource = source.ToMat())
            using (Mat matTemplate = template.ToMat())
            {
                // Awaiting inside the using blocks keeps both Mats alive until the task finishes;
                // returning the task directly would dispose them while matching still reads them.
                return await Task.Run(() =>
                     ImageIdentificationImpl(matSource, matTemplate, matchRate, targetLimit, cancellationToken)
                );
            }
        }

        private static List<HitTargetInfo> ImageIdentificationImpl(Mat matSource, Mat matTemplate, double matchRate, int targetLimit, CancellationToken? cancellationToken)
        {
            // Both images go from BGRA to BGR so that MatchTemplate gets inputs of the same type.
            using (Mat matSourceBgr = matSource.CvtColor(ColorConversionCodes.BGRA2BGR))
            using (Mat matTemplateBgr = matTemplate.CvtColor(ColorConversionCodes.BGRA2BGR))
            {
                var lstHitTargetInfos = new List<HitTargetInfo>();
                using (Mat resultMat = new Mat())
                {
                    var stopwatch = Stopwatch.StartNew();
                    Cv2.MatchTemplate(matSourceBgr, matTemplateBgr, resultMat, TemplateMatchModes.CCoeffNormed);

                    var i = 0;
                    while (true)
                    {
                        // Cancellation returns null instead of the hits found so far, so callers
                        // must check for null.
                        if (cancellationToken?.IsCancellationRequested == true)
                        {
                            return null;
                        }

                        stopwatch.Restart();
                        double minVal, maxVal;
                        Point minLoc, maxLoc;


                        // стандартная функция без фильтра схожести
                        Cv2.MinMaxLoc(resultMat, out minVal, out maxVal, out minLoc, out maxLoc);

                        // CCoeffNormed scores range from -1 to 1, and the loop ends once the best
                        // remaining score is below matchRate.
                        if (maxVal < matchRate) { break; }

                        // Fills a template-sized block centred on the peak with zero; a 40x20
                        // template at (100,50) clears x 80–119 and y 40–59.
                        Cv2.Rectangle(resultMat,
                            new Rect(maxLoc.X - matTemplate.Width / 2, maxLoc.Y - matTemplate.Height / 2, matTemplate.Width, matTemplate.Height),
                            new Scalar(0, 0, 0, 255), -1);


                        // The score is truncated to four decimals, so 0.87659 becomes 0.8765. The
                        // rectangle's top-left is maxLoc, because each score-map cell stands for a
                        // template placed with its corner at that point.
                        var hitTargetInfo = new HitTargetInfo
                        {
                            // максимальный коэфф. схожести в заимствованной матрице резалт
                            
                            MatchRate = Math.Truncate(maxVal * Math.Pow(10, 4)) / Math.Pow(10, 4),
                            // Rect найден при помощи локализации пиксела с макс. вероятностью
                            Rect = new System.Windows.Rect(maxLoc.X, maxLoc.Y, matTemplate.Width, matTemplate.Height)
                        };

                        lstHitTargetInfos.Add(hitTargetInfo);

                        // The hit is counted after it is added, so a targetLimit of zero or less
                        // still returns one hit.
                        if (++i >= targetLimit)
                            break;
                    }

                    stopwatch.Restart();

                    return lstHitTargetInfos;
                }
            }
        }
    }
}
