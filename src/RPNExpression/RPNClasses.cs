/*
 * Evaluates an expression stored in postfix order by walking its node list backwards from the
 * root. Each node's GetValue is called while the owner's Position points at that node. It moves
 * Position past itself and, for operators, pulls in the operand nodes, so on return Position sits
 * just below the whole subexpression. Operands return constants, data fields ask the owner's
 * environment, and variables are looked up by name.
 */
using System;
using System.Runtime.CompilerServices;

namespace RPNExpression
{
    /// <summary>
    /// Applies one operator to the values of the nodes below it in the list, where the nearer node
    /// is the right-hand operand.
    /// </summary>
    public class RPNOperator : RPNObject
    {
        public RPNTokenType OperatorType;
        public string OperatorStr;

        public RPNOperator(RPNExpr owner, RPNObjectType objectType)
            : base(owner, objectType)
        {
        }

        public override string ToString()
        {
            return this.OperatorStr;
        }

        public override object GetValue()
        {
            // Step past this operator: the node just below is the right operand, and its GetValue
            // consumes its own subexpression. For the list 3, 5, minus with Position at 2, a
            // becomes 5 and Position drops to 0; left then becomes 3 and Position ends at -1,
            // giving 3 - 5 = -2.
            this.Owner.Position--;
            object a = this.Owner.RPNList[this.Owner.Position].GetValue();
            switch (this.OperatorType)
            {
                // Unary operators consume only one operand and return before a second one is read.
                case RPNTokenType.Not:
                    if (!(a is bool))
                    {
                        throw new Exception("Can't calculate " + RPNTokenType.Not.ToString() + " " + Convert.ToString(a) + ".");
                    }
                    return !Convert.ToBoolean(a);

                case RPNTokenType.UnaryPlus:
                    return a;

                case RPNTokenType.UnaryMinus:
                    if (!this.IsNumeric(a))
                    {
                        throw new Exception("Can't calculate " + RPNTokenType.UnaryMinus.ToString() + " " + Convert.ToString(a) + ".");
                    }
                    return -Convert.ToDouble(a);
            }
            // If the list is exhausted, left stays null, which Convert turns into 0, an empty
            // string or false, so a binary operator with no left operand still yields a result.
            object left = null;
            if (this.Owner.Position >= 0)
            {
                left = this.Owner.RPNList[this.Owner.Position].GetValue();
            }
            switch (this.OperatorType)
            {
                case RPNTokenType.Plus:
                    // Adds as doubles only when IsNumeric accepts both values; otherwise the texts
                    // are joined left then right, so 2 and "ab" give "2ab".
                    if (this.IsNumeric(a) && this.IsNumeric(left))
                    {
                        return (Convert.ToDouble(left) + Convert.ToDouble(a));
                    }
                    return (Convert.ToString(left) + Convert.ToString(a));

                case RPNTokenType.Minus:
                    return (Convert.ToDouble(left) - Convert.ToDouble(a));

                case RPNTokenType.Multiply:
                    return (Convert.ToDouble(left) * Convert.ToDouble(a));

                case RPNTokenType.Divide:
                    return (Convert.ToDouble(left) / Convert.ToDouble(a));

                case RPNTokenType.Less:
                    return (Convert.ToDouble(left) < Convert.ToDouble(a));

                case RPNTokenType.Greater:
                    return (Convert.ToDouble(left) > Convert.ToDouble(a));

                case RPNTokenType.LessOrEqual:
                    return (Convert.ToDouble(left) <= Convert.ToDouble(a));

                case RPNTokenType.GreaterOrEqual:
                    return (Convert.ToDouble(a) <= Convert.ToDouble(left));

                case RPNTokenType.NotEqual:
                    // Equality is numeric when both sides pass IsNumeric, so 2 and 2.0 match;
                    // otherwise the string forms are compared exactly.
                    if (this.IsNumeric(a) && this.IsNumeric(left))
                    {
                        return (Convert.ToDouble(left) != Convert.ToDouble(a));
                    }
                    return !Convert.ToString(a).Equals(Convert.ToString(left));

                case RPNTokenType.Equal:
                    if (this.IsNumeric(a) && this.IsNumeric(left))
                    {
                        return (Convert.ToDouble(left) == Convert.ToDouble(a));
                    }
                    return Convert.ToString(a).Equals(Convert.ToString(left));

                case RPNTokenType.Or:
                    // Both operands were evaluated above, so the right side's list positions are
                    // consumed even when the left side alone decides the result.
                    return (Convert.ToBoolean(left) || Convert.ToBoolean(a));

                case RPNTokenType.And:
                    return (Convert.ToBoolean(left) && Convert.ToBoolean(a));
            }
            throw new Exception("Can't calculate " + RPNTokenType.Not.ToString() + " " + Convert.ToString(a) + ".");
        }
    }

    public class RPNOperand : RPNObject
    {
        // Methods
        public RPNOperand(RPNExpr owner, RPNObjectType objectType) : base(owner, objectType)
        {
        }

        public override string ToString()
        {
            return Convert.ToString(this.Value);
        }

        public override object GetValue()
        {
            this.Owner.Position--;
            return this.Value;
        }

        // Fields
        public object Value;
    }

    public class RPNDataField : RPNObject
    {
        // Fields
        public string Field;

        // Methods
        public RPNDataField(RPNExpr owner, RPNObjectType objectType) : base(owner, objectType)
        {
        }

        public override string ToString()
        {
            return this.Field;
        }

        /// <summary>
        /// ret starts as null, and that is what is returned if CalcDataField leaves it unassigned.
        /// </summary>
        public override object GetValue()
        {
            this.Owner.Position--;
            object ret = null;
            Owner.Environment.CalcDataField(Field, ref ret);
            return ret;
        }
    }

    public class RPNVariable : RPNObject
    {
        // Fields
        public string Name;

        // Methods
        public RPNVariable(RPNExpr owner, RPNObjectType objectType) : base(owner, objectType)
        {
        }

        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Consumes this node and returns the named variable's value as it stands at evaluation
        /// time.
        /// </summary>
        public override object GetValue()
        {
            this.Owner.Position--;
            return this.Owner.VariableByName(this.Name).value;
        }
    }

    /// <summary>
    /// Metadata for a function: the constructor requires only the name, and the other properties
    /// are set as named attribute arguments or stay null.
    /// </summary>
    public class FunctionAttribute : Attribute
    {
        // Methods
        public FunctionAttribute(string functionName)
        {
            this.functionName = functionName;
        }

        // Properties
        public string FunctionName
        {
            get
            {
                return this.functionName;
            }
            set { this.functionName = value; }
        }

        public string ParamTypes
        {
            get
            {
                return this.paramTypes;
            }
            set { this.paramTypes = value; }
        }

        public string Group
        {
            get
            {
                return this.group;
            }
            set { this.group = value; }
        }

        public string ParamNames
        {
            get
            {
                return this.paramNames;
            }
            set { this.paramNames = value; }
        }

        public string Description
        {
            get
            {
                return this.description;
            }
            set { this.description = value; }
        }

        // Fields
        private string functionName;
        private string paramTypes;
        private string group;
        private string paramNames;
        private string description;
    }

    /// <summary>
    /// Instead of reading operands, each Aggregate call consumes one list position and increments
    /// Count, and Calc returns the stored Value.
    /// </summary>
    public class RPNAggregateFunction : RPNFunction
    {
        // Methods
        public override object Calc()
        {
            return this.Value;
        }

        public override bool IsAggregate()
        {
            return true;
        }

        public override void Aggregate()
        {
            this.Owner.Position--;
            this.Count++;
        }

        /// <summary>
        /// Clears the running value and count so the next aggregation starts from zero.
        /// </summary>
        public override void Reset()
        {
            this.Value = 0.0;
            this.Count = 0;
        }

        // Fields
        public double Value;
        public int Count;
    }


    public class RpnUserVariable
    {
        // Fields
        public string name;
        public object value;

        // Methods
        public RpnUserVariable(string name, object value)
        {
            this.name = name;
            this.value = value;
        }
    }
}
