namespace Agilent.BasebandStudio.N5103.Uplink
{
    using Agilent.BasebandStudio.N5101A;

    /// <summary>
    /// A destination of the uplink: takes the samples the hardware streams in
    /// </summary>
    public interface Destination
    {
        void Start();

        void Stop();

        bool ReadyForData { get; }

        void IntermediateStart();

        void IntermediateStop();

        /// <summary>
        /// Only Length bytes of data.Bytes, starting at Offset, belong to the block.
        /// </summary>
        void ProcessData(StreamingBuffer data);
    }
}
