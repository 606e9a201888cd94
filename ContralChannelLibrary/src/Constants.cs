/*
 * Holds a shared sentinel, -1, marking an invalid read or write.
 */
namespace ContralChannelLibrary
{
    internal class Constants
    {
        public const int INVALID_READWRITE = -1;
    }
}
