/*
 * Byte values marking frame start, frame end and field separation.
 */
namespace Syvetra.Communication.Protocol
{
    enum ControlChars : byte
    {
        STX = 0x02,
        ETX = 0x03,
        SepChar = 0x3B,
    }
}
