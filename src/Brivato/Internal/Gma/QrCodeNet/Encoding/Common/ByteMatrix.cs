/*
 * Rectangular grid of sbyte values stored as [row, column] but addressed as [x, y]. ForAll visits
 * every cell row by row and passes the matrix to the callback so it can write cells; Clear uses
 * this to fill the grid.
 */
using System;
using System.Text;


namespace Brivato.Internal.Gma.QrCodeNet.Encoding.Common
{
   internal sealed class ByteMatrix
   {
      private readonly sbyte[,] m_Bytes;

      /// <summary>
      /// Swaps the order: this[x, y] reads m_Bytes[y, x].
      /// </summary>
      internal sbyte this[int x, int y]
      {
         get { return m_Bytes[y, x]; }
         set { m_Bytes[y, x] = value; }
      }

      internal int Width
      {
         get { return m_Bytes.GetLength(1); }
      }

      internal int Height
      {
         get { return m_Bytes.GetLength(0); }
      }

      internal ByteMatrix(int width, int height)
      {
         // Height is the first dimension, so Width is GetLength(1).
         m_Bytes = new sbyte[height, width];
      }

      internal void Clear(sbyte value)
      {
         ForAll((x, y, matrix) => { matrix[x, y] = value; });
      }

      internal void ForAll(Action<int, int, ByteMatrix> action)
      {
         for (var y = 0; y < Height; y++)
         {
            for (int x = 0; x < Width; x++)
            {
               action.Invoke(x, y, this);
            }
         }
      }
   }
}
