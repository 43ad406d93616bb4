using System;

namespace SDRSharp.OneSeg
{
    sealed partial class TransportDecoder
    {
        void DecodePackets(int byteCount, int sync) => throw new NotImplementedException();
    }
}
