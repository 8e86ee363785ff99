/*
 * Holds the function library of an RPN expression engine. Each function class carries a Function
 * attribute with its name, parameter names, a ParamTypes string with one letter per argument, and
 * a group, and it overrides Calc to read its arguments from Params by position. RegisterFunctions
 * hands each class type to an RPNEnvironment, so expressions can call only the classes listed
 * there. RPNObject is the base that ties a node to its owning expression, and SmartStrToDate is
 * the date parser shared by STRTODATE and ISDATE.
 */
using System;

namespace RPNExpression
{
  /// <summary>
  /// Distinct exception type that carries the error text given to CHECK.
  /// </summary>
  public class AssertException : Exception
  {
    public AssertException(string message)
        : base(message)
    {
    }
  }

  public static class RPNFunctionUtils
  {
    /// <summary>
    /// Group names used in the Function attributes below to sort functions by category.
    /// </summary>
    public const string cFuncGroupLogical = "Logical";
    public const string cFuncGroupDateTime = "Date & Time";
    public const string cFuncGroupConvert = "Convert";
    public const string cFuncGroupString = "String";
    public const string cFuncGroupMath = "Math";

    public static double SmartStrToNum(string s)
    {
      return Convert.ToDouble(s);
    }

    /// <summary>
    /// Splits the string on the first non-digit character and the next occurrence of that same
    /// character, so both separators must match. Anything after the second separator must be all
    /// digits, or Convert.ToInt32 throws.
    /// </summary>
    public static DateTime SmartStrToDate(string s)
    {
        char sepDate = '\0';
        int sepDatePos1 = 0, sepDatePos2 = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (!Char.IsDigit(s[i]))
            {
                if (sepDatePos1 == 0)
                {
                    sepDatePos1 = i; sepDate = s[i];
                } // first separator found
                else if (sepDatePos2 == 0 && s[i] == sepDate)
                    sepDatePos2 = i; // second separator found
            }
        }
        // Without two separators it throws, which ISDATE turns into false.
        if (sepDatePos1 == 0 || sepDatePos2 == 0)
            throw new Exception("Cannot find two separators in the string.");

        int val1 = Convert.ToInt32(s.Substring(0, sepDatePos1));
        int val2 = Convert.ToInt32(s.Substring(sepDatePos1 + 1, sepDatePos2 - sepDatePos1 - 1));
        int val3 = Convert.ToInt32(s.Substring(sepDatePos2 + 1, s.Length - sepDatePos2 - 1));

        // Put together the date, get the positions of the date, month and year from the local culture
        string mask = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
        // Positions of the first d, M and y in the culture's short date pattern are used only when
        // the numbers alone cannot fix the order.
        int datePos = mask.IndexOf("d");
        int monthPos = mask.IndexOf("M");
        int yearPos = mask.IndexOf("y");

        int day = 0, month = 0, year = 0;
        // A first part above 1000 is read as the year, and the order is then fixed as year, month,
        // day.
        if (val1 > 1000)
        {
            year = val1;
            month= val2;
            day = val3;
        }
        else if (val3 > 1000)
        {
            year = val3;
            // With a four-digit year last, a part above 12 must be the day. For example, parts 5,
            // 13 and a four-digit year give day 13 and month 5.
            if (val2 > 12) { day = val2; month = val1; }
            else if (val1 > 12) { day = val1; month = val2; }
            else
            {
                // As a last resort, follow the local culture
                if (datePos < monthPos && datePos < yearPos)
                {
                    day = val1; month= val2; year= val3;
                }
                else if (monthPos < datePos && monthPos < yearPos)
                {
                    day = val2; month = val1; year = val3;
                }
                else
                {
                    day = val2; month = val1;
                }
            }
        }
        else // 2 digit years
        {
            // As a last resort, follow the local culture
            if (datePos < monthPos && datePos < yearPos)
            {
                day = val1; month= val2; year= val3;
            }
            else if (monthPos < datePos && monthPos < yearPos)
            {
                day = val2; month = val1; year = val3;
            }
            else
            {
                day = val3; month = val2; year = val1;
            }
            // Two-digit years pivot at 50: values below 50 get 2000 added and the rest get 1900.
            if (year < 50)
                year = 2000 + year;
            else
                year = 1900 + year;
        }
        // An impossible combination, such as month 13, makes the DateTime constructor throw
        // ArgumentOutOfRangeException.
        return new DateTime(year, month, day);
    }


    public static void RegisterFunctions(RPNEnvironment pEnvironment)
    {
        pEnvironment.RegisterFunction(typeof(AbsFunction));
        pEnvironment.RegisterFunction(typeof(CheckFunction));
        pEnvironment.RegisterFunction(typeof(CheckSumFunction));
        pEnvironment.RegisterFunction(typeof(ChrFunction));
        pEnvironment.RegisterFunction(typeof(CopyFunction));
        pEnvironment.RegisterFunction(typeof(DateFunction));
        pEnvironment.RegisterFunction(typeof(DateToStrFunction));
        pEnvironment.RegisterFunction(typeof(DayFunction));
        pEnvironment.RegisterFunction(typeof(DiffDateFunction));
        pEnvironment.RegisterFunction(typeof(DiffTimeFunction));
        pEnvironment.RegisterFunction(typeof(DivFunction));
        pEnvironment.RegisterFunction(typeof(FormatFloatFunction));
        pEnvironment.RegisterFunction(typeof(GuidFunction));
        pEnvironment.RegisterFunction(typeof(IfFunction));
        pEnvironment.RegisterFunction(typeof(IncDateFunction));
        pEnvironment.RegisterFunction(typeof(IncMonthFunction));
        pEnvironment.RegisterFunction(typeof(IncTimeFunction));
        pEnvironment.RegisterFunction(typeof(IsDateFunction));
        pEnvironment.RegisterFunction(typeof(IsNumFunction));
        pEnvironment.RegisterFunction(typeof(LenFunction));
        pEnvironment.RegisterFunction(typeof(LowerFunction));
        pEnvironment.RegisterFunction(typeof(ModFunction));
        pEnvironment.RegisterFunction(typeof(MonthFunction));
        pEnvironment.RegisterFunction(typeof(NewLineFunction));
        pEnvironment.RegisterFunction(typeof(NowFunction));
        pEnvironment.RegisterFunction(typeof(NumToStrFunction));
        pEnvironment.RegisterFunction(typeof(PadFunction));
        pEnvironment.RegisterFunction(typeof(PosFunction));
        pEnvironment.RegisterFunction(typeof(ReplaceFunction));
        pEnvironment.RegisterFunction(typeof(RoundFunction));
        pEnvironment.RegisterFunction(typeof(RoundToFunction));
        pEnvironment.RegisterFunction(typeof(SqlEncodeFunction));
        pEnvironment.RegisterFunction(typeof(StrToDateFunction));
        pEnvironment.RegisterFunction(typeof(StrToNumFunction));
        pEnvironment.RegisterFunction(typeof(StrToTimeFunction));
        pEnvironment.RegisterFunction(typeof(TimeFunction));
        pEnvironment.RegisterFunction(typeof(TimeToStrFunction));
        pEnvironment.RegisterFunction(typeof(TrimFunction));
        pEnvironment.RegisterFunction(typeof(UpperFunction));
        pEnvironment.RegisterFunction(typeof(YearFunction));
    }
  }

  /// <summary>
  /// Base for expression nodes. The two-argument constructor sets Owner and ObjectType, while the
  /// parameterless one leaves them at their defaults.
  /// </summary>
  public abstract class RPNObject
  {
    /// <summary>
    /// A reference to the parent RPNExpr object.
    /// </summary>
    public RPNExpr Owner;
    /// <summary>
    /// Specifies the object's type.
    /// </summary>
    public RPNObjectType ObjectType;

    /// <summary>
    /// Returns the object's value.
    /// </summary>
    /// <returns>Current value.</returns>
    public abstract object GetValue();

    public RPNObject() { }
    public RPNObject(RPNExpr owner, RPNObjectType objectType)
    {
        Owner = owner;
        ObjectType = objectType;
    }
    /// <summary>
    /// Returns true if the object is an aggregate function.
    /// </summary>
    /// <returns>True if the object is an aggregate function.</returns>
    public virtual bool IsAggregate()
    {
        return false;
    }

    /// <summary>
    /// True only for boxed built-in numeric types, so a numeric string or null gives false.
    /// </summary>
    protected bool IsNumeric(object value)
    {
        if (value is sbyte) return true; else
            if (value is byte) return true; else
                if (value is short) return true; else
                    if (value is ushort) return true; else
                        if (value is int) return true; else
                            if (value is uint) return true; else
                                if (value is long) return true; else
                                    if (value is ulong) return true; else
                                        if (value is float) return true; else
                                            if (value is double) return true; else
                                                if (value is decimal) return true; else return false;
    }
  }
  [Function("IF", ParamNames = "logicaltest; value if true; value if false", ParamTypes = "BAA", Group = RPNFunctionUtils.cFuncGroupLogical)]
  public class IfFunction : RPNFunction
  {
    public override object Calc()
    { 
      // Params[0] must be a boxed bool, or the cast throws InvalidCastException. The chosen value
      // is returned as it is, with no conversion.
      if ((bool)Params[0]) return Params[1]; else return Params[2]; 
    }
  }
  [Function("CHECK", ParamNames = "logicaltest; error text", ParamTypes = "BS", Group = RPNFunctionUtils.cFuncGroupLogical)]
  public class CheckFunction : RPNFunction
  {
    public override object Calc()
    {
      // A false test throws with the given text, while a passing test yields an empty string that
      // adds nothing to a concatenation.
      if (!((bool)Params[0]))
        throw new AssertException((string)Params[1]);
      return "";
    }
  }
  [Function("DATE", Group = RPNFunctionUtils.cFuncGroupDateTime)]
  public class DateFunction : RPNFunction
  {
    public override object Calc() { return DateTime.Today; }
  }
  [Function("INCMONTH", ParamTypes = "DN", Group = RPNFunctionUtils.cFuncGroupString)]
  public class IncMonthFunction : RPNFunction
  {
    public override object Calc()
    {
      DateTime d = (DateTime)Params[0];
      // Convert.ToInt32 rounds fractional counts half to even, so 2.5 becomes 2. AddMonths also
      // clamps the day to the end of a shorter month.
      int n = Convert.ToInt32(Params[1]);
      return d.AddMonths(n);
    }
  }
  [Function("INCDATE", ParamTypes = "DN", Group = RPNFunctionUtils.cFuncGroupString)]
  public class IncDateFunction : RPNFunction
  {
    public override object Calc()
    {
      DateTime d = (DateTime)Params[0];
      int n = Convert.ToInt32(Params[1]);
      return d.AddDays(n);
    }
  }
  [Function("INCTIME", ParamTypes = "DN", Group = RPNFunctionUtils.cFuncGroupString)]
  public class IncTimeFunction : RPNFunction
  {
    public override object Calc()
    {
      DateTime d = (DateTime)Params[0];
      int n = Convert.ToInt32(Params[1]);
      return d.AddSeconds(n);
    }
  }
  [Function("DIFFDATE", ParamTypes = "DD", Group = RPNFunctionUtils.cFuncGroupString)]
  public class DiffDateFunction : RPNFunction
  {
    public override object Calc()
    {
      DateTime d1 = (DateTime)Params[0];
      DateTime d2 = (DateTime)Params[1];
      // The result is the first date minus the second in whole days, truncated toward zero, so 36
      // hours apart gives 1.
      return (d1 - d2).Days;
    }
  }
  [Function("DIFFTIME", ParamTypes = "DD", Group = RPNFunctionUtils.cFuncGroupString)]
  public class DiffTimeFunction : RPNFunction
  {
    public override object Calc()
    {
      DateTime d1 = (DateTime)Params[0];
      DateTime d2 = (DateTime)Params[1];
      // Seconds are truncated toward zero by the int cast.
      return (int)(d1 - d2).TotalSeconds;
    }
  }
  [Function("GUID", Group = RPNFunctionUtils.cFuncGroupString)]
  public class GuidFunction : RPNFunction
  {
    public override object Calc()
    {
      return System.Guid.NewGuid().ToString();
    }
  }
  [Function("DAY", ParamTypes = "D", Group = RPNFunctionUtils.cFuncGroupDateTime)]
  public class DayFunction : RPNFunction
  {
    public override object Calc() { return ((DateTime)Params[0]).Day; }
  }
  [Function("MONTH", ParamTypes = "D", Group = RPNFunctionUtils.cFuncGroupDateTime)]
  public class MonthFunction : RPNFunction
  {
    public override object Calc() { return ((DateTime)Params[0]).Month; }
  }
  [Function("YEAR", ParamTypes = "D", Group = RPNFunctionUtils.cFuncGroupDateTime)]
  public class YearFunction : RPNFunction
  {
    public override object Calc() { return ((DateTime)Params[0]).Year; }
  }
  [Function("FORMATFLOAT", ParamTypes = "SN", Group = RPNFunctionUtils.cFuncGroupString)]
  public class FormatFloatFunction : RPNFunction
  {
    public override object Calc()
    {
      // The format string comes first and the number second. For example, format 0.00 with 3.14159
      // gives 3.14 in the current culture.
      return Convert.ToDouble(Convert.ToString(Params[1])).ToString(Convert.ToString(Params[0]));
    }
  }
  [Function("STRTONUM", ParamTypes = "S", Group = RPNFunctionUtils.cFuncGroupConvert)]
  public class StrToNumFunction : RPNFunction
  {
    public override object Calc() { return RPNFunctionUtils.SmartStrToNum(Convert.ToString(Params[0])); }
  }
  [Function("ISNUM", ParamTypes = "S", Group = RPNFunctionUtils.cFuncGroupConvert)]
  public class IsNumFunction : RPNFunction
  {
    public override object Calc()
    {
        try
        {
            // Uses the same culture-dependent conversion as STRTONUM, and any exception gives
            // false.
            Convert.ToDouble(Convert.ToString(Params[0]));
            return true;
        }
        catch
        {
            return false;
        }

    }
  }
  [Function("NUMTOSTR", ParamTypes = "N", Group = RPNFunctionUtils.cFuncGroupConvert)]
  public class NumToStrFunction : RPNFunction
  {
    public override object Calc() { return Convert.ToString(Params[0]); }
  }
  [Function("SQLENCODE", ParamTypes = "S", Group = RPNFunctionUtils.cFuncGroupString)]
  public class SqlEncodeFunction : RPNFunction
  {
    public override object Calc()
    {
      string s = Convert.ToString(Params[0]);
      s = s.Replace("'", "''");
      // For example, O'5% becomes O''5\%.
      return s.Replace("%", "\\%");
    }
  }

  [Function("UPPER", ParamTypes = "S", Group = RPNFunctionUtils.cFuncGroupString)]
  public class UpperFunction : RPNFunction
  {
    public override object Calc() { return Convert.ToString(Params[0]).ToUpper(); }
  }
  [Function("LOWER", ParamTypes = "S", Group = RPNFunctionUtils.cFuncGroupString)]
  public class LowerFunction : RPNFunction
  {
    public override object Calc() { return Convert.ToString(Params[0]).ToLower(); }
  }
  [Function("COPY", ParamTypes = "SNN", Group = RPNFunctionUtils.cFuncGroupString)]
  public class CopyFunction : RPNFunction
  {
    public override object Calc()
    {
      string s = Convert.ToString(Params[0]);
      // The start position is 1-based, so for ABCDEF, COPY(s, 2, 3) gives BCD. A count running
      // past the end is shortened, so COPY(s, 5, 10) gives EF. A start below 1 or beyond the end
      // still throws from Substring.
      int from = Convert.ToInt32(Params[1]) - 1;
      int count = Convert.ToInt32(Params[2]);
      if (from + count > s.Length)
      {
          count = s.Length - from;
      }
      return s.Substring(from, count);
    }
  }
  [Function("PAD", ParamTypes = "SSSN", Group = RPNFunctionUtils.cFuncGroupString)]
  public class PadFunction : RPNFunction
  {
    public override object Calc()
    {
      string s = Convert.ToString(Params[0]);
      string padchar = Convert.ToString(Params[1]);
      string padside = Convert.ToString(Params[2]);
      int width = Convert.ToInt32(Params[3]);
      // Only the first character of padchar is used. Any side other than L pads on the right, and
      // a width at or below the length returns the string unchanged.
      if (padside.Equals("L"))
      {
          return s.PadLeft(width, padchar[0]);
      }
      else // "R"
      {
          return s.PadRight(width, padchar[0]);
      }
    }
  }
  [Function("TRIM", ParamTypes = "S", Group = RPNFunctionUtils.cFuncGroupString)]
  public class TrimFunction : RPNFunction
  {
    public override object Calc() {
        return Convert.ToString(Params[0]).Trim();
    }
  }
  [Function("LEN", ParamTypes = "S", Group = RPNFunctionUtils.cFuncGroupString)]
  public class LenFunction : RPNFunction
  {
    public override object Calc()
    {
      return Convert.ToString(Params[0]).Length;
    }
  }
  [Function("REPLACE", ParamTypes = "SSS", Group = RPNFunctionUtils.cFuncGroupString)]
  public class ReplaceFunction : RPNFunction
  {
    public override object Calc()
    {
      return Convert.ToString(Params[0]).Replace(Convert.ToString(Params[1]), Convert.ToString(Params[2]));
    }
  }

  /// <summary>
  /// The second argument selects the algorithm. Only renlavo is recognised, and any other name
  /// gives an empty string.
  /// </summary>
  [Function("CHECKSUM", ParamTypes = "SS", Group = RPNFunctionUtils.cFuncGroupString)]
  public class CheckSumFunction : RPNFunction
  {
   /// <summary>
   /// Weights alternate 2, 1, 2 and so on from the first character, and the result is the digit
   /// that brings the sum up to a multiple of 10. For example, 79 gives 7×2 = 14 → 1+4 = 5, plus 9
   /// = 14, so the result is (10 - 4) % 10 = 6.
   /// </summary>
   private string renlavo(string barcode)
   {
		int sum = 0;
		int multi = 2;
		for (int i = 0; i < barcode.Length; i++)
		{
		    // Every character must be a digit, or Convert.ToInt32 throws FormatException.
		    int c1 = Convert.ToInt32(barcode[i].ToString());
		    int a = c1 * multi;
            // A product above 9 is replaced by its digit sum. The largest product, 18, becomes 9.
            if (a > 9)
            {
                string a1 = Convert.ToString(a); a = 0;
                for (int k = 0; k < a1.Length; k++)
                {
                    a += Convert.ToInt32(a1[k].ToString());
                }
            }
		    sum += a;
		    if (multi == 2) multi = 1; else multi = 2;
		}
		// The outer % 10 turns a sum that is already a multiple of 10 into 0 rather than 10, so
		// the result is always one digit.
		return Convert.ToString((10 - sum % 10) % 10);
    }

    public override object Calc()
    {
      if (Convert.ToString(Params[1]) == "renlavo")
      {
          return renlavo(Convert.ToString(Params[0]));
      }
      else
      {
          return "";
      }
   }
  }
  [Function("NEWLINE", ParamTypes = "", Group = RPNFunctionUtils.cFuncGroupString)]
  public class NewLineFunction : RPNFunction
  {
    public override object Calc()
    {
      return "\r\n";
    }
  }
  [Function("POS", ParamTypes = "SS", Group = RPNFunctionUtils.cFuncGroupString)]
  public class PosFunction : RPNFunction
  {
    /// <summary>
    /// The first argument is searched for in the second. The result is a 1-based position, or 0
    /// when it is not found, so POS of C in ABC gives 3.
    /// </summary>
    public override object Calc() { return Convert.ToString(Params[1]).IndexOf(Convert.ToString(Params[0]), 0, Convert.ToString(Params[1]).Length) + 1; }
  }
  [Function("ABS", ParamTypes = "N", Group = RPNFunctionUtils.cFuncGroupMath)]
  public class AbsFunction : RPNFunction
  {
    public override object Calc() { return Math.Abs(Convert.ToDouble(Params[0])); }
  }
  [Function("CHR", ParamTypes = "N", Group = RPNFunctionUtils.cFuncGroupMath)]
  public class ChrFunction : RPNFunction
  {
    /// <summary>
    /// The value must fit a byte (0 to 255), or Convert.ToByte throws OverflowException.
    /// </summary>
    public override object Calc() { return Convert.ToChar(Convert.ToByte(Params[0])); }
  }
  [Function("ROUND", ParamTypes = "N", Group = RPNFunctionUtils.cFuncGroupMath)]
  public class RoundFunction : RPNFunction
  {
    /// <summary>
    /// Always rounds to two decimals, and Math.Round sends midpoints to the even digit.
    /// </summary>
    public override object Calc() { return Math.Round(Convert.ToDouble(Params[0]), 2); }
  }
  [Function("ROUNDTO", ParamTypes = "NN", Group = RPNFunctionUtils.cFuncGroupMath)]
  public class RoundToFunction : RPNFunction
  {
    public override object Calc()
    {
      double a = Convert.ToDouble(Params[0]);
      double n = Convert.ToDouble(Params[1]);
      // n is a power of ten, and digits below it are cut off toward zero. For example, 1234.5 with
      // n = 2 gives 12.345 → 12 → 1200, and 3.14159 with n = -2 gives 314 → 3.14.
      a = a * Math.Pow(10, (-1 * n));
      int tmp = (int)a;
      a = (double)tmp;
      a = a / Math.Pow(10, (-1 * n));
      return a;
    }

  }
  [Function("DIV", ParamTypes = "NN", Group = RPNFunctionUtils.cFuncGroupMath)]
  public class DivFunction : RPNFunction
  {
    /// <summary>
    /// Both arguments are first rounded to int, and the quotient truncates toward zero, so DIV(7,
    /// 2) is 3 and DIV(-7, 2) is -3. A zero divisor throws DivideByZeroException.
    /// </summary>
    public override object Calc() { return Convert.ToInt32(Params[0]) / Convert.ToInt32(Params[1]); }
  }
  [Function("MOD", ParamTypes = "NN", Group = RPNFunctionUtils.cFuncGroupMath)]
  public class ModFunction : RPNFunction
  {
    /// <summary>
    /// The result takes the sign of the dividend, so MOD(-7, 2) is -1.
    /// </summary>
    public override object Calc() { return Convert.ToInt32(Params[0]) % Convert.ToInt32(Params[1]); }
  }
  [Function("TIME", Group = RPNFunctionUtils.cFuncGroupDateTime)]
  public class TimeFunction : RPNFunction
  {
    /// <summary>
    /// Returns a TimeSpan for the time of day rather than a DateTime.
    /// </summary>
    public override object Calc() { return DateTime.Now.TimeOfDay; }
  }
  [Function("NOW", Group = RPNFunctionUtils.cFuncGroupDateTime)]
  public class NowFunction : RPNFunction
  {
    public override object Calc() { return DateTime.Now; }
  }
  [Function("STRTODATE", ParamTypes = "S", Group = RPNFunctionUtils.cFuncGroupConvert)]
  public class StrToDateFunction : RPNFunction
  {
    public override object Calc() { return RPNFunctionUtils.SmartStrToDate(Convert.ToString(Params[0])); }
  }
  [Function("ISDATE", ParamTypes = "S", Group = RPNFunctionUtils.cFuncGroupConvert)]
  public class IsDateFunction : RPNFunction
  {
    public override object Calc()
    {
        try
        {
            RPNFunctionUtils.SmartStrToDate(Convert.ToString(Params[0]));
            return true;
        }
        catch
        {
            return false;
        }

    }
  }
  [Function("STRTOTIME", ParamTypes = "S", Group = RPNFunctionUtils.cFuncGroupConvert)]
  public class StrToTimeFunction : RPNFunction
  {
    /// <summary>
    /// Unlike STRTODATE, this uses Convert.ToDateTime with the current culture, so time parts are
    /// accepted.
    /// </summary>
    public override object Calc() { return Convert.ToDateTime(Params[0]); }
  }
  [Function("DATETOSTR", ParamTypes = "D", Group = RPNFunctionUtils.cFuncGroupConvert)]
  public class DateToStrFunction : RPNFunction
  {
    /// <summary>
    /// Convert.ToString formats the DateTime in the current culture's general form, which includes
    /// the time.
    /// </summary>
    public override object Calc() { return Convert.ToString(Params[0]); }
  }
  [Function("TIMETOSTR", ParamTypes = "D", Group = RPNFunctionUtils.cFuncGroupConvert)]
  public class TimeToStrFunction : RPNFunction
  {
    public override object Calc() { return Convert.ToString(Params[0]); }
  }
}
