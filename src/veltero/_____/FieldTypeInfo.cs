namespace lanlaNix.ByteCodes {
    internal sealed class FieldTypeInfo {
        public readonly E105 Type;
        private FieldTypeInfo(E105 type) {
            Type = type;
        }
        public static FieldTypeInfo Create(E105 type) {
            return new FieldTypeInfo(type);
        }
    }
}
