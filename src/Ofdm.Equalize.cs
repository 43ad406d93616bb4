using System;

namespace SDRSharp.OneSeg
{
    sealed partial class Ofdm
    {
        bool Equalize() => throw new NotImplementedException();
    }
}
