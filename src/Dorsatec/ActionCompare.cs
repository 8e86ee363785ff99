/*
 * Branches an app's flow by comparing values. init reads the configuration into fields once, and
 * execute later evaluates it and jumps through appPanel.goToAction. In IF mode the outcome comes
 * from an expression evaluated by the panel, or from a numeric or text comparison of two operands,
 * and it jumps to the true or false target. Each operand is either a named action's current value
 * or a fixed string. In SWITCH mode one action value is matched against a case list with a default
 * target. Any exception goes through the error flags read in init, and appPanel must be assigned
 * before execute runs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using JaltaRio;

namespace Dorsatec
{
	/// <summary>
    /// Compare Action.
	/// </summary>
    public class ActionCompare : Action 
	{
        /// <summary>
        /// These are the two values accepted for compareType. Both init and execute treat any value
        /// other than COMPARE_IF as a switch.
        /// </summary>
        public const int COMPARE_IF = 0;
        public const int COMPARE_SWITCH = 1;

        private MainForm parent ;
		public string name ;	
		public AppPanel appPanel ;
		public ActionScreen screen ;

        private int compareType;
        private bool useActionValue1;
        private bool useActionValue2;
        private string actionValue1;
        private string actionValue2;
        private string staticValue1;
        private string staticValue2;
        private string goToTrue;
        private string goToFalse;
        private bool compareNumeric;
        private bool compareText;
        private string numericOperator;
        private string textOperator;
        private string cases;
        private bool ignoreError;
        private bool stopOnError;
        private string goToError;
        private string regex;
        /// <summary>
        /// It starts empty so that execute can test it with Equals even when init never sets it. An
        /// empty expression selects the operand comparison.
        /// </summary>
        private string expression = "";

        public ActionCompare(MainForm context)
		{
			parent = context ;
		}

        public void init(List<string> properties)
		{
			// The branch below reads only the properties its mode uses, so fields for the other
			// mode stay at their defaults (null or false).
			compareType = DorsatecUtils.asInteger("$0267", properties) ;
							
			if (compareType == COMPARE_IF)
			{
                // When this flag is set only the expression is read, and execute evaluates it
                // instead of comparing operands.
                if (DorsatecUtils.asBoolean("$0167", properties))  // expression
                {
                    expression = DorsatecUtils.asString("$0168", properties);
                }
                else if (DorsatecUtils.asBoolean("$0268", properties))
				{
					regex = DorsatecUtils.asString("$0168", properties) ;
					useActionValue2 = DorsatecUtils.asBoolean("$0052", properties) ;	 
					actionValue2 = DorsatecUtils.asString("$0054", properties) ;	
					staticValue2 = DorsatecUtils.asString("$0053", properties) ;	 
				}
				else
				{
					//// parameter 1
					useActionValue1 = DorsatecUtils.asBoolean("$0045", properties) ;
				    useActionValue2 = DorsatecUtils.asBoolean("$0052", properties) ;
						
					// Each operand comes either from another action's value, fetched at execute
					// time, or from a fixed string stored now. Only the matching field is filled.
					if (useActionValue1)
						actionValue1 = DorsatecUtils.asString("$0047", properties) ;	
					else
                        staticValue1 = DorsatecUtils.asString("$0046", properties) ;
												
					//// Parameter 2	
					if (useActionValue2)
						actionValue2 = DorsatecUtils.asString("$0054", properties) ;	
					else
                        staticValue2 = DorsatecUtils.asString("$0053", properties) ;	 
				}
				
				// Jump targets and the comparison kind are read for every IF variant, including
				// the expression one.
				goToTrue = DorsatecUtils.asString("$0055", properties) ;
				goToFalse = DorsatecUtils.asString("$0056", properties) ;
						 
                compareNumeric = DorsatecUtils.asBoolean("$0048", properties);
                compareText = DorsatecUtils.asBoolean("$0050", properties);
						
				// Only the operator of the kind execute uses is read: the text branch runs
				// whenever compareNumeric is false.
				if (compareNumeric)
                    numericOperator = DorsatecUtils.asString("$0049", properties);
						
				if (!compareNumeric)
                    textOperator = DorsatecUtils.asString("$0051", properties);						
			}
			else
			{
                // Switch mode needs only the tested action, the case list and the default target.
                // The default target reuses the false-target property.
                actionValue1 = DorsatecUtils.asString("$0047", properties);
                cases = DorsatecUtils.asString("$0266", properties);
                goToFalse = DorsatecUtils.asString("$0056", properties);
			}

			ignoreError = DorsatecUtils.asBoolean("$0217", properties);			
			// Unlike the other flags, stopOnError is read with an extra true argument. The catch
			// in execute checks it to choose between stopping and jumping to goToError.
			stopOnError = DorsatecUtils.asBoolean("$0253", properties, true);
			goToError = DorsatecUtils.asString("$0241", properties);
		}
		
		public int execute()
		{
             try
             {
				 bool bResult = false ;
                 //// Check if we are using Expression
                 if (compareType == COMPARE_IF)
                 {
                     //// Expression 
                     if (expression.Equals("") == false)
                     {
                         // CalcExpression returns an object. The cast throws if that object is not
                         // a boolean, which sends control to the catch block below.
                         object oResult = appPanel.CalcExpression(expression);
                         bResult = (bool)oResult;
                     }
					 else
					 { 
                     //// variable1
                     string s1;
                     // Action values are fetched here rather than in init, so the comparison sees
                     // what the named action holds at this moment.
                     if (useActionValue1)
                         s1 = appPanel.getActionValue(actionValue1);
                     else
                         s1 = staticValue1;
                              
                     //// variable2
                     string s2;
                     if (useActionValue2)
                         s2 = appPanel.getActionValue(actionValue2);
                     else
                         s2 = staticValue2;
                     

                     //// regex on value 2, else numeric comparison
                     if (regex != null)
                         bResult = System.Text.RegularExpressions.Regex.IsMatch(s2, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                     else if (compareNumeric)
                     {
                         // Both operands go through StrToNum for every test. An unrecognised
                         // operator reports an error and leaves bResult false, so the false target
                         // is taken.
                         if (numericOperator.Equals("="))
                             bResult = (DorsatecUtils.StrToNum(s1) == DorsatecUtils.StrToNum(s2));
                         else if (numericOperator.Equals(">"))
                             bResult = (DorsatecUtils.StrToNum(s1) > DorsatecUtils.StrToNum(s2));
                         else if (numericOperator.Equals("<"))
                             bResult = (DorsatecUtils.StrToNum(s1) < DorsatecUtils.StrToNum(s2));
                         else if (numericOperator.Equals("<>"))
                             bResult = (DorsatecUtils.StrToNum(s1) != DorsatecUtils.StrToNum(s2));
                         else if (numericOperator.Equals(">="))
                             bResult = (DorsatecUtils.StrToNum(s1) >= DorsatecUtils.StrToNum(s2));
                         else if (numericOperator.Equals("<="))
                             bResult = (DorsatecUtils.StrToNum(s1) <= DorsatecUtils.StrToNum(s2));
                         else
                             parent.reportError("Error in action " + getName() + "\nUnknown numeric operator " + numericOperator, "");
                     }
                     else  // text comparison
                     {
                         // Plain '=' and '!=' compare the strings exactly with Equals. The
                         // remaining branches take operators containing '(size)' as a test of s1's
                         // length against s2 read as a number. For example, s1 'ABCD', s2 '4' and
                         // '= (size)' give true.
                         if (textOperator.Equals("="))
                             bResult = s1.Equals(s2);
                         else if (textOperator.Equals("!="))
                             bResult = !(s1.Equals(s2));
                         else if (textOperator.StartsWith("=") && (textOperator.IndexOf("(size)")) > -1)
                             bResult = (s1.Length == DorsatecUtils.StrToNum(s2));
                         else if (textOperator.StartsWith("<>") && (textOperator.IndexOf("(size)")) > -1)
                             bResult = (s1.Length != DorsatecUtils.StrToNum(s2));
                         else if (textOperator.StartsWith(">=") && (textOperator.IndexOf("(size)")) > -1)
                             bResult = (s1.Length >= DorsatecUtils.StrToNum(s2));
                         else if (textOperator.StartsWith("<=") && (textOperator.IndexOf("(size)")) > -1)
                             bResult = (s1.Length <= DorsatecUtils.StrToNum(s2));
                         else if (textOperator.StartsWith(">") && (textOperator.IndexOf("(size)")) > -1)
                             bResult = (s1.Length > DorsatecUtils.StrToNum(s2));
                         else if (textOperator.StartsWith("<") && (textOperator.IndexOf("(size)")) > -1)
                             bResult = (s1.Length < DorsatecUtils.StrToNum(s2));
                         else
                             parent.reportError("Error in action " + getName() + "\nUnknown text operator " + textOperator, "");
                     }
				 }      

                     // Only the IF branch reaches here. goToAction selects the next action, and
                     // execute still returns CONTINUE afterwards.
                     if (bResult == true)
					 {
                         appPanel.goToAction(goToTrue); // true
					 }
                     else
					 {
                         appPanel.goToAction(goToFalse); //false
					 }
                 }
                 else  // compare type SWITCH
                 {
                     string value = appPanel.getActionValue(actionValue1);
                     // Cases are split on ';' and checked in order. The first entry whose
                     // extracted name equals the value exactly wins, so later entries with the
                     // same name are never reached.
                     List<string> casesArray = DorsatecUtils.getList2(cases, ";");
				     for (int i=0; i<casesArray.Count; i++)
					 {
						 if (value.Equals(DorsatecUtils.extractParameterName(casesArray[i])))
						 {
                             bResult = true;
                             appPanel.goToAction(DorsatecUtils.extractParameterValue(casesArray[i]));
                             break;
						 }
                     }
                     // With no match the flow jumps to goToFalse as the default, so an empty case
                     // list always takes it.
                     if (bResult == false)
					 {
						 ///// default
                         appPanel.goToAction(goToFalse);
                     }
                 }
				 
				 return ActionFlow.CONTINUE ;
			 }
			 catch(Exception ex)
			 {				 
                 // The message is stored in the shared DorsatecUtils.lastError before reporting,
                 // so it is kept even when ignoreError suppresses the report.
                 DorsatecUtils.lastError = ex.Message;

                 if (!ignoreError)
                     parent.reportError("Error in action " + getName(), DorsatecUtils.lastError);

                 // With stopOnError the flow halts without any jump. Otherwise control moves to
                 // goToError and continues, so goToError matters only when stopOnError is false.
                 if (stopOnError)
                     return ActionFlow.STOP;
                 else
                 {
                     appPanel.goToAction(goToError);
                     return ActionFlow.CONTINUE;
                 }
			 }
		}

		// Action interface
		
		public string getName()
		{
			return name ;
		}
		
		public string getValue(string name)
		{
			// This action exposes no values: getValue always returns an empty string and setValue
			// ignores its input.
			return "" ;
		}

		public void setValue(string name, string value)
		{
		}

		public ActionScreen getScreen()
		{
			return screen ;
		}
		
		public bool isMultiSearch()
		{
			return false ;
		}
		
		public MemoryDataset getDataset()
		{
			return null ;
		}		
		
		public void notify(int type, string parameters)
		{
		}

		public void addCallStack(JObject stackItem)
		{
		}

        public string validate()
        {
            return "";
        }
	}
}
