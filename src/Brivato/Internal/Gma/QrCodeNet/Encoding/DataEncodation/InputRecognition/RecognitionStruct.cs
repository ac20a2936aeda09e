/*
 * Immutable pair of a Mode and an encoding name, set only by the constructor.
 */
using System.Text;

namespace Brivato.Internal.Gma.QrCodeNet.Encoding.DataEncodation.InputRecognition
{
   internal struct RecognitionStruct
   {
      public Mode Mode { get; private set; }
      public string EncodingName { get; private set; }

      /// <summary>
      /// The call to this() is needed before a struct constructor can assign auto-properties.
      /// </summary>
      public RecognitionStruct(Mode mode, string encodingName) : this()
      {
         Mode = mode;
         EncodingName = encodingName;
      }
   }
}
