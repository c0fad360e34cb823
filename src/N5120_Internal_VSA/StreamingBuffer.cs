namespace Agilent.BasebandStudio.N5101A
{
    /// <summary>
    /// A block of bytes streamed in from the hardware
    /// </summary>
    public class StreamingBuffer
    {
        private byte[] mBytes;
        private int mOffset;
        private int mLength;

        /// <param name="pBytes">Bytes that hold the block</param>
        /// <param name="pOffset">Where the block starts in pBytes</param>
        /// <param name="pLength">Length of the block in bytes</param>
        public StreamingBuffer(byte[] pBytes, int pOffset, int pLength)
        {
            // Keeps the caller's array itself, so later writes to pBytes show through Bytes.
            // Offset and length are not checked against the array size.
            mBytes = pBytes;
            mOffset = pOffset;
            mLength = pLength;
        }

        public byte[] Bytes
        {
            get
            {
                return mBytes;
            }
        }

        /// <summary>
        /// Readers must start here, not at index 0.
        /// </summary>
        public int Offset
        {
            get
            {
                return mOffset;
            }
        }

        /// <summary>
        /// Length of the block in bytes
        /// </summary>
        public int Length
        {
            get
            {
                return mLength;
            }
        }
    }
}
