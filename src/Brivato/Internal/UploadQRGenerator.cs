using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Brivato.Internal.Gma.QrCodeNet.Encoding;

namespace Brivato.Internal
{
	/// <summary>
	/// The script that uploads a QR code to the register as an image (GCSZ, then a GCLN a row).
	/// </summary>
	internal class UploadQRGenerator
	{
		private readonly maria_internal maria_internal;

		public UploadQRGenerator(maria_internal maria_internal)
		{
			this.maria_internal = maria_internal;
		}

		/// <summary>
		/// Each module is one dot of the image; size, from 1 to 100, zooms it: every ten steps widen
		/// a module by one dot, and it is never less than one.
		/// </summary>
		public IEnumerable<string> Script(string data, int size, ErrorCorrectionLevel level)
		{
			var matrix = new QrEncoder(level).Encode(data);
			var zoom = Math.Max(1, size / 10);
			using (var image = new Bitmap(matrix.Width, matrix.Height))
			{
				for (int y = 0; y < matrix.Height; y++)
					for (int x = 0; x < matrix.Width; x++)
						image.SetPixel(x, y, matrix[x, y] ? Color.Black : Color.White);
				return new UploadImageScriptGenerator(maria_internal).Script(image, zoom, zoom).ToList();
			}
		}
	}
}
