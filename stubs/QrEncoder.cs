// Stand-in for the QrCodeNet encoder that the original build merged in under this namespace and that no
// package registry serves: the error correction levels and an encoder giving the module matrix of a QR
// code. The encoding itself is done by the QRCoder package.
using System;
using System.Collections;
using System.Collections.Generic;
using QRCoder;

namespace Brivato.Internal.Gma.QrCodeNet.Encoding
{
	internal enum ErrorCorrectionLevel { L, M, Q, H }

	internal sealed class QrEncoder
	{
		readonly ErrorCorrectionLevel level;

		public QrEncoder(ErrorCorrectionLevel level) { this.level = level; }

		public BitMatrix Encode(string text)
		{
			var ecc = (QRCodeGenerator.ECCLevel)Enum.Parse(typeof(QRCodeGenerator.ECCLevel), level.ToString());
			using (var generator = new QRCodeGenerator())
			using (var data = generator.CreateQrCode(text, ecc))
				return new BitMatrix(data.ModuleMatrix);
		}
	}

	/// <summary>
	/// Modules of a QR code without its quiet zone; true is a dark module.
	/// </summary>
	internal sealed class BitMatrix
	{
		const int quiet_zone = 4;
		readonly List<BitArray> rows;

		public BitMatrix(List<BitArray> rows) { this.rows = rows; }

		public int Width => rows.Count - 2 * quiet_zone;

		public int Height => Width;

		public bool this[int x, int y] => rows[y + quiet_zone][x + quiet_zone];
	}
}
