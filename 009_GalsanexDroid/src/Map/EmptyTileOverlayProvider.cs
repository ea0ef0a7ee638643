/*
 * Supplies one solid-color 256-pixel PNG tile for every tile coordinate, for use as a plain map
 * background layer. It carries a settable Theme through IAppThemeAware, which BaseMapLayer reads
 * to decide whether the background is dark. The PNG is encoded once, on the first tile request,
 * and the same byte array is reused after that.
 */
using System;
using System.IO;
using Android.Graphics;
using Android.Gms.Maps.Model;
using Java.Lang;
using Galsanex.Views;
using Galsanex.Views.Map;
using Xamarin.Forms.Platform.Android;

namespace Galsanex.Droid.Map
{
	internal sealed class EmptyTileOverlayProvider : Java.Lang.Object, ITileProvider, IAppThemeAware
	{
		private const int TileSize = 256;

		private readonly Lazy<byte[]> _tileBuffer;

		public EmptyTileOverlayProvider(Xamarin.Forms.Color color)
		{
			// The color is captured here, but no bitmap work happens until the first GetTile call
			// reads the Lazy value.
			_tileBuffer = new Lazy<byte[]>(() =>
			{
				var fillColor = color.ToAndroid();
				return CreateFilledTile(fillColor);
			});
		}

		public AppTheme Theme { get; set; }

		public Tile GetTile(int x, int y, int zoom)
		{
			return new Tile(TileSize, TileSize, _tileBuffer.Value);
		}

		private static byte[] CreateFilledTile(Color color)
		{
			var bitmap = Bitmap.CreateBitmap(TileSize, TileSize, Bitmap.Config.Argb8888);
			try
			{
				using var canvas = new Canvas(bitmap);
				canvas.DrawColor(color);

				using var memoryStream = new MemoryStream();
				bitmap.Compress(Bitmap.CompressFormat.Png, 100, memoryStream);
				return memoryStream.ToArray();
			}
			finally
			{
				// Recycling in finally releases the bitmap's native pixel memory even if
				// compression throws. The PNG bytes have already been copied out by this point.
				bitmap.Recycle();
			}
		}
	}
}
