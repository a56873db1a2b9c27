using System;
using lanlaNix.LocalServer;

namespace lanlaNix.ByteCodes
{
    internal sealed class AddressKey : IEquatable<AddressKey>
    {
        private readonly long address;

        private AddressKey(long address)
        {
            this.address = address;
        }

        public static AddressKey From(long address)
        {
            return new AddressKey(address);
        }

        public bool Equals(AddressKey other)
        {
            return other != null && this.address == other.address;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AddressKey);
        }

        public override int GetHashCode()
        {
            return this.address.GetHashCode();
        }
    }

    internal sealed class BoxLock
    {
        public static string GetLockName(string name)
        {
            return LastSwapFile.MakeSwapFileName(name);
        }
    }

    internal interface Dependent
    {
    }
}
