/*
 * Validates formulas whose variable names sit in braces, as in "{a}*2", lists their variables and
 * evaluates them. A formula that starts with '+' or '*' is a separate form: one operator followed
 * by a single number. Evaluation has two stages. ReplaceVariable replaces each brace group with
 * the variable's value, or with the group's own evaluated result when its text is not a known
 * name. ExpParser.Calculate then evaluates the plain string. ExpValid makes the same trial run
 * using sample numbers. ExpVariables throws on unbalanced braces, so ExpValid's brace check should
 * pass before it is called.
 */
using System.Collections.Generic;

namespace ScadaBase.Tools.Exp
{
    /// <summary>
    /// 公式助手
    /// </summary>
    public class ExpHelper
    {
        /// <summary>
        /// 公式是否合式
        /// </summary>
        /// <param name="exp">原公式</param>
        /// <param name="vars">变量名和值</param>
        /// <returns>成功失败</returns>
        public static bool ExpValid(string exp, Dictionary<string, string> vars)
        {
            // An empty formula throws here, outside any try. In the prefix form the rest must
            // parse as a double, so "*0.1" passes and "+x" fails.
            if (exp[0] == '+' || exp[0] == '*')
            {
                try
                {
                    double.Parse(exp.Substring(1));
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                // A cheap depth count rejects shapes such as "}{" or "{a" before the costlier
                // trial evaluation.
                if(!BraceValid(exp))
                {
                    return false;
                }
                return ValueExpValid(exp, vars);
            }
        }

        /// <summary>
        /// 获得公式中的变量
        /// </summary>
        /// <param name="exp">原公式</param>
        /// <param name="vars">变量名和值</param>
        /// <returns>变量名</returns>
        public static List<string> ExpVariables(string exp, Dictionary<string, string> vars)
        {
            // Prefix forms name no variables, so the single name "this" is returned in their
            // place.
            if (exp[0] == '+' || exp[0] == '*')
            {
                return new List<string>(new string[1] { "this" });
            }
            else
            {
                List<string> variables = new List<string>();
                Stack<int> bl = new Stack<int>();
                for (int i = 0; i < exp.Length; i++)
                {
                    char c = exp[i];
                    if (c == '{')
                    {
                        // Positions are stacked so each '}' pairs with the most recent open '{',
                        // which yields innermost groups first. A '}' with no open brace makes Pop
                        // throw, and nothing here catches it.
                        bl.Push(i);
                    }
                    else if (c == '}')
                    {
                        int start = bl.Pop();
                        // This is the text strictly between the pair, nested braces included, e.g.
                        // "a{b}" for the outer pair of "{a{b}}". Only exact keys of vars are kept,
                        // and repeats stay in closing-brace order.
                        string varName = exp.Substring(start + 1, i - start - 1);
                        if (vars.ContainsKey(varName))
                        {
                            variables.Add(varName);
                        }
                    }
                }
                return variables;
            }
        }

        /// <summary>
        /// 带变量的公式替换成无变量值的公式
        /// </summary>
        /// <param name="exp">原公式</param>
        /// <param name="varValues">变量名及变量值</param>
        /// <returns>替换后的公式</returns>
        public static string ReplaceVariable(string exp, Dictionary<string, string> varValues)
        {
            try
            {
                string result = "";
                Stack<int> bl = new Stack<int>();
                for (int i = 0; i < exp.Length; i++)
                {
                    char c = exp[i];
                    if (c == '{')
                    {
                        // The stack holds positions in result, not in exp, so the group text read
                        // at the '}' already carries its inner groups' substitutions.
                        bl.Push(result.Length);
                        result += c;
                    }
                    else if (c == '}')
                    {
                        int start = bl.Pop();
                        // Everything after the open brace up to now is the group's text. For
                        // "{{a}+1}" with a = "2", the outer group reads "2+1".
                        string varName = result.Substring(start + 1);
                        string val;
                        if (varValues.ContainsKey(varName))
                        {
                            val = varValues[varName];
                        }
                        else
                        {
                            // A group that is not a variable name is evaluated as an expression in
                            // its own right, and a null result aborts the whole replacement.
                            val = ExpParser.Calculate(varName);
                            if (val == null)
                            {
                                return val;
                            }
                        }
                        // Drops the '{' and the group text, then appends the value: "{a}*2" with a
                        // = "3" becomes "3*2". An open brace that is never closed stays in the
                        // output as a literal.
                        result = result.Substring(0, start) + val;
                    }
                    else
                    {
                        result += c;
                    }
                }
                return result;
            }
            catch
            {
                // Any exception, such as a '}' with no open brace, yields null just like a failed
                // evaluation.
                return null;
            }
        }

        /// <summary>
        /// 计算含变量的公式
        /// </summary>
        /// <param name="exp">原公式</param>
        /// <param name="varValues">变量名及变量值</param>
        /// <returns>结果</returns>
        public static string CalcExpValue(string exp, Dictionary<string, string> varValues)
        {
            // Null means some group could be neither looked up nor evaluated, and it is passed on
            // unchanged.
            string newExp = ReplaceVariable(exp, varValues);
            if (newExp == null)
            {
                return null;
            }
            return ExpParser.Calculate(newExp);
        }
        #region private
        /// <summary>
        /// 带变量的公式括弧是否合式
        /// </summary>
        private static bool BraceValid(string exp)
        {
            // Running brace depth; going below zero means a '}' arrived before its '{'.
            int left = 0;
            foreach (char item in exp)
            {
                if (item == '{')
                {
                    left++;
                }
                else if (item == '}')
                {
                    left--;
                }
                if (left < 0)
                {
                    return false;
                }
            }
            if (left != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 带变量的公式是否合式
        /// </summary>
        private static bool ValueExpValid(string exp, Dictionary<string, string> vars)
        {
            try
            {
                // Each brace group is replaced by a sample number, so the whole formula can be
                // trial-evaluated without real data. k cycles through the three values in group
                // order, so "{a}+{b}/{c}+{d}" becomes "1.2+7.4/6.9+1.2".
                string[] data = new string[] { "1.2", "7.4", "6.9" };
                int k = 0;
                string newExp = "";
                Stack<int> bl = new Stack<int>();
                for (int i = 0; i < exp.Length; i++)
                {
                    char c = exp[i];
                    if (c == '{')
                    {
                        bl.Push(newExp.Length);
                        newExp += c;
                    }
                    else if (c == '}')
                    {
                        int start = bl.Pop();
                        string varName = newExp.Substring(start + 1);
                        // A name missing from vars is still accepted if the group's text evaluates
                        // on its own.
                        if (!vars.ContainsKey(varName))
                        {
                            if (ExpParser.Calculate(varName) == null)
                            {
                                return false;
                            }
                        }
                        newExp = newExp.Substring(0, start) + data[k % 3];
                        k++;
                    }
                    else
                    {
                        newExp += c;
                    }
                }
                // The formula counts as valid only when the fully substituted string evaluates to
                // a non-null result.
                if (ExpParser.Calculate(newExp) == null)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
