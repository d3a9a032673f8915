using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using Autodesk.Navisworks.Api;
using Bcf.Core.Clash;
using Color = System.Drawing.Color;

namespace LorroFen.Services.Bcf
{
    /// <summary>
    /// Снимок вида сцены для BCF-топика.
    /// </summary>
    internal static class SnapshotCapture
    {
        /// <summary>Ширина большого снимка — как у самого распространённого формата 16:9.</summary>
        public const int LargeSnapshotWidth = 1920;

        /// <summary>Доля геометрии в кадре, ниже которой кадр считается пустым.</summary>
        private const double EmptyFrameThreshold = 0.005;

        /// <summary>Полоса внизу кадра, в которой живёт навигационный интерфейс.</summary>
        private const double HudHeightFraction = 0.12;

        /// <summary>
        /// IsBlank means almost no pixel is lit. IsEmpty is set when the frame is blank or coverage
        /// is below the threshold.
        /// </summary>
        public sealed class Result
        {
            public byte[] Png { get; set; }

            public bool IsEmpty { get; set; }

            public bool IsBlank { get; set; }
        }

        /// <summary>
        /// Прогревает сцену маленьким кадром перед выгрузкой и пишет в журнал,
        /// сколько он занял.
        /// </summary>
        public static void WarmUp(View view, SnapshotRequest request)
        {
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                // A fixed 320×240 frame with at least a 5-second budget, so warm-up cost barely
                // depends on the requested size.
                using (Bitmap frame = Generate(
                    view, request, 320, 240, Math.Max(request.TimeBudgetSeconds, 5.0)))
                {
                    watch.Stop();
                    PluginLogger.Log(string.Format(
                        CultureInfo.InvariantCulture,
                        "BCF: прогрев сцены — {0} мс, кадр {1}",
                        watch.ElapsedMilliseconds,
                        frame == null ? "не получен" : "получен"));
                }
            }
            catch (Exception exception)
            {
                PluginLogger.LogError("SnapshotCapture.WarmUp", exception);
            }
        }

        /// <summary>
        /// Снимает вид и возвращает PNG с непрозрачным фоном. Если первый кадр
        /// пустой или не отрисован, делает второй дубль с утроенным бюджетом.
        /// </summary>
        public static Result Capture(View view, SnapshotRequest request, string topic)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            if (request == null) throw new ArgumentNullException(nameof(request));

            int width = Clamp(request.Width);
            int height = Clamp(request.Height);
            // A zero or negative budget becomes 5 seconds, and the retry then gets 15.
            double budget = request.TimeBudgetSeconds > 0 ? request.TimeBudgetSeconds : 5;

            // Перед снимком просим дорисовать вид.
            RequestRedraw(view);
            Result first = Shoot(view, request, width, height, budget, topic, 1);
            // A null first frame is not retried. A retry that also returns null falls back to the
            // first result.
            if (first != null && (first.IsEmpty || first.IsBlank))
            {
                // Кадр пришёл не тот — не трогая вида, только перерисовкой.
                RequestRedraw(view);
                Result second = Shoot(view, request, width, height, budget * 3, topic, 2);
                if (second != null)
                    return second;
            }

            return first;
        }

        private static Result Shoot(
            View view, SnapshotRequest request, int width, int height,
            double budget, string topic, int attempt)
        {
            Stopwatch watch = Stopwatch.StartNew();
            using (Bitmap frame = Generate(view, request, width, height, budget))
            {
                watch.Stop();
                if (frame is null)
                {
                    PluginLogger.Log("BCF: кадр не получен (" + topic + "), попытка " + attempt);
                    return null;
                }

                bool blank = IsBlank(frame);
                double coverage = blank ? 0 : MeasureCoverage(frame);
                // Below 0.5%, for example 40 differing samples out of 10 000, the frame counts as
                // empty.
                bool empty = blank || coverage < EmptyFrameThreshold;
                PluginLogger.Log(string.Format(
                    CultureInfo.InvariantCulture,
                    "BCF: снимок «{0}», попытка {1}: бюджет {2}, отрисовка {3} мс, {4}x{5}, геометрии {6:P2}, пусто={7}, не отрисован={8}",
                    topic,
                    attempt,
                    budget,
                    watch.ElapsedMilliseconds,
                    width,
                    height,
                    coverage,
                    empty,
                    blank));

                // The PNG is returned even for empty frames, and callers decide via the flags.
                using (Bitmap opaque = MakeOpaque(frame, blank))
                using (MemoryStream stream = new MemoryStream())
                {
                    opaque.Save(stream, ImageFormat.Png);
                    return new Result { Png = stream.ToArray(), IsEmpty = empty, IsBlank = blank };
                }
            }
        }

        private static Bitmap Generate(
            View view, SnapshotRequest request, int width, int height, double budgetSeconds)
        {
            ImageGenerationStyle style = request.IncludeOverlay
                ? ImageGenerationStyle.ScenePlusOverlay
                : ImageGenerationStyle.Scene;

            // Width and height arrive already clamped to 64–4096.
            return view.GenerateImage(style, width, height, budgetSeconds, true);
        }

        /// <summary>
        /// Просит довершить отрисовку вида; синхронного обещания у метода нет,
        /// готовность проверяется последующим GenerateImage().
        /// </summary>
        private static void RequestRedraw(View view)
        {
            try
            {
                view.RequestDelayedRedraw(ViewRedrawRequests.All);
            }
            catch (Exception exception)
            {
                PluginLogger.LogError("SnapshotCapture.RequestRedraw", exception);
            }
        }

        /// <summary>
        /// Кадр целиком тёмный — отрисовка прошла без модели. Проверяется
        /// каждый восьмой пиксель по обеим осям.
        /// </summary>
        private static bool IsBlank(Bitmap bitmap)
        {
            try
            {
                for (int y = 0; y < bitmap.Height; y += 8)
                {
                    for (int x = 0; x < bitmap.Width; x += 8)
                    {
                        Color pixel = bitmap.GetPixel(x, y);
                        // Both alpha and a colour channel must exceed 8, so near-black or
                        // near-transparent pixels both count as unlit.
                        if (pixel.A > 8 && (pixel.R > 8 || pixel.G > 8 || pixel.B > 8))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                PluginLogger.LogError("SnapshotCapture.IsBlank", exception);
                // When sampling fails the frame counts as drawn, so it is never retried on that
                // basis.
                return false;
            }
        }

        /// <summary>
        /// Доля пикселей, отличающихся от фона в начале своей строки, — мера
        /// того, сколько геометрии попало в кадр.
        /// </summary>
        private static double MeasureCoverage(Bitmap bitmap)
        {
            try
            {
                // Полоса внизу отбрасывается: там рисуется HUD навигации.
                int bottom = (int)(bitmap.Height * (1 - HudHeightFraction));

                int counted = 0;
                int covered = 0;
                const int row = 4;
                for (int y = 0; y < bottom; y += row)
                {
                    // The first pixel of each row is its reference background, so a vertical
                    // gradient background does not count as geometry.
                    Color backdrop = bitmap.GetPixel(0, y);
                    for (int x = row; x < bitmap.Width; x += row)
                    {
                        counted++;
                        Color pixel = bitmap.GetPixel(x, y);
                        // A difference of more than 12 in any channel counts as geometry.
                        if (Math.Abs(pixel.R - backdrop.R) > 12 ||
                            Math.Abs(pixel.G - backdrop.G) > 12 ||
                            Math.Abs(pixel.B - backdrop.B) > 12)
                        {
                            covered++;
                        }
                    }
                }

                // When nothing is sampled, or an error occurs, coverage is 1.0, so the frame is
                // never called empty on that basis.
                return counted == 0 ? 1.0 : (double)covered / counted;
            }
            catch (Exception exception)
            {
                PluginLogger.LogError("SnapshotCapture.MeasureCoverage", exception);
                return 1.0;
            }
        }

        private static readonly Color EmptyFrameBackground = Color.FromArgb(0xFF, 44, 62, 80);

        /// <summary>
        /// PNG с прозрачным фоном выглядит в комментариях BC и BIMcollab белым
        /// листом, на котором рисунок почти не различим. Для неотрисованной сцены
        /// берётся тёмный запасной фон, иначе белый.
        /// </summary>
        private static Bitmap MakeOpaque(Bitmap source, bool blank)
        {
            // A 24-bit format has no alpha channel, and the source is composited onto the cleared
            // colour.
            Bitmap result = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.Clear(blank ? EmptyFrameBackground : Color.White);
                graphics.DrawImageUnscaled(source, 0, 0);
            }

            return result;
        }

        private static int Clamp(int value)
        {
            // For example, 0 becomes 64, 5000 becomes 4096, and 800 is unchanged.
            return value < 64 ? 64 : value > 4096 ? 4096 : value;
        }
    }
}
