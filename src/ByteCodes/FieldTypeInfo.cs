namespace lanlaNix.ByteCodes {
    internal sealed class FieldTypeInfo {
        public readonly FieldType Type;
        private FieldTypeInfo(FieldType type) {
            Type = type;
        }
        public static FieldTypeInfo Create(FieldType type) {
            return new FieldTypeInfo(type);
        }
    }
}
