/*
 * Produces a map image around a point as a soft-edged round crop. Get hands out one cached capture
 * task per extent. Capture runs one browser session at a time: it unpacks the embedded
 * "CircleMap." resources into a temp folder, loads a small module page in headless Chromium,
 * passes the extent's corners in degrees, and decodes the base64 image the page returns. DrawCrop
 * then cuts a square around a point out of the 1024-pixel atlas into a 256-pixel bitmap made by
 * CreateCrop, and fades its rim.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Microsoft.Playwright;
using SkiaSharp;
using JalneTro.Classes;
namespace JalneTro.Factories;
// Renders the circle basemap atlas in a headless Chromium page, one capture per extent,
// with a single browser session at a time.
internal static class DesktopCircleMap
    {
        /// <summary>
        /// DrawCrop takes the atlas to be AtlasSize square. The mask at 115 hard-codes 128, which
        /// is CropSize / 2.
        /// </summary>
        private const int AtlasSize = 1024, CropSize = 256;
        /// <summary>
        /// Holds tasks, not results, so callers asking for the same extent share one capture. A
        /// failed capture stays cached as a null result. Keys compare by value because Extent is a
        /// record struct.
        /// </summary>
        private static readonly Dictionary<Extent, Task<byte[]?>> Captures = new();
        private static readonly SemaphoreSlim BrowserGate = new(1);

        /// <summary>Atlas image for the extent, or null where the map cannot load.</summary>
        public static Task<byte[]?> Get(Extent extent)
        {
            if (DesktopDistribution.IsMacAppStore) return Task.FromResult<byte[]?>(null);
            lock (Captures)
            {
                if (!Captures.TryGetValue(extent, out var capture))
                {
                    // Once there are 4 entries, the first completed entry in enumeration order is
                    // dropped. If every task is still running, nothing is removed and the cache
                    // grows past 4.
                    if (Captures.Count >= 4)
                    {
                        var done = Captures.FirstOrDefault(item => item.Value.IsCompleted);
                        if (done.Value != null)
                            Captures.Remove(done.Key);
                    }
                    // The task is stored before it finishes, so a second Get for this extent
                    // returns the same task instead of starting another browser.
                    Captures.Add(extent, capture = Capture(extent));
                }
                return capture;
            }
        }

        private static async Task<byte[]?> Capture(Extent extent)
        {
            // This is released only in the finally block, so every path out of the method frees
            // the slot.
            await BrowserGate.WaitAsync().ConfigureAwait(false);
            DirectoryInfo? folder = null;
            try
            {
                folder = Directory.CreateTempSubdirectory("jalnetro-circle-map-");
                var vendor = Directory.CreateDirectory(Path.Combine(folder.FullName, "vendor", "maplibre"));
                var assembly = typeof(DesktopCircleMap).Assembly;
                // Each resource is written without its "CircleMap." prefix. Names starting
                // "maplibre-" go to vendor/maplibre and the rest go beside capture.html, so the
                // page's relative imports resolve. For example, "CircleMap.circle-basemap.js"
                // becomes folder/circle-basemap.js.
                foreach (var name in assembly.GetManifestResourceNames().Where(name => name.StartsWith("CircleMap.", StringComparison.Ordinal)))
                {
                    var relativeName = name["CircleMap.".Length..];
                    var destination = relativeName.StartsWith("maplibre-", StringComparison.Ordinal) ? vendor.FullName : folder!.FullName;
                    await using var source = assembly.GetManifestResourceStream(name)!;
                    await using var file = File.Create(Path.Combine(destination, relativeName));
                    await source.CopyToAsync(file).ConfigureAwait(false);
                }
                string page = Path.Combine(folder.FullName, "capture.html");
                // The module exposes circleExportAtlas on window so that EvaluateAsync can call it
                // by name.
                await File.WriteAllTextAsync(page, """
<!doctype html><meta charset="utf-8"><body><script type="module">
import { circleExportAtlas } from './circle-basemap.js';
window.captureCircle = circleExportAtlas;
</script></body>
""").ConfigureAwait(false);
                using var playwright = await Microsoft.Playwright.Playwright.CreateAsync().ConfigureAwait(false);
                await using IBrowser? browser = await Launch(playwright).ConfigureAwait(false);
                // Null here means neither browser channel launched. The finally block still
                // deletes the folder.
                if (browser is null) return null;
                // Extent holds longitude in radians and a Mercator y value. Deg converts the
                // longitude and Lat inverts the Mercator value, giving south-west and north-east
                // corners in degrees.
                var bounds = new[] { new { longitude = Deg(extent.West), latitude = Lat(extent.South) }, new { longitude = Deg(extent.East), latitude = Lat(extent.North) } };
                byte[]? captured = null;
                var page2 = await browser.NewPageAsync().ConfigureAwait(false);
                await page2.GotoAsync(new Uri(page).AbsoluteUri).ConfigureAwait(false);
                // If the module has not defined the function within 5 seconds, Playwright throws,
                // the catch below handles it, and the method returns null.
                await page2.WaitForFunctionAsync("typeof window.captureCircle === 'function'", null, new() { Timeout = 5000 }).ConfigureAwait(false);
                var value = await page2.EvaluateAsync<string?>("bounds => window.captureCircle(bounds)", bounds).ConfigureAwait(false);
                // A null or empty string yields null. Malformed base64 throws FormatException,
                // which the catch turns into null.
                captured = string.IsNullOrEmpty(value) ? null : Convert.FromBase64String(value);
                return captured;
            }
            catch (Exception error) when (error is PlaywrightException or IOException or UnauthorizedAccessException or FormatException or TimeoutException)
            {
                // No browser, unreadable resources or a stalled page: fall back to no map.
            }
            finally
            {
                // Best-effort cleanup of the temp bundle.
                try { folder?.Delete(recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                BrowserGate.Release();   // success or not: the slot frees for any repeat query
            }
            return null;
        }

        private static async Task<IBrowser?> Launch(IPlaywright playwright)
        {
            // Edge is tried first, then Chrome, each with a 5-second launch timeout. The first
            // browser that starts is returned.
            foreach (var channel in new[] { "msedge", "chrome" })
                try { return await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Channel = channel, Headless = true, Timeout = 5000, Args = new[] { "--allow-file-access-from-files", "--enable-unsafe-swiftshader" } }).ConfigureAwait(false); }
                catch (PlaywrightException) { }
            return null;
        }
        internal static double Deg(double x) => x * 180.0 / Math.PI;
        /// <summary>
        /// Inverts the Mercator projection: Lat(0) is 0 and Lat(asinh(1) ≈ 0.8814) is atan(1),
        /// which is 45 degrees.
        /// </summary>
        internal static double Lat(double y) => Math.Atan(Math.Sinh(y)) * 180.0 / Math.PI;
        public static void DrawCrop(SKBitmap atlas, WriteableBitmap bitmap, Extent extent, double longitude, double latitude, double radiansAcross)
        {
            double scale = extent.PixelsPerRadian;
            // The extent's centre maps to atlas pixel (512, 512). y is subtracted because image
            // rows grow downward, so a point above the centre lands higher in the image.
            float x = (float)(AtlasSize / 2 + (longitude - extent.CenterX) * scale);
            float y = (float)(AtlasSize / 2 - (latitude - extent.CenterY) * scale);
            float half = (float)(radiansAcross * scale / 2);
            // Skia draws straight into the bitmap's locked memory. The SKImageInfo must match the
            // Bgra8888 premultiplied format from CreateCrop.
            using var framebuffer = bitmap.Lock();
            using var surface = SKSurface.Create(new SKImageInfo(CropSize, CropSize, SKColorType.Bgra8888, SKAlphaType.Premul), framebuffer.Address, framebuffer.RowBytes);
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.Transparent);
            var destination = SKRect.Create(CropSize, CropSize);
            canvas.DrawBitmap(atlas, new SKRect(x - half, y - half, x + half, y + half), destination);
            // Stays opaque out to 68% of the 128-pixel radius, then fades to transparent at the
            // rim. DstIn multiplies the drawn map's alpha by this mask.
            using var shader = SKShader.CreateRadialGradient(new(128, 128), 128, new[] { SKColors.White, SKColors.White, SKColors.Transparent }, new float[] { 0, .68f, 1 }, SKShaderTileMode.Clamp);
            using var mask = new SKPaint { Shader = shader, BlendMode = SKBlendMode.DstIn };
            canvas.DrawRect(destination, mask);
            canvas.Flush();
        }
        public static WriteableBitmap CreateCrop() => new(new(CropSize, CropSize), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        internal readonly record struct Extent(double West, double South, double East, double North)
        {
            public double CenterX => (West + East) / 2;
            public double CenterY => (South + North) / 2;
            public double PixelsPerRadian
            {
                get
                {
                    // Fit the larger side of the extent, at a zoom level clamped to 0..24.
                    double span = Math.Max(1e-8, Math.Max(East - West, North - South));
                    // The span is floored at 1e-8 so the logarithm stays finite. When 512 * span
                    // equals the constant, level is 0 and PixelsPerRadian is 512 / 2π ≈ 81.5. Each
                    // halving of the span adds one level and doubles the scale.
                    double level = Math.Clamp(Math.Log2(3619.1147369354408 / (512 * span)), 0, 24);
                    return 512 * Math.Pow(2, level) / (2 * Math.PI);
                }
            }
        }
    }
