// Circle basemap atlas for the GPS Path "Circle" style, run by DesktopCircleMap in a headless
// Chromium page. circleExportAtlas(bounds) returns a 1024x1024 Web Mercator PNG (base64, no
// data: prefix) centred on the bounds, at DesktopCircleMap.Extent.PixelsPerRadian, or null when
// no map tile could be loaded (the widget then draws without a basemap).
const ATLAS = 1024;
const TILE = 256;
const TILE_URL = 'https://tile.openstreetmap.org/{z}/{x}/{y}.png';
const TIMEOUT_MS = 8000;

const mercatorY = latitude => Math.asinh(Math.tan(latitude * Math.PI / 180));

function loadTile(url) {
  return new Promise(resolve => {
    const image = new Image();
    // Tiles must come with CORS approval, or the canvas could not be read back.
    image.crossOrigin = 'anonymous';
    const timer = setTimeout(() => { image.src = ''; resolve(null); }, TIMEOUT_MS);
    image.onload = () => { clearTimeout(timer); resolve(image); };
    image.onerror = () => { clearTimeout(timer); resolve(null); };
    image.src = url;
  });
}

export async function circleExportAtlas(bounds) {
  const [southWest, northEast] = bounds;
  const west = southWest.longitude * Math.PI / 180, east = northEast.longitude * Math.PI / 180;
  const south = mercatorY(southWest.latitude), north = mercatorY(northEast.latitude);
  const centerX = (west + east) / 2, centerY = (south + north) / 2;
  // The same zoom as Extent.PixelsPerRadian: the larger side fits, level clamped to 0..24.
  const span = Math.max(1e-8, Math.max(east - west, north - south));
  const level = Math.min(24, Math.max(0, Math.log2(3619.1147369354408 / (512 * span))));
  const pixelsPerRadian = 512 * Math.pow(2, level) / (2 * Math.PI);
  // 256-pixel raster tiles one zoom step above the 512-pixel level, scaled to fit.
  const zoom = Math.min(19, Math.max(0, Math.round(level + 1)));
  const count = Math.pow(2, zoom);
  const tileSize = 2 * Math.PI * pixelsPerRadian / count;
  // Atlas pixel (0, 0) in world pixels, measured from longitude -180 and the top of the world.
  const originX = (centerX + Math.PI) * pixelsPerRadian - ATLAS / 2;
  const originY = (Math.PI - centerY) * pixelsPerRadian - ATLAS / 2;

  const canvas = document.createElement('canvas');
  canvas.width = ATLAS;
  canvas.height = ATLAS;
  const context = canvas.getContext('2d');
  context.fillStyle = '#1B2430';
  context.fillRect(0, 0, ATLAS, ATLAS);

  const jobs = [];
  for (let ty = Math.floor(originY / tileSize); ty * tileSize < originY + ATLAS; ty++) {
    if (ty < 0 || ty >= count) continue;
    for (let tx = Math.floor(originX / tileSize); tx * tileSize < originX + ATLAS; tx++) {
      const wrapped = ((tx % count) + count) % count;
      const url = TILE_URL.replace('{z}', zoom).replace('{x}', wrapped).replace('{y}', ty);
      jobs.push(loadTile(url).then(image => {
        if (!image) return false;
        context.drawImage(image, tx * tileSize - originX, ty * tileSize - originY, tileSize, tileSize);
        return true;
      }));
    }
  }
  const drawn = (await Promise.all(jobs)).filter(Boolean).length;
  if (drawn === 0) return null;
  // The map is dimmed so the route drawn over it stays readable.
  context.fillStyle = 'rgba(11, 18, 29, 0.35)';
  context.fillRect(0, 0, ATLAS, ATLAS);
  return canvas.toDataURL('image/png').split(',')[1];
}
