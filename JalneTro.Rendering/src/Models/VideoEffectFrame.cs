/*
 * Turns a list of timed effects into one per-frame snapshot of render parameters and then paints
 * that snapshot onto pixel buffers in place. At works out each parameter for a playback time. The
 * Apply overloads all end in the core Apply, which handles packed 4-byte pixels, single-byte
 * planes and other interleaved layouts. The core Apply picks the cheapest route: an in-place block
 * fill, a grain-only pass, or a general pass. The general pass copies the frame into a pooled
 * buffer, resamples every pixel through zoom, offset, blur and glitch displacement, then applies
 * tone changes. Grain is a hash of pixel position and Seed, so the same frame always gets the same
 * noise.
 */
using System.Runtime.CompilerServices;

namespace JalneTro.Models;

/// <summary>Computed per-frame parameters - a snapshot of the effect, usable from the render thread.</summary>
public readonly record struct VideoEffectFrame(
    double Zoom, double X, double Y, double Blur, double Grain, uint Seed,
    double Flash, double Pixelate, double Vignette, double Glitch, double GlitchTime, double Monochrome, double Glow)
{
    /// <summary>
    /// X, Y and GlitchTime are not tested, so they only matter alongside another effect;
    /// CameraShake always raises Zoom together with its offsets once intensity is above zero.
    /// </summary>
    public bool IsActive => Zoom != 1 || Blur > 0 || Grain > 0 || Flash > 0 || Pixelate > 0 || Vignette > 0 ||
        Glitch > 0 || Monochrome > 0 || Glow > 0;

    /// <summary>Composes every timed effect visible at a given playback position (in time-sorted order).</summary>
    public static VideoEffectFrame At(IReadOnlyList<TimedVideoEffect> effects, TimeSpan time)
    {
        // Neutral values: zoom multiplies, and the others either add up or take the maximum over
        // overlapping effects.
        double zoom = 1, x = 0, y = 0, blur = 0, grain = 0, flash = 0,
            pixelate = 0, vignette = 0, glitch = 0, glitchTime = 0, mono = 0, glow = 0;
        foreach (var effect in effects)
        {
            // Effects cover the half-open range [Start, End), and a NaN or infinite intensity is
            // skipped. An empty list gives a neutral frame whose Seed still follows the time.
            if (time < effect.Start || time >= effect.End || !double.IsFinite(effect.Settings.Intensity)) continue;
            double amount = Math.Clamp(effect.Settings.Intensity, 0, 1);
            double elapsed = (time - effect.Start).TotalSeconds;
            switch (effect.Settings.Kind)
            {
                case VideoEffectKind.CameraShake:
                    // At full intensity the zoom is 1.09, and the offsets wobble on sines of 43
                    // and 57 radians per second.
                    zoom *= 1 + 0.09 * amount;
                    x += 0.028 * amount * Math.Sin(elapsed * 43);
                    y += 0.025 * amount * Math.Sin(elapsed * 57 + 1);
                    break;
                case VideoEffectKind.ZoomPunch:
                    // The punch starts at 0.55 (zoom 1.22 at full intensity) and reaches 1 after
                    // about 0.013 s. It then decays as e^(-4t), about 0.135 at half a second.
                    double punch = Math.Exp(-elapsed * 4) * Math.Min(1, elapsed * 35 + 0.55);
                    zoom *= 1 + 0.4 * amount * punch;
                    break;
                case VideoEffectKind.DirectionalBlur:
                    blur += 0.028 * amount;
                    break;
                case VideoEffectKind.FilmGrain:
                    grain += 35 * amount;
                    break;
                case VideoEffectKind.Flash:
                    // The flash fades linearly to zero over 0.45 s, so at 0.225 s full intensity
                    // gives 0.46.
                    flash += 0.92 * amount * Math.Max(0, 1 - elapsed / 0.45);
                    break;
                case VideoEffectKind.Pixelate:
                    // Pixelate, monochrome and glow take the maximum, so overlapping effects don't
                    // compound.
                    pixelate = Math.Max(pixelate, amount);
                    break;
                case VideoEffectKind.Vignette:
                    vignette += 0.83 * amount;
                    break;
                case VideoEffectKind.Glitch:
                    // A brief spasm between longer idle periods - the footage stays readable.
                    double presence = elapsed % 0.67;
                    // The cycle is 0.67 s long. It is full strength for the first 0.16 s, 0.67
                    // from 0.28 to 0.37, and 0.15 otherwise. For example, elapsed 0.95 gives
                    // presence 0.28 and burst 0.67.
                    double burst = presence < 0.16 ? 1 : presence is >= 0.28 and < 0.37 ? 0.67 : 0.15;
                    double strongest = amount * burst;
                    // Only the strongest glitch is kept, and GlitchTime takes its elapsed time so
                    // the wave phases match that effect.
                    if (strongest > glitch) { glitch = strongest; glitchTime = elapsed; }
                    break;
                case VideoEffectKind.BlackAndWhite:
                    mono = Math.Max(mono, amount);
                    break;
                case VideoEffectKind.SoftGlow:
                    glow = Math.Max(glow, amount);
                    break;
            }
        }
        // Summed values are capped here. Seed is the time times 30 truncated, so the grain pattern
        // changes 30 times a second; 2.5 s gives 75.
        return new VideoEffectFrame(zoom, x, y, Math.Min(blur, 0.12), Math.Min(grain, 70),
            (uint)(time.TotalSeconds * 30), Math.Min(flash, .96), pixelate, Math.Min(vignette, .92), glitch, glitchTime, mono, glow);
    }

    /// <summary>Applies the effect to decoded cinematic-media pixels.</summary>
    public unsafe void ApplyPacked(byte[] pixels, int width, int height, bool isRgba = false)
    {
        // Only tightly packed 4-byte pixels are accepted, and any other length returns silently.
        // The product is taken as long so large sizes can't overflow the check.
        if (!IsActive || width <= 0 || height <= 0 ||
            (long)width * height * 4 != pixels.Length) return;
        // The stride is the packed row width, the buffer is treated as colour, and no chroma shift
        // is applied.
        fixed (byte* value = pixels) Apply(value, width, height, width * 4, 4, true, 0, isRgba);
    }

    /// <summary>Applies the effect to a packed B8G8R8A8 pixel buffer in place.</summary>
    public unsafe void Apply(nint pixels, int width, int height, int stride)
        => Apply((byte*)pixels, width, height, stride, 4, true);

    /// <summary>Applies the effect across BGRA, decoded YCbCr components, or a chroma plane.</summary>
    public unsafe void Apply(byte* pixels, int width, int height, int stride, int components,
        bool isColorOrLuma, int chromaDirection = 0, bool isRgba = false)
    {
        // Block size grows with the square of Pixelate. At height 1080, Pixelate 1 gives 97 rows
        // and 0.5 gives 24.
        int pixelBlock = Math.Max(1,
            (int)Math.Round(height * 0.09025 * Pixelate * Pixelate));
        // Glow, vignette and grain only reach colour or luma data. A chroma plane gets just flash,
        // monochrome and the geometric changes.
        double glow = isColorOrLuma ? Glow : 0;
        // Monochrome is used for 4-byte pixels and for chroma planes, where it pulls values to
        // 128. It is skipped for single-plane luma and for other colour data.
        double monochrome = components == 4 || !isColorOrLuma ? Monochrome : 0;
        bool transformGeometry = Zoom != 1 || Blur > 0 || pixelBlock > 1 || Glitch > 0 || glow > 0;
        double flash = Flash;
        double vignette = isColorOrLuma ? Vignette : 0;
        // Packed pixels use the full 0–255 range and luma uses 16–235. Chroma uses 128 as white,
        // so a flash fades colour toward neutral.
        int white = components == 4 ? 255 : isColorOrLuma ? 235 : 128, black = components == 4 ? 0 : 16;
        double grain = isColorOrLuma ? Grain : 0;
        if (!transformGeometry && grain <= 0 && flash <= 0 && vignette <= 0 && monochrome <= 0) return;

        // When pixelation is the only geometric change, blocks are filled in place. Uint moves a
        // whole 4-byte pixel at once, and byte handles a plane. X and Y are not used on this
        // route.
        if (pixelBlock > 1 && Zoom == 1 && Blur == 0 && Glitch == 0 && glow == 0 &&
            components is 1 or 4)
        {
            if (components == 4) ApplyPixelBlocks<uint>(pixels, width, height, stride, pixelBlock);
            else ApplyPixelBlocks<byte>(pixels, width, height, stride, pixelBlock);
            if (grain == 0 && flash == 0 && vignette == 0 && monochrome == 0) return;
            // After block filling, the rest of the tone work runs with no source copy, so each
            // pixel is read back from the row itself.
            transformGeometry = false;
        }
        // Grain alone on 1- or 4-byte data uses the table-driven pass, which produces the same
        // noise as the general loop.
        if (!transformGeometry && grain > 0 && flash == 0 && vignette == 0 && monochrome == 0 &&
            components is 1 or 4)
        {
            ApplyGrain(pixels, width, height, stride, components, grain);
            return;
        }

        int rowBytes = width * components;
        // The copy is needed because destination pixels are written while other rows and columns
        // are still read. Rented arrays may be longer than asked, but all indexes stay within
        // rowBytes times height.
        byte[]? source = transformGeometry ? System.Buffers.ArrayPool<byte>.Shared.Rent(rowBytes * height) : null;
        // Three tables of width entries: the centre sample column, the column blurX to the left,
        // and the column blurX to the right, each stored as a byte offset.
        int[]? horizontal = transformGeometry ? System.Buffers.ArrayPool<int>.Shared.Rent(width * 3) : null;
        // Holds the vertical displacement for each column while glitching.
        int[]? glitchShift = Glitch > 0 ? System.Buffers.ArrayPool<int>.Shared.Rent(width) : null;
        try
        {
            if (source is not null)
            {
                // Rows are copied one at a time because the stride may be wider than the pixel
                // data.
                for (int row = 0; row < height; row++)
                    new ReadOnlySpan<byte>(pixels + row * stride, rowBytes)
                        .CopyTo(source.AsSpan(row * rowBytes, rowBytes));
            }
            double centerX = (width - 1) * 0.5, centerY = (height - 1) * 0.5;
            // At 1920x1080 with Blur 0.028, the horizontal reach is 54 pixels and the vertical
            // reach is 17 rows.
            int blurX = (int)Math.Round(Blur * width), blurY = (int)Math.Round(Blur * height * 0.55);
            // With 4 components only the first three bytes get tone and noise; the fourth is only
            // resampled.
            int stampWidth = components == 4 ? 3 : components;
            // The glow step is in bytes: width 1920 gives 13 pixels, or 52 bytes.
            int glowStep = Math.Max(1, (int)Math.Round(width * 0.007)) * components;
            int glowRadius = Math.Max(1, (int)Math.Round(height * 0.012));
            if (glitchShift is not null)
            {
                for (int column = 0; column < width; column++)
                {
                    double glitchProgress = (double)column / width;
                    // Two sine waves over the columns, moving with GlitchTime, give each column a
                    // vertical shift of up to about 0.056 times height times Glitch.
                    glitchShift[column] = (int)Math.Round(height * Glitch *
                        (0.038 * Math.Sin(glitchProgress * 9 - GlitchTime * 21) +
                         0.018 * Math.Sin(glitchProgress * 20 + GlitchTime * 32)));
                }
            }
            // At width 1920 and Glitch 1 the base colour split is 36 pixels.
            int chromaSeparation = (int)Math.Round(width * 0.019 * Glitch);
            // Flipping the sign for RGBA means the split bytes move in the same on-screen
            // direction for either byte order.
            int rgbaChannelDirection = isRgba ? -1 : 1;
            // With no tone work at all, rows can be sampled directly, without blending or
            // per-channel adjustment.
            bool canCopyIdentityRows = source is not null && horizontal is not null && grain == 0 &&
                flash == 0 && vignette == 0 && monochrome == 0 && glow == 0;
            // Every tearWidth-th column, moved along over time by tearOffset, is darkened; width
            // 1920 gives 25.
            int tearWidth = Math.Max(3, width / 76), tearOffset = (int)(GlitchTime * 12) % tearWidth;
            if (horizontal is not null)
            {
                for (int column = 0; column < width; column++)
                {
                    // Each column snaps to its block centre, then maps back through the zoom
                    // around the centre plus the X shift. At width 1920, zoom 1.2 and block 1,
                    // column 0 samples round(959.5 − 959.5/1.2) = 160.
                    int anchor = Math.Min(width - 1, column / pixelBlock * pixelBlock + pixelBlock / 2);
                    int sampleColumn = Math.Clamp((int)Math.Round(centerX + (anchor - centerX) / Zoom + X * width), 0, width - 1);
                    horizontal[column] = sampleColumn * components;
                    horizontal[width + column] = Math.Clamp(sampleColumn - blurX, 0, width - 1) * components;
                    horizontal[2 * width + column] = Math.Clamp(sampleColumn + blurX, 0, width - 1) * components;
                }
            }
            for (int rowIndex = 0; rowIndex < height; rowIndex++)
            {
                byte* row = pixels + rowIndex * stride;
                int blockStart = rowIndex / pixelBlock * pixelBlock;
                int anchor = Math.Min(height - 1, blockStart + pixelBlock / 2);
                // Rows map the same way, using Y and the block start.
                int sampleRow = Math.Clamp((int)Math.Round(centerY + (anchor - centerY) / Zoom + Y * height), 0, height - 1);
                int rowAbove = Math.Clamp(sampleRow - blurY, 0, height - 1) * rowBytes;
                int rowBelow = Math.Clamp(sampleRow + blurY, 0, height - 1) * rowBytes;
                double lineProgress = (double)rowIndex / height;
                // The horizontal tear for each row comes from two sine waves of row position and
                // GlitchTime.
                double lineTearing = glitchShift is null ? 0 : Glitch * (0.07 * Math.Sin(lineProgress * 13 + GlitchTime * 26) +
                        0.024 * Math.Sin(lineProgress * 31 - GlitchTime * 39));
                double frameFlip = 0;
                // Above 0.27, two thin bands get an extra sideways jump. Their position steps by
                // 0.036 as GlitchTime advances, giving four positions.
                if (Glitch > 0.27)
                {
                    double rollPhase = Math.Floor(GlitchTime * 10) % 4 * 0.036;
                    if (lineProgress >= 0.27 + rollPhase && lineProgress < 0.292 + rollPhase)
                        frameFlip = .045 * Glitch;
                    else if (lineProgress >= 0.69 - rollPhase && lineProgress < 0.705 - rollPhase)
                        frameFlip = -.035 * Glitch;
                }
                int lineOffsetPixels = (int)Math.Round(width * (lineTearing + frameFlip));
                // Stronger tearing on a row widens its colour split.
                int lineSeparation = chromaSeparation +
                    (int)Math.Round(Math.Abs(lineTearing) * width * 0.13);
                // This route reads a single source sample per byte, so it requires no blur.
                if (canCopyIdentityRows && blurX == 0 && blurY == 0 &&
                    components is 1 or 4)
                {
                    for (int column = 0; column < width; column++)
                    {
                        // chromaDirection shifts chroma planes along with the split; for packed
                        // pixels it is zero.
                        int sampleColumn = Math.Clamp(column + lineOffsetPixels + lineSeparation * chromaDirection, 0, width - 1);
                        int identity = horizontal![sampleColumn];
                        int identityRow = (glitchShift is null ? sampleRow : Math.Clamp(sampleRow + glitchShift[column], 0, height - 1)) * rowBytes;
                        int destination = column * components;
                        bool tapeTear = glitchShift is not null && isColorOrLuma && (column + tearOffset) % tearWidth == 0;
                        if (components == 4)
                        {
                            // Impaired chroma lags or leads on scanlines; alpha continues to track luma.
                            int redSample = lineSeparation > 0 ? horizontal![
                                Math.Clamp(sampleColumn - lineSeparation * rgbaChannelDirection, 0, width - 1)] : identity;
                            int blueSample = lineSeparation > 0 ? horizontal![
                                Math.Clamp(sampleColumn + lineSeparation * rgbaChannelDirection, 0, width - 1)] : identity;
                            row[destination] = GlitchLine(source![identityRow + redSample], black, tapeTear);
                            row[destination + 1] = GlitchLine(source![identityRow + identity + 1], black, tapeTear);
                            row[destination + 2] = GlitchLine(source![identityRow + blueSample + 2], black, tapeTear);
                            // The fourth byte is copied without tape darkening.
                            row[destination + 3] = source![identityRow + identity + 3];
                        }
                        else
                        {
                            row[destination] = GlitchLine(source![identityRow + identity], black, tapeTear);
                        }
                    }
                    // This row is finished, so the general loop is skipped.
                    continue;
                }
                // Glow samples rows glowRadius above and below the mapped row, ignoring the
                // column's glitch shift.
                int rowAbovePixel = Math.Max(0, sampleRow - glowRadius) * rowBytes;
                int rowBelowPixel = Math.Min(height - 1, sampleRow + glowRadius) * rowBytes;
                // Vertical distance from the centre, from −1 at the top to +1 at the bottom.
                double vignetteProgress = (rowIndex - centerY) / Math.Max(1, centerY);
                for (int column = 0; column < width; column++)
                {
                    double radial = 0;
                    if (vignette > 0)
                    {
                        double progress = (column - centerX) / Math.Max(1, centerX);
                        // Darkening begins once the squared distance passes 0.25. A corner gives
                        // (2 − 0.25)/1.3, clamped to 1, and the middle of a side gives about 0.58.
                        radial = vignette * Math.Clamp((progress * progress + vignetteProgress * vignetteProgress - .25) / 1.3, 0, 1);
                    }
                    int offset = column * components;
                    int sampleColumn = Math.Clamp(column + lineOffsetPixels + lineSeparation * chromaDirection, 0, width - 1);
                    int middlePixel = horizontal is null ? 0 : horizontal![sampleColumn];
                    int identityRow = glitchShift is null ? sampleRow : Math.Clamp(sampleRow + glitchShift[column], 0, height - 1);
                    int rowAboveCenter = glitchShift is null ? rowAbove :
                        Math.Max(0, identityRow - blurY) * rowBytes;
                    int rowBelowCenter = glitchShift is null ? rowBelow :
                        Math.Min(height - 1, identityRow + blurY) * rowBytes;
                    int middle = identityRow * rowBytes + middlePixel;
                    int above = horizontal is null ? 0 : rowAboveCenter + horizontal[width + sampleColumn];
                    int below = horizontal is null ? 0 : rowBelowCenter + horizontal[2 * width + sampleColumn];
                    // Blurs vertically with 1-2-1 weights; when there is no source copy, the row's
                    // own pixel is used.
                    int Channel(int index) => source is not null
                        ? (source[above + index] + 2 * source[middle + index] + source[below + index]) / 4
                        : row[offset + index];
                    bool tapeTear = glitchShift is not null && isColorOrLuma && (column + tearOffset) % tearWidth == 0;
                    int neutral = 128;
                    if (monochrome > 0 && components == 4)
                        neutral = (Channel(0) + 2 * Channel(1) + Channel(2)) / 4;
                    // The noise is the same for every channel of a pixel and fixed by position and
                    // Seed.
                    int noise = grain > 0 ? Noise(column, rowIndex, Seed, grain) : 0;
                    for (int component = 0; component < components; component++)
                    {
                        int value = source is not null
                            ? (source[above + component] + 2 * source[middle + component] + source[below + component]) / 4
                            : row[offset + component];
                        if (component < stampWidth)
                        {
                            if (lineSeparation > 0 && components == 4 && component != 1 && source is not null &&
                                horizontal is not null)
                            {
                                // Component − 1 is −1 for byte 0 and +1 for byte 2, which splits
                                // them in opposite directions.
                                int split = Math.Clamp(sampleColumn + (component - 1) *
                                    lineSeparation * rgbaChannelDirection, 0, width - 1);
                                value = (source[rowAboveCenter + horizontal[width + split] + component] +
                                    2 * source[identityRow * rowBytes + horizontal[split] + component] +
                                    source[rowBelowCenter + horizontal[2 * width + split] + component]) / 4;
                            }
                            if (monochrome > 0) value += (int)Math.Round((neutral - value) * monochrome);
                            if (glow > 0 && source is not null)
                            {
                                int before = Math.Max(0, middlePixel - glowStep);
                                // The sample after is clamped to the last pixel of the row, so the
                                // glow never reads into the next row.
                                int after = Math.Min(rowBytes - components, middlePixel + glowStep);
                                int halo = (source[rowAbovePixel + before + component] +
                                    source[rowBelowPixel + after + component]) / 2;
                                // Halo brightness above 105 lifts the value toward white. A halo
                                // of 255 at full glow moves it 48% of the way. The integer
                                // division by 150 happens before scaling.
                                value += (int)((white - value) * Math.Max(0, halo - 105) / 150 * glow * .48);
                            }
                            if (radial > 0 || flash > 0)
                            {
                                // Vignette darkens first and flash brightens the result
                                // afterwards, so a flash also lights the dark corners.
                                double radialized = value + (black - value) * radial;
                                value = (int)Math.Round(radialized + (white - radialized) * flash);
                            }
                            // Tape-transport errors appear as short dark bars, not neon noise in shadows.
                            if (tapeTear) value -= (int)((value - black) * Glitch * .11);
                            // Noise goes on after all tone steps, so it isn't scaled by them.
                            value += noise;
                        }
                        // Components past stampWidth keep only the resampled average.
                        row[offset + component] = (byte)Math.Clamp(value, 0, 255);
                    }
                }
            }
        }
        finally
        {
            // The pooled arrays go back even when an exception leaves the loop.
            if (source is not null) System.Buffers.ArrayPool<byte>.Shared.Return(source);
            if (horizontal is not null) System.Buffers.ArrayPool<int>.Shared.Return(horizontal);
            if (glitchShift is not null) System.Buffers.ArrayPool<int>.Shared.Return(glitchShift);
        }
    }

    /// <summary>Returns the value unchanged unless a visible tape error is being inserted, which darkens it toward black.</summary>
    private byte GlitchLine(byte value, int black, bool drawLine) => drawLine
        ? (byte)(value - (int)((value - black) * Glitch * .11))
        : value;

    /// <summary>
    /// Every block takes the pixel at its centre, clamped inside partial edge blocks. Generic T
    /// lets a 4-byte pixel move as one uint.
    /// </summary>
    private static unsafe void ApplyPixelBlocks<T>(byte* pixels, int width, int height, int stride, int block) where T : unmanaged
    {
        for (int rowStart = 0; rowStart < height; rowStart += block)
        {
            int rowEnd = Math.Min(height, rowStart + block);
            // The source row is the block's middle row, or its last row when the block is cut
            // short.
            T* source = (T*)(pixels + Math.Min(rowEnd - 1, rowStart + block / 2) * stride);
            var first = new Span<T>(pixels + rowStart * stride, width);
            for (int start = 0; start < width; start += block)
            {
                int end = Math.Min(width, start + block);
                first.Slice(start, end - start).Fill(source[Math.Min(end - 1, start + block / 2)]);
            }
            // Equal decoded rows copy without another unsafe byte loop.
            for (int row = rowStart + 1; row < rowEnd; row++)
                first.CopyTo(new Span<T>(pixels + row * stride, width));
        }
    }

    /// <summary>
    /// The table maps a hash byte to a signed offset. At amount 35, 0 gives −35, 128 gives 0 and
    /// 255 gives 35.
    /// </summary>
    private unsafe void ApplyGrain(byte* pixels, int width, int height, int stride, int components, double amount)
    {
        Span<int> lookup = stackalloc int[256];
        for (int value = 0; value < lookup.Length; value++) lookup[value] = (int)((value / 127.5 - 1) * amount);
        for (int row = 0; row < height; row++)
        {
            byte* value = pixels + row * stride;
            // The row seed matches the formula in Noise, so this pass and the general loop give
            // the same grain.
            uint rowSeed = (uint)row * 3812015801 ^ Seed * 2798796415;
            if (components == 1)
            {
                for (int column = 0; column < width; column++)
                    value[column] = (byte)Math.Clamp(value[column] + lookup[NoiseIndex(column, rowSeed)], 0, 255);
                continue;
            }
            for (int column = 0; column < width; column++)
            {
                byte* pixel = value + column * 4;
                // One offset goes to the three colour bytes, and the fourth byte is left alone.
                int signed = lookup[NoiseIndex(column, rowSeed)];
                *pixel = (byte)Math.Clamp(*pixel + signed, 0, 255);
                pixel[1] = (byte)Math.Clamp(pixel[1] + signed, 0, 255);
                pixel[2] = (byte)Math.Clamp(pixel[2] + signed, 0, 255);
            }
        }
    }
    /// <summary>
    /// Works one pixel at a time, mapping the same way as the lookup table in ApplyGrain.
    /// </summary>
    private static int Noise(int x, int y, uint seed, double amount)
    {
        uint rowSeed = ((uint)y * 3812015801) ^ (seed * 2798796415);
        return (int)((NoiseIndex(x, rowSeed) / 127.5 - 1) * amount);
    }

    private static int NoiseIndex(int x, uint rowSeed)
    {
        // Mixes the column with the row seed, then folds and multiplies the bits. The unsigned
        // shift keeps the top 8 bits, giving 0–255.
        int noise = x * 1597334677 ^ (int)rowSeed;
        return ((noise ^ (int)((uint)noise >> 16)) * unchecked((int)0x85EBCA77)) >>> 24;
    }
}
