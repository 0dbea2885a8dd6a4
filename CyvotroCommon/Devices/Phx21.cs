namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// Low-level access to a phx21's memory; the link to the device is the driver's.
    /// </summary>
    public abstract class Phx21
    {
        /// <summary>
        /// Reads the data stored at the offset, whose length the device keeps with it.
        /// </summary>
        public abstract byte[] ReadDataFromStoredLength(int offset);

        /// <summary>
        /// Writes the data at the offset, with its length, so ReadDataFromStoredLength reads it back.
        /// </summary>
        public abstract void WriteDataWithLength(int offset, byte[] data);
    }
}
