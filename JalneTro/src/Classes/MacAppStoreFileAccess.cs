/*
 * On Mac App Store builds, keeps chosen media files readable across launches. A picked file's read
 * stream is held open in the shared OpenFiles map and its bookmark is saved to disk. RestoreAsync
 * later reopens those bookmarks for given paths. On other builds, paths pass through unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using Avalonia.Platform.Storage;
using JalneTro.Updates;
namespace JalneTro.Classes{internal static class MacAppStoreFileAccess{private static readonly Dictionary<string,Stream> OpenFiles=new(StringComparer.Ordinal);
/// <summary>
/// The SHA-256 of the UTF-8 path, as 64 hex characters, gives any path a fixed-length file name
/// with no separators.
/// </summary>
private static string BookmarkPath(string path)=>Path.Combine(UserData.Root,"MediaBookmarks",Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))+".bookmark");
public static async Task<string?> KeepSelectedFileAsync(IStorageFile file){var path=file.TryGetLocalPath();if(!DesktopDistribution.IsMacAppStore||string.IsNullOrWhiteSpace(path)||OpenFiles.ContainsKey(path))return path;
Stream? keep=await file.OpenReadAsync();try{var bookmark=await file.SaveBookmarkAsync();if(string.IsNullOrWhiteSpace(bookmark))throw new IOException("JalneTro could not save permission for this file. Choose the file again from Import.");
// Writing to a unique temporary name and then moving it over the destination replaces an older
// bookmark whole; the delete only finds a file if the move failed.
var destination=BookmarkPath(path);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);var temporary=destination+"."+Guid.NewGuid().ToString("N");try{await File.WriteAllTextAsync(temporary,bookmark);File.Move(temporary,destination,true);}finally{File.Delete(temporary);}
// On success the map owns the stream, so keep is cleared and the finally block leaves it open.
if(OpenFiles.TryAdd(path,keep))keep=null;
}finally{keep?.Dispose();}
return path;}

public static async Task RestoreAsync(IStorageProvider storage,IEnumerable<string> paths){foreach(var path in paths){if(string.IsNullOrWhiteSpace(path)||OpenFiles.ContainsKey(path))continue;
var destination=BookmarkPath(path);if(!File.Exists(destination))continue;
// A bookmark that resolves to a different path is skipped, and any failure is only logged, so one
// bad bookmark never stops the rest.
try{var bookmark=await File.ReadAllTextAsync(destination);using var file=await storage.OpenFileBookmarkAsync(bookmark);if(file?.TryGetLocalPath()!=path)continue;
var stream=await file.OpenReadAsync();if(!OpenFiles.TryAdd(path,stream))stream.Dispose();}catch(Exception ex){App.Log.Warn("A selected media file needs to be relinked.",ex);}}}
}}
