/*
 * Copies a ByteMatrix into a TriStateMatrix sized by its Width. Cells holding -1 are skipped and
 * stay unset, nonzero cells become true and zero cells become false. ToBitMatrix tags cells NoMask
 * and ToPatternBitMatrix tags them Data.
 */
namespace Brivato.Internal.Gma.QrCodeNet.Encoding.Common
{
   internal static class ByteMatrixExtensions
   {
      internal static TriStateMatrix ToBitMatrix(this ByteMatrix byteMatrix)
      {
         var matrix = new TriStateMatrix(byteMatrix.Width);

         for (var x = 0; x < byteMatrix.Width; x++)
         {
            for (var y = 0; y < byteMatrix.Height; y++)
            {
               // A value of -1 marks a cell that is left unset in the result.
               if (byteMatrix[y, x] != -1)
               {
                  matrix[x, y, MatrixStatus.NoMask] = byteMatrix[y, x] != 0;
               }
            }
         }

         return matrix;
      }

      internal static TriStateMatrix ToPatternBitMatrix(this ByteMatrix byteMatrix)
      {
         var matrix = new TriStateMatrix(byteMatrix.Width);

         for (var x = 0; x < byteMatrix.Width; x++)
         {
            for (var y = 0; y < byteMatrix.Height; y++)
            {
               if (byteMatrix[y, x] != -1)
               {
                  matrix[x, y, MatrixStatus.Data] = byteMatrix[y, x] != 0;
               }
            }
         }

         return matrix;
      }
   }
}
