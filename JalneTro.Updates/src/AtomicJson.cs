/*
 * Writes a value as JSON so that the target path holds either its old contents or the complete new
 * document. It serializes to a uniquely named temporary file beside the target and flushes it to
 * disk. It then swaps that file in, keeping the replaced copy as a .bak file.
 */
using System.Text.Json;
namespace JalneTro.Updates;
public static class AtomicJson
{
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The random suffix lets CreateNew succeed when several writers target the same path at
        // once.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, ReleaseSecurity.Json);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
