/*
 * Shared types for RPN expressions: a callback that resolves a variable name to a value, and enums
 * that classify expression objects and lexer tokens with fixed numeric codes.
 */
using System;

namespace RPNExpression
{
    public delegate object OnGetVariableHandler(string varName);

    public enum RPNObjectType
    {
        Operand = 0,
        Operator = 1,
        Function = 2,
        DataField = 3,
        Variable = 4
    }

    /// <summary>
    /// Codes from Multiply onward are operators. UnaryPlus and UnaryMinus are kept apart from the
    /// binary Plus and Minus.
    /// </summary>
    public enum RPNTokenType
    {
        Unknown = 0,
        Eof = 1,
        StartParentheses = 2,
        EndParentheses = 3,
        Ident = 4,
        String = 5,
        Number = 6,
        DateTime = 7,
        Boolean = 8,
        EndParam = 9,
        SquareBracket = 10,
        Multiply = 11,
        Divide = 12,
        Div = 13,
        Mod = 14,
        Plus = 15,
        Minus = 16,
        Less = 17,
        Greater = 18,
        LessOrEqual = 19,
        GreaterOrEqual = 20,
        NotEqual = 21,
        Equal = 22,
        Or = 23,
        And = 24,
        Not = 25,
        UnaryPlus = 26,
        UnaryMinus = 27
    }
}
