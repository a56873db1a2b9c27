namespace lanlaNix.LocalServer {
    public sealed class UString : System.IComparable, System.IEquatable<UString> {
        private readonly string value;
        public UString(string value) {
            this.value = value;
        }
        public override string ToString() {
            return value;
        }
        public bool Equals(UString other) {
            return (object)other != null && string.Equals(value, other.value);
        }
        public override bool Equals(object obj) {
            return Equals(obj as UString);
        }
        public override int GetHashCode() {
            return value == null ? 0 : value.GetHashCode();
        }
        public int CompareTo(object obj) {
            if (obj == null) {
                return 1;
            }
            return GlobalDatabaseConfig.StringComparison(value, obj.ToString());
        }
    }
}
