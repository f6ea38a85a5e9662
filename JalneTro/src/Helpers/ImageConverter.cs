/*
 * Newtonsoft JSON converter for Avalonia Bitmap values: it writes the bitmap's encoded bytes as a
 * base64 string and reads them back by decoding base64.
 */
using Avalonia.Media.Imaging;
using Newtonsoft.Json;
using System;
using System.IO;

namespace JalneTro.Helpers
{
    internal class ImageConverter : JsonConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var bytes = Convert.FromBase64String(reader?.Value as string);

            // On reading, the image is rescaled to a width of 130 pixels.
            return Bitmap.DecodeToWidth(new MemoryStream(bytes), (int)130, BitmapInterpolationMode.HighQuality);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var bitmap = (Bitmap)value;
            var memoryStream = new MemoryStream();

            bitmap.Save(memoryStream);

            var bytes = memoryStream.ToArray();

            writer.WriteValue(bytes);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Bitmap);
        }
    }
}
