/*
 * Draws a route of points over map tiles in a 512×256 logical canvas that is stretched to the
 * control's size. The constructor projects the points to Web Mercator and picks a zoom and offset
 * that center the route. Attaching to the visual tree starts an async tile load from a disk cache
 * or OpenStreetMap. Each loaded tile is added to the shared tile list and triggers a redraw.
 * Detaching disposes the control, which cancels the load and frees the bitmaps.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalneTro.Accounts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace JalneTro.SharedUI {
public sealed class ZenvaTiaRoutePreview: Control, IDisposable {
static readonly HttpClient Http=new(new HttpClientHandler {AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(8)};
readonly ZenvaTiaPoint[] points;
readonly Point[] projected;
readonly string cache;
readonly int zoom;
readonly double left,top;
readonly List<(Bitmap image,Rect bounds)> tiles=new();
readonly CancellationTokenSource cancellation=new();
bool disposed;
public ZenvaTiaRoutePreview(ZenvaTiaPoint[] points,string cache){this.points=points;this.cache=cache;ClipToBounds=true;
// Maps each point into a unit square with X growing east and Y growing south, e.g. (0,0) →
// (0.5,0.5); the latitude clamp keeps tan and cos finite near the poles.
projected=points.Select(p=>{var a=Math.Clamp(p.Latitude,-85.05112878,85.05112878)*Math.PI/180;return new Point((p.Longitude+180)/360,(1-Math.Log(Math.Tan(a)+1/Math.Cos(a))/Math.PI)/2);}).ToArray();
// Shifts each X by whole world widths to within half a world of the previous point, so routes
// crossing the antimeridian stay continuous: 0.99 then 0.01 becomes 1.01.
for(var i=1;i<projected.Length;i++)projected[i]=new Point(projected[i].X+Math.Round(projected[i-1].X-projected[i].X),projected[i].Y);
if(projected.Length==0)return;var width=Math.Max(1e-6,projected.Max(p=>p.X)-projected.Min(p=>p.X));var height=Math.Max(1e-6,projected.Max(p=>p.Y)-projected.Min(p=>p.Y));
// Picks the largest zoom that fits the route's extent into 448×192 pixels: an extent 0.01 wide
// gives log2(448/2.56)≈7.45, so zoom 7. The left and top offsets then center it in the 512×256
// canvas.
zoom=Math.Clamp((int)Math.Floor(Math.Log2(Math.Min(448/(width*256),192/(height*256)))),1,16);var world=256*Math.Pow(2,zoom);left=(projected.Max(p=>p.X)+projected.Min(p=>p.X))*world/2-256;top=(projected.Max(p=>p.Y)+projected.Min(p=>p.Y))*world/2-128;
AttachedToVisualTree+=async(_,_)=>await LoadMapAsync();DetachedFromVisualTree+=(_,_)=>Dispose();}
/// <summary>
/// Covers pixel rows top..top+255 and columns left..left+511, skipping rows outside the world and
/// wrapping columns for the file name and URL only.
/// </summary>
async Task LoadMapAsync(){if(cache==null||disposed||projected.Length==0)return;try{Directory.CreateDirectory(cache);var n=1<<zoom;for(var y=(int)Math.Floor(top/256);y<=(int)Math.Floor((top+255)/256);y++){if(y<0||y>=n)continue;for(var x=(int)Math.Floor(left/256);x<=(int)Math.Floor((left+511)/256);x++){cancellation.Token.ThrowIfCancellationRequested();var wrapped=((x%n)+n)%n;var file=Path.Combine(cache,$"{zoom}-{wrapped}-{y}.png");byte[] bytes;
// Reuses cached tiles younger than seven days; downloads are written to a unique temp file and
// moved into place, so a partial write never takes the cache name.
if(File.Exists(file)&&File.GetLastWriteTimeUtc(file)>DateTime.UtcNow.AddDays(-7))bytes=await File.ReadAllBytesAsync(file,cancellation.Token);
else{using var request=new HttpRequestMessage(HttpMethod.Get,$"https://tile.openstreetmap.org/{zoom}/{wrapped}/{y}.png");request.Headers.UserAgent.ParseAdd("JalneTro/1.0 (+https://alvilix.example)");using var response=await Http.SendAsync(request,cancellation.Token);response.EnsureSuccessStatusCode();bytes=await response.Content.ReadAsByteArrayAsync(cancellation.Token);var partial=file+"."+Guid.NewGuid().ToString("N");try{await File.WriteAllBytesAsync(partial,bytes,cancellation.Token);File.Move(partial,file,true);}finally{File.Delete(partial);}}
// Any listed exception ends loading quietly, and tiles already added stay drawn.
using var stream=new MemoryStream(bytes);var bitmap=new Bitmap(stream);if(disposed){bitmap.Dispose();return;}tiles.Add((bitmap,new Rect(x*256-left,y*256-top,256,256)));InvalidateVisual();}}}catch(Exception exception) when(exception is IOException or HttpRequestException or TaskCanceledException or OperationCanceledException or UnauthorizedAccessException or ArgumentException){}}
public override void Render(DrawingContext context){base.Render(context);context.FillRectangle(SolidColorBrush.Parse("#122137"),new Rect(Bounds.Size));using(context.PushTransform(Matrix.CreateScale(Bounds.Width/512,Bounds.Height/256))){
foreach(var tile in tiles)context.DrawImage(tile.image,tile.bounds);
// A change of Segment starts a new figure, so segments are not joined; the wide white stroke under
// the blue one forms an outline.
if(projected.Length==0)return;var world=256*Math.Pow(2,zoom);Point Position(int i)=>new Point(projected[i].X*world-left,projected[i].Y*world-top);StreamGeometry geometry=new();using(var area=geometry.Open()){for(var i=0;i<projected.Length;i++){if(i==0||points[i].Segment!=points[i-1].Segment)area.BeginFigure(Position(i),false);else area.LineTo(Position(i),true);if(i==projected.Length-1||points[i].Segment!=points[i+1].Segment)area.EndFigure(false);}}context.DrawGeometry(null,new Pen(Brushes.White,6),geometry);context.DrawGeometry(null,new Pen(SolidColorBrush.Parse("#307CF4"),3),geometry);context.DrawEllipse(SolidColorBrush.Parse("#35C785"),new Pen(Brushes.White,2),Position(0),5,5);context.DrawEllipse(Brushes.White,new Pen(SolidColorBrush.Parse("#307CF4"),2),Position(projected.Length-1),5,5);}}
public void Dispose(){if(disposed)return;disposed=true;cancellation.Cancel();foreach(var(image,_)in tiles)image.Dispose();tiles.Clear();}
}}
