using System;

namespace Brivato.Internal.Gma.QrCodeNet.Encoding.Common
{
	/// <summary>
	/// This class implements a array of bytes. It is used for output 
	/// of bytes for QR codes.
	/// </summary>
	internal sealed class ByteMatrix
	{
		/// <summary>
		/// Storage is [row, column], that is [y, x]. The indexer below swaps the order so callers
		/// always pass x first.
		/// </summary>
		private readonly SByte[,] m_Bytes;

		/// <summary>
		/// Gets or sets the value at the given position.
		/// </summary>
		internal SByte this[int x, int y]
		{
			get { return m_Bytes[y, x]; }
			set { m_Bytes[y, x] = value; }
		}

		/// <summary>
		/// Gets the width of the matrix.
		/// </summary>
		/// <value>The width.</value>
		internal int Width
		{
			get { return m_Bytes.GetLength(1); }
		}

		/// <summary>
		/// Gets the height of the matrix.
		/// </summary>
		/// <value>The height.</value>
		internal int Height
		{
			get { return m_Bytes.GetLength(0); }
		}

		internal ByteMatrix(int width, int height)
		{
			m_Bytes = new SByte[height, width];
		}

		internal void Clear(SByte value)
		{
			this.ForAll(delegate(int x, int y, ByteMatrix matrix) { matrix[x, y] = value; });
		}

		internal void ForAll(Action<int, int, ByteMatrix> action)
		{
			// Rows are the outer loop and columns the inner one, so the action visits cells in
			// reading order.
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					action(x, y, this);
				}
			}
		}
	}

	internal static class ByteMatrixExtensions
	{
		internal static TriStateMatrix ToBitMatrix(this ByteMatrix byteMatrix)
		{
			// The result is sized from Width alone, so the source is treated as square.
			var bitMatrix = new TriStateMatrix(byteMatrix.Width);

			for (int y = 0; y < byteMatrix.Width; y++)
			{
				for (int x = 0; x < byteMatrix.Height; x++)
				{
					// A value of -1 marks an unset cell. Such cells are skipped and left unwritten
					// in the result. Any other nonzero value becomes true.
					if (byteMatrix[x, y] != -1)
					{
						bitMatrix[y, x, MatrixStatus.NoMask] = byteMatrix[x, y] != 0;
					}
				}
			}
			return bitMatrix;
		}

		internal static TriStateMatrix ToPatternBitMatrix(this ByteMatrix byteMatrix)
		{
			var bitMatrix = new TriStateMatrix(byteMatrix.Width);

			for (int y = 0; y < byteMatrix.Width; y++)
			{
				for (int x = 0; x < byteMatrix.Height; x++)
				{
					if (byteMatrix[x, y] != -1)
					{
						bitMatrix[y, x, MatrixStatus.Data] = byteMatrix[x, y] != 0;
					}
				}
			}
			return bitMatrix;
		}
	}
}
