using System;

namespace Brivato.Internal.Gma.QrCodeNet.Encoding.DataEncodation.InputRecognition
{
    internal struct RecognitionStruct
    {
        /// <summary>
        /// Gets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public Mode Mode { get; private set; }
        /// <summary>
        /// Gets the name of the encoding.
        /// </summary>
        /// <value>The name of the encoding.</value>
        public String EncodingName { get; private set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="RecognitionStruct"/> struct.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="encodingName">The name of the encoding.</param>
        public RecognitionStruct(Mode mode, String encodingName)
            : this()
        {
            // The chained this() call zero-initialises the struct so the auto-property setters can
            // be used. Older C# compilers reject them until every field is definitely assigned.
            this.Mode = mode;
            this.EncodingName = encodingName;
        }
    }

}
