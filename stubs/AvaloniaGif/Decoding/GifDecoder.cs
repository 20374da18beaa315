// Stand-in for the AvaloniaGif library's decoding part (no registry here serves AvaloniaGif):
// decodes every frame of a GIF with SkiaSharp's SKCodec, the codec that Avalonia already ships.
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace AvaloniaGif.Decoding;

public static class GifDecoder
{
    /// <summary>
    /// Returns each frame, fully composed, with how long it stays on screen.
    /// </summary>
    public static List<(Bitmap Frame, TimeSpan Delay)> Decode(Stream stream)
    {
        using var data = SKData.Create(stream);
        using var codec = SKCodec.Create(data) ?? throw new InvalidDataException("Not an image the codec can read.");
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var frameInfos = codec.FrameInfo;
        var decoded = new List<SKBitmap>();
        var frames = new List<(Bitmap, TimeSpan)>();
        try
        {
            for (int i = 0; i < Math.Max(1, codec.FrameCount); i++)
            {
                var bitmap = new SKBitmap(info);
                int required = i < frameInfos.Length ? frameInfos[i].RequiredFrame : -1;
                if (required >= 0)
                    decoded[required].CopyTo(bitmap);
                else
                    bitmap.Erase(SKColors.Transparent);
                codec.GetPixels(info, bitmap.GetPixels(), new SKCodecOptions(i, required));
                decoded.Add(bitmap);

                var frame = new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, bitmap.GetPixels(),
                    new PixelSize(info.Width, info.Height), new Vector(96, 96), bitmap.RowBytes);
                int duration = i < frameInfos.Length ? frameInfos[i].Duration : 0;
                frames.Add((frame, TimeSpan.FromMilliseconds(Math.Max(duration, 20))));
            }
        }
        finally
        {
            decoded.ForEach(b => b.Dispose());
        }
        return frames;
    }
}
