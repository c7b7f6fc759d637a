/*
 * Converts a square RGBA preview from the KeyShot bridge into a SkiaSharp bitmap. GetBitmap checks
 * the size, fetches the bytes through KeyShotProvider and passes them to FromRgba, which checks
 * the length and copies them row by row.
 */
namespace Teltazo.VPGATopLevelObjects;

using SkiaSharp;

[System.CLSCompliant(false)]
public static class KeyShotMaterialPreview
{
	public static SKBitmap GetBitmap(string pathToLicense, int materialNumber, int size)
	{
		ValidateSize(size);
		var pixels = KeyShotProvider.KeyShotGetPreviewPixels(pathToLicense, materialNumber, size);
		// A null pixel array from a failed or unavailable bridge call becomes a null bitmap, not
		// an exception.
		return pixels == null ? null : FromRgba(pixels, size);
	}

	public static SKBitmap FromRgba(byte[] pixels, int size)
	{
		ArgumentNullException.ThrowIfNull(pixels);
		ValidateSize(size);
		int sourceRowBytes = size * 4;
		if (pixels.Length != sourceRowBytes * size)
		{
			throw new ArgumentException(
				"The preview must contain exactly size * size * 4 RGBA bytes.",
				"pixels");
		}

		var bitmap = new SKBitmap(
			new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Unpremul));
		try
		{
			var span = bitmap.GetPixelSpan();
			// Rows are copied one at a time so the bitmap's RowBytes stride can differ from the
			// packed source stride of size * 4.
			for (int row = 0; row < size; row++)
			{
				pixels.AsSpan(row * sourceRowBytes, sourceRowBytes)
					.CopyTo(span.Slice(row * bitmap.RowBytes, sourceRowBytes));
			}
			return bitmap;
		}
		catch
		{
			// The bitmap belongs to the caller only on success, so it is disposed here before the
			// exception is rethrown.
			bitmap.Dispose();
			throw;
		}
	}

	private static void ValidateSize(int size)
	{
		if (size <= 0)
		{
			throw new ArgumentOutOfRangeException(
				nameof(size),
				"The preview dimensions must fit an RGBA byte array.");
		}

		// The pixel count is worked out in long so size * size cannot overflow before the
		// comparison.
		long byteCount = (long)size * size;
		if (byteCount > 0x1fffffff)
		{
			throw new ArgumentOutOfRangeException(
				nameof(size),
				"The preview dimensions must fit an RGBA byte array.");
		}
	}
}
