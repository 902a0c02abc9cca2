namespace SmartCardAPI.CardModule.ELVITO
{
    /// <summary>
    /// P1 bit values for the load key command. Every member is a private constant, so no code
    /// outside this class can read these values.
    /// </summary>
    public sealed class ELVITO_LOADKEY
    {
        /// <summary>
        /// load_key: structure
        /// </summary>
        private const byte KEY_STRUCTURE = 0x00;
        /// <summary>
        /// load_key: volatile memory
        /// </summary>
        private const byte VOLATILE_KEY = 0x80;
        /// <summary>
        /// load_key: presentation error
        /// </summary>
        private const byte PRESENT_ERROR = 0x00;
        /// <summary>
        /// load_key: encrypted
        /// </summary>
        private const byte KEY_ENCRYPT = 0x40;
        /// <summary>
        /// load_key;key volatile slot number
        /// </summary>
        private const byte KEY_NUMBER = 0x00;
        /// <summary>
        /// load_key: key lenght is 6 bytes
        /// </summary>
        private const byte KEY_LENGTH = 0x20;
    } //ELVITO_LOADKEY
}
