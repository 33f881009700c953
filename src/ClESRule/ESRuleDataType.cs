using System;
using ObraVan;

namespace ClESRule
{
    /// <summary>
    /// The data type an expression must yield when it is verified (CESExpresstion.Verify) or
    /// parsed into a rule (cRuleBase._ParseExpression). The values 1 to 7 are the field base types
    /// (CESEnum_BaseType), so a field's base type converts to the expected type of its
    /// expression, and a stored base type number casts to it ((ESRuleDataType)item.FldType).
    /// 0 accepts any type, 8 is a condition (a logical value). The code names the condition
    /// type and the text types by many spellings; they are the same values.
    /// </summary>
    [Serializable]
    public struct ESRuleDataType : IEquatable<ESRuleDataType>
    {
        public const int Any = 0, Logic = 8;
        public readonly int Value;
        private ESRuleDataType(int value) { Value = value; }

        public static readonly ESRuleDataType AnyType = new ESRuleDataType(Any);
        public static readonly ESRuleDataType esText = new ESRuleDataType((int)CESEnum_BaseType.esBaseTypeString);
        public static readonly ESRuleDataType esDataTypeMemo = new ESRuleDataType((int)CESEnum_BaseType.esBaseTypeNText);

        public static readonly ESRuleDataType esBool = new ESRuleDataType(Logic);
        public static readonly ESRuleDataType BoolType = esBool, DataTypeCondition = esBool, ECT_BOOL = esBool,
            ESBoolean = esBool, Logical = esBool, boolean = esBool, eCond = esBool, e_ESRdt_Boolean = esBool,
            esDTypeBool = esBool, esDataTypeBool = esBool, esRuleDataTypeLogic = esBool;

        /// <summary>True for the condition type.</summary>
        public bool IsLogic => Value == Logic;

        public static implicit operator ESRuleDataType(CESEnum_BaseType t) => new ESRuleDataType((int)t);
        public static explicit operator ESRuleDataType(int v) => new ESRuleDataType(v);
        public static explicit operator int(ESRuleDataType t) => t.Value;

        public bool Equals(ESRuleDataType o) => Value == o.Value;
        public override bool Equals(object o) => o is ESRuleDataType t && Equals(t);
        public override int GetHashCode() => Value;
        public static bool operator ==(ESRuleDataType a, ESRuleDataType b) => a.Value == b.Value;
        public static bool operator !=(ESRuleDataType a, ESRuleDataType b) => a.Value != b.Value;
        public override string ToString() => Value == Any ? "any" : Value == Logic ? "bool" : ((CESEnum_BaseType)Value).ToString();
    }
}
