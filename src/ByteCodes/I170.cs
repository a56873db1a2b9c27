/*
 * A disposable view of a byte stream that exposes its backing array, a settable position and a
 * length.
 */
using System;

namespace lanlaNix.ByteCodes
{
    internal interface I170 : IDisposable
    {
        byte[] stream();
        int position { get; set; }
        int length { get; }
    }
}
