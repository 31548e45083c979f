/*
 * Evaluates a text expression and returns its result as a string, or null on any error. Calculate
 * runs the stages in order: PreTreat cleans the text and appends an '@' terminator, Segment cuts
 * it into number, name and operator tokens, HandleRadixNumber rewrites 0x tokens as decimal, Parse
 * reorders the tokens into postfix with a shunting-yard pass, and Evaluate runs them on a string
 * stack. Operator wraps each operator token with its type, choosing unary or binary for + and -,
 * and ranks precedence by type value divided by 100. Values move between stages as text, with
 * booleans as "1" and "0".
 */
using System.Collections;

#pragma warning disable
namespace ScadaBase.Tools.Exp;

public class ExpParser
{
    /// <summary>
    /// Each of these characters ends the current token and becomes a segment of its own; '&lt;',
    /// '&gt;', '=', '!', '^', '&amp;' and '|' may take one more character in Segment to form a
    /// two-character operator.
    /// </summary>
    private static readonly char[] SPLIT_SYMBOL = new char[] { '(', ')', '!', '*', '/', '%', '+', '-', '<', '>', '=', '&', '|', '^', '~', '@', ',' };
    /// <summary>
    /// A segment found in this list becomes an Operator in Parse; any other segment, such as a
    /// number or an unknown name, is pushed as an operand. Letter operators work because Segment
    /// keeps runs of letters together, so "sin" arrives as one segment.
    /// </summary>
    private static readonly List<string> ALL_OPERATOR = new List<string>(
        new string[] {
            "(", ")", "+", "-", "*", "/", "%", "^", "e",
            "sqrt", "lg", "ln", "sin", "asin", "cos", "acos", "tan", "atan",
            "min", "max", "avg", "sum",
            "==", "!=", ">", "<", ">=", "<=", "!", "&&", "||",
            "&", "|", "^|", "~", "<<", ">>",
            "abs",
            "bit",
            "f",
            ",",
            "@"
                });

    /// <summary>
    /// Any exception from any stage, including a Pop on an empty stack for "1+", is caught and
    /// turned into null, so null is the only error signal. Example: "(1+2)*3" gives "9".
    /// </summary>
    public static string Calculate(string exp)
    {
        try
        {
            exp = PreTreat(exp); //预处理
            List<string> segments = Segment(exp); //分段
            HandleRadixNumber(segments); //16进制
            return Evaluate(Parse(segments)); //执行
        }
        catch
        {
            return null;
        }
    }
    #region Internal Static Methods

    //预处理表达式
    private static string PreTreat(string exp)
    {
        // Empty input is rejected both before and after whitespace is stripped, so text made only
        // of blanks also throws and Calculate returns null.
        if (string.IsNullOrEmpty(exp))
        {
            throw new Exception("Empty expression");
        }

        //去除空白符
        exp = exp.Replace(" ", "").Replace("\t", "").Replace("\r", "").Replace("\n", "");
        if (string.IsNullOrEmpty(exp))
        {
            throw new Exception("Empty expression");
        }

        //判断左右扩集是否缺失
        if (!IsBracketMatch(exp))
        {
            throw new Exception("Left and right parentheses do not match");
        }

        //增加结束符
        exp = exp.ToLower() + "@";

        // Lowercasing lets IsLetter and IsRadix16 test only 'a' to 'z'. The '@' terminator is a
        // split symbol that needs no lookahead, so each exp[i + 1] read in Segment stays inside
        // the string.
        return exp;
    }

    //判断左右扩集是否缺失
    private static bool IsBracketMatch(string exp)
    {
        // The running count must never drop below zero, so ")1(" is rejected even though its
        // totals balance; only bracket order and count are checked, not what sits between them.
        int count = 0;
        for (int i = 0; i < exp.Length; ++i)
        {
            switch (exp[i])
            {
                case '(': count++; break;
                case ')': count--; break;
            }
            if (count < 0)
            {
                return false;
            }
        }
        return count == 0;
    }

    //16进制转换10进制
    private static void HandleRadixNumber(List<string> segments)
    {
        if (segments == null)
        {
            return;
        }
        // Convert.ToInt64 with base 16 accepts the 0x prefix, so the segment "0x1f" becomes "31"
        // before parsing; the input is already lowercase, so the prefix is always "0x".
        for (int i = 0; i < segments.Count; ++i)
        {
            if (segments[i].StartsWith("0x"))
            {
                segments[i] = Convert.ToInt64(segments[i], 16).ToString();
            }
        }
    }

    //解析参数表
    private static double[] ParsePara(string str)
    {
        try
        {
            // Receives the comma-joined text built by the comma operator, e.g. "1,2,3"; empty
            // pieces are dropped, and any piece that is not a number turns into a generic
            // exception.
            string[] paras = str.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            double[] paraValues = new double[paras.Length];
            for (int i = 0; i < paras.Length; ++i)
            {
                paraValues[i] = double.Parse(paras[i]);
            }
            return paraValues;
        }
        catch
        {
            throw new Exception("Parameter parsing error");
        }
    }

    //分段
    private static List<string> Segment(string exp)
    {
        List<string> segments = new List<string>();
        // type holds the class of the previous character: 1 after a split symbol, 2 for a letter,
        // 3 for a digit or any other character, 19 inside a hex literal. Starting at 1 makes the
        // first character open a new segment.
        int type = 1;
        for (int i = 0; i < exp.Length; ++i)
        {
            //拆分点
            if (SPLIT_SYMBOL.Contains(exp[i]))
            {
                // A two-character operator is built by appending the next character to the segment
                // just added and skipping it with i++; "<=" becomes one segment, while "<-" stays
                // as "<" followed by "-".
                segments.Add(exp[i].ToString());
                switch (exp[i])
                {
                    case '<':
                        if (exp[i + 1] == '<' || exp[i + 1] == '=')
                        {
                            segments[segments.Count - 1] += exp[i + 1].ToString();
                            i++;
                        }
                        break;
                    case '>':
                        if (exp[i + 1] == '=' || exp[i + 1] == '>')
                        {
                            segments[segments.Count - 1] += exp[i + 1].ToString();
                            i++;
                        }
                        break;
                    case '=':
                        if (exp[i + 1] == '=')
                        {
                            segments[segments.Count - 1] += exp[i + 1].ToString();
                            i++;
                        }
                        break;
                    case '!':
                        if (exp[i + 1] == '=')
                        {
                            segments[segments.Count - 1] += exp[i + 1].ToString();
                            i++;
                        }
                        break;
                    case '^':
                        if (exp[i + 1] == '|')
                        {
                            segments[segments.Count - 1] += exp[i + 1].ToString();
                            i++;
                        }
                        break;
                    case '&':
                        if (exp[i + 1] == '&')
                        {
                            segments[segments.Count - 1] += exp[i + 1].ToString();
                            i++;
                        }
                        break;
                    case '|':
                        if (exp[i + 1] == '|')
                        {
                            segments[segments.Count - 1] += exp[i + 1].ToString();
                            i++;
                        }
                        break;
                }
                // Resetting to 1 makes the next non-symbol character open a new segment, so "2-3"
                // splits into "2", "-" and "3".
                type = 1;
            }
            else
            {
                // An 'x' right after '0' starts hex mode (19), and hex digits, including 'a' to
                // 'f', stay in it; this keeps "0x1e" whole, while in "2e3" the 'e' counts as a
                // letter and splits out as the exponent operator.
                int j = 3;
                //特殊处理16进制
                if (i > 0 && exp[i - 1] == '0' && exp[i] == 'x')
                {
                    j = 19;
                }
                else if (type == 19 && IsRadix16(exp[i]))
                {
                    j = 19;
                }
                else if (IsLetter(exp[i]))
                {
                    j = 2;
                }
                // Classes are compared by their low four bits, where 19 and 3 match, so "0" and
                // "x1f" join into "0x1f" and digits merge with each other; letters (2) always
                // split from digits, so "sin2" gives "sin" and "2".
                if ((type & 0x0f) != (j & 0x0f))//这个是拆分的，因为下面的判断不合并 -200这种数据的
                {
                    segments.Add(exp[i].ToString()); //新节点
                }
                else
                {
                    segments[segments.Count - 1] += exp[i].ToString(); //增加当前节点
                }
                type = j;
            }
        }
        return segments;
    }

    //转二叉树
    private static Stack<object> Parse(List<string> segments)
    {
        // Operands go straight to temp, while operators wait on the operators stack until a
        // closing bracket, an operator of equal or lower precedence, or the end of input moves
        // them to temp.
        Stack<object> syntax = new Stack<object>();
        Stack<object> temp = new Stack<object>();
        Stack<Operator> operators = new Stack<Operator>();

        // True at the start and after any operator or '(', false after an operand or ')'; it
        // decides whether + and - are binary, so in "-2" and "(-2)" the minus is a sign, while in
        // "(1)-2" it subtracts.
        bool afterOperator = true;
        for (int i = 0; i < segments.Count; ++i)
        {
            string seg = segments[i];
            if (ALL_OPERATOR.Contains(seg))
            {
                Operator opt = new Operator(seg, !afterOperator);
                afterOperator = true;
                if (opt.Type == OperatorType.ERR)
                    break;
                else if (opt.Type == OperatorType.LB) //左括号
                    operators.Push(new Operator(OperatorType.LB));
                else if (opt.Type == OperatorType.RB) //右括号
                {
                    // Moves operators to the output until the matching '(' is found and discarded;
                    // the bracket check in PreTreat ensures such a '(' exists for each ')'.
                    while (operators.Count > 0)
                        if (operators.Peek().Type != OperatorType.LB)
                            temp.Push(operators.Pop());
                        else
                        {
                            operators.Pop();
                            break;
                        }
                    afterOperator = false;
                }
                else
                {
                    // With an empty stack or an open bracket on top there is nothing to compare
                    // against, so the operator simply waits; a function name such as sin waits
                    // here while its bracket group is read.
                    if (operators.Count == 0 || operators.Peek().Type == OperatorType.LB)
                    {
                        operators.Push(opt);
                        continue;
                    }
                    //比较；前缀运算符还没有操作数，不能让栈顶同级的前缀运算符先出栈
                    if (opt.CompareTo(operators.Peek()) > 0 || opt.Type is OperatorType.PS or OperatorType.NS or OperatorType.NOT or OperatorType.INV)//比栈顶运算符高
                    {
                        operators.Push(opt);
                        continue;
                    }
                    else
                    {
                        // Pops while the top binds at least as tightly, which makes equal
                        // precedence left-associative: "8-3-2" emits 8 3 - 2 - and gives 3, not 7.
                        while (opt.CompareTo(operators.Peek()) <= 0 && operators.Peek().Type != OperatorType.LB)
                        {
                            temp.Push(operators.Pop());
                            if (operators.Count == 0)
                                break;
                        }
                        operators.Push(opt);
                        continue;
                    }
                }
            }
            else //数字
            {
                temp.Push(seg);
                afterOperator = false;
            }
        }
        // Flushes the remaining operators, including the END operator from the '@' terminator,
        // which Evaluate skips because neither of its switches handles it.
        while (operators.Count > 0)  //符号栈不为空
            temp.Push(operators.Pop());

        // temp holds the postfix order with the last token on top; reversing it into syntax puts
        // the first token on top, and enumerating a Stack goes from top to bottom, so Evaluate's
        // foreach sees the tokens in postfix order.
        while (temp.Count > 0)
            syntax.Push(temp.Pop()); //顺序
        return syntax;
    }
    #endregion

    #region Evaluate
    /// <summary>
    /// Runs the postfix tokens on a string stack: operands are pushed as text, and each operator
    /// pops its operands, checks them, and pushes its result back as text.
    /// </summary>
    private static string Evaluate(Stack<object> syntax)
    {
        if (syntax.Count == 0)
        {
            return null;
        }
        Stack<string> stack = new Stack<string>();
        string right = "";
        string left = "";
        double rightNum = 0;
        double leftNum = 0;
        double[] paras = null;
        // The first switch pops and checks the operands. The second switch computes the result.
        // rightNum, leftNum, left, right and paras keep their values between the two switches and
        // across iterations.
        foreach (var token in syntax)
        {
            //取值
            if (token is string)
            {
                // Operands stay as text so that numbers, boolean words and comma lists can share
                // one stack; each operator converts them only when it needs to.
                stack.Push((string)token);
            }
            else
            {
                Operator opt = (Operator)token;
                switch (opt.Type)
                {
                    case OperatorType.FIX:
                    case OperatorType.BOR:
                    case OperatorType.XOR:
                    case OperatorType.BAND:
                    case OperatorType.LT:
                    case OperatorType.LE:
                    case OperatorType.GT:
                    case OperatorType.GE:
                    case OperatorType.SL:
                    case OperatorType.SR:
                    case OperatorType.ADD:
                    case OperatorType.SUB:
                    case OperatorType.MUL:
                    case OperatorType.DIV:
                    case OperatorType.MOD:
                    case OperatorType.POW:
                    case OperatorType.SCI:
                        {
                            right = stack.Pop();
                            left = stack.Pop();
                            // The right operand is popped first. For "8-3", leftNum is 8 and
                            // rightNum is 3.
                            if (!double.TryParse(right, out rightNum) || !double.TryParse(left, out leftNum))
                            {
                                // A non-numeric operand, such as an unknown name, makes the whole
                                // expression return null through Calculate's catch.
                                throw new Exception("Operands must all be numbers");
                            }
                            break;
                        }
                    case OperatorType.OR:
                    case OperatorType.AND:
                        {
                            // Accepts "1", "0", "true" and "false" and normalizes them to "1" or
                            // "0"; comparisons already push "1" or "0", so "(1<2)&&(3>2)" gives
                            // "1".
                            right = stack.Pop().ToLower();
                            left = stack.Pop().ToLower();
                            if (right == "1" || right == "true")
                            {
                                right = "1";
                            }
                            else if (right == "0" || right == "false")
                            {
                                right = "0";
                            }
                            else
                            {
                                throw new Exception("Operands must all be booleans");
                            }
                            if (left == "1" || left == "true")
                            {
                                left = "1";
                            }
                            else if (left == "0" || left == "false")
                            {
                                left = "0";
                            }
                            else
                            {
                                throw new Exception("Operands must all be booleans");
                            }
                        }
                        break;
                    case OperatorType.ET:
                    case OperatorType.UT:
                        {
                            // Boolean words are normalized in the same way, but any other operand
                            // keeps its text, so == and != compare strings: "2==2" gives "1" while
                            // "2==2.0" gives "0".
                            right = stack.Pop().ToLower();
                            left = stack.Pop().ToLower();
                            if (right == "1" || right == "true")
                            {
                                right = "1";
                            }
                            else if (right == "0" || right == "false")
                            {
                                right = "0";
                            }
                            if (left == "1" || left == "true")
                            {
                                left = "1";
                            }
                            else if (left == "0" || left == "false")
                            {
                                left = "0";
                            }
                        }
                        break;
                    case OperatorType.COM:
                        {
                            // The comma joins its two operands into one comma-separated string, so
                            // "1,2,3" becomes the single operand "1,2,3", which MIN, MAX, AVG, SUM
                            // and BIT later split apart.
                            right = stack.Pop();
                            left = stack.Pop();
                            break;
                        }
                    case OperatorType.PS: //正号
                    case OperatorType.NS: //负号
                    case OperatorType.INV:
                    case OperatorType.TAN:
                    case OperatorType.ATAN:
                    case OperatorType.SIN:
                    case OperatorType.ASIN:
                    case OperatorType.COS:
                    case OperatorType.ACOS:
                    case OperatorType.SQRT:
                    case OperatorType.LG:
                    case OperatorType.LN:
                    case OperatorType.ABS:
                        {
                            // Signs and one-argument functions take a single numeric operand from
                            // the top of the stack and leave leftNum untouched.
                            right = stack.Pop();
                            if (!double.TryParse(right, out rightNum))
                            {
                                throw new Exception("Operands must all be numbers");
                            }
                            break;
                        }
                    case OperatorType.NOT:
                        {
                            right = stack.Pop().ToLower();
                            if (right == "1" || right == "true")
                            {
                                right = "1";
                            }
                            else if (right == "0" || right == "false")
                            {
                                right = "0";
                            }
                            else
                            {
                                throw new Exception("Operands must all be booleans");
                            }
                            break;
                        }
                    case OperatorType.MIN:
                    case OperatorType.MAX:
                    case OperatorType.AVG:
                    case OperatorType.SUM:
                        {
                            // Needs at least one value; for example, "min(4,1,3)" pops "4,1,3" and
                            // parses it to {4, 1, 3}.
                            right = stack.Pop();
                            paras = ParsePara(right);
                            if (paras.Length == 0)
                            {
                                throw new Exception("Parameter cannot be empty");
                            }
                            break;
                        }
                    case OperatorType.BIT:
                        {
                            // bit takes exactly three values: the number, the highest bit index
                            // and the lowest bit index to extract.
                            right = stack.Pop();
                            paras = ParsePara(right);
                            if (paras.Length != 3)
                            {
                                throw new Exception("BIT operation requires three parameters");
                            }
                            break;
                        }
                    default:
                        break;
                }
                switch (opt.Type)
                {
                    // rightNum becomes the digit count of a standard numeric format: "3.14159f2"
                    // formats 3.14159 with "F2" and gives "3.14".
                    case OperatorType.FIX: stack.Push(leftNum.ToString("F" + rightNum)); break; //保留f位小数
                    // Raises left to the power of right, so "2^10" gives "1024"; "^|" is a
                    // separate token for XOR.
                    case OperatorType.POW: stack.Push(Math.Pow(leftNum, rightNum).ToString()); break; //二进制数
                    // "2e3" gives 2 * 10^3, that is "2000"; inside a hex literal 'e' is a digit,
                    // not this operator.
                    case OperatorType.SCI: stack.Push((leftNum * Math.Pow(10, rightNum)).ToString()); break; //科学计数法
                    case OperatorType.MUL: stack.Push((leftNum * rightNum).ToString()); break;
                    // Division is done in double arithmetic, so dividing by zero pushes the text
                    // for infinity or NaN instead of throwing.
                    case OperatorType.DIV: stack.Push((leftNum / rightNum).ToString()); break;
                    // The remainder keeps the sign of the left operand, so "(0-7)%3" gives "-1".
                    case OperatorType.MOD: stack.Push((leftNum % rightNum).ToString()); break;
                    case OperatorType.ADD: stack.Push((leftNum + rightNum).ToString()); break;
                    case OperatorType.SUB: stack.Push((leftNum - rightNum).ToString()); break;
                    // Comparisons push "1" or "0", the same text that &&, || and ! accept.
                    case OperatorType.LT: stack.Push(leftNum < rightNum ? "1" : "0"); break; //是否小于
                    case OperatorType.GT: stack.Push(leftNum > rightNum ? "1" : "0"); break; //是否大于
                    case OperatorType.LE: stack.Push(leftNum <= rightNum ? "1" : "0"); break; //是否小于等于
                    case OperatorType.GE: stack.Push(leftNum >= rightNum ? "1" : "0"); break; //是否大于等于
                    // Bitwise and shift operators cast both operands to int first, which
                    // truncates: "6.7&3" is evaluated as 6 & 3 and gives "2".
                    case OperatorType.BAND: stack.Push(((int)leftNum & (int)rightNum).ToString()); break; //按位与
                    case OperatorType.BOR: stack.Push(((int)leftNum | (int)rightNum).ToString()); break; //按位或
                    case OperatorType.XOR: stack.Push(((int)leftNum ^ (int)rightNum).ToString()); break; //按位异或
                    case OperatorType.SL: stack.Push(((int)leftNum << (int)rightNum).ToString()); break; //左移
                    case OperatorType.SR: stack.Push(((int)leftNum >> (int)rightNum).ToString()); break; //右移
                    case OperatorType.AND: stack.Push(right == "1" && left == "1" ? "1" : "0"); break;
                    case OperatorType.OR: stack.Push((right == "1" || left == "1") ? "1" : "0"); break;
                    case OperatorType.ET: stack.Push((right == left) ? "1" : "0"); break; //是否等于
                    case OperatorType.UT: stack.Push((right != left) ? "1" : "0"); break; //是否不等于
                    case OperatorType.COM: stack.Push(left + "," + right); break; //逗号
                    case OperatorType.PS: stack.Push(rightNum.ToString()); break;
                    // A leading minus is applied to a single operand, so "-2" is NS applied to 2
                    // and pushes "-2".
                    case OperatorType.NS: stack.Push((-rightNum).ToString()); break;
                    case OperatorType.TAN: stack.Push(Math.Tan(rightNum).ToString()); break; //Tan
                    case OperatorType.ATAN: stack.Push(Math.Atan(rightNum).ToString()); break; //ArcTan
                    case OperatorType.SIN: stack.Push(Math.Sin(rightNum).ToString()); break; //Sin
                    case OperatorType.ASIN: stack.Push(Math.Asin(rightNum).ToString()); break; //ArcSin
                    case OperatorType.COS: stack.Push(Math.Cos(rightNum).ToString()); break; //Cos
                    case OperatorType.ACOS: stack.Push(Math.Acos(rightNum).ToString()); break; //ArcCos
                    case OperatorType.SQRT: stack.Push(Math.Sqrt(rightNum).ToString()); break; //开根号
                    case OperatorType.LG: stack.Push(Math.Log10(rightNum).ToString()); break; //LG
                    case OperatorType.LN: stack.Push(Math.Log(rightNum).ToString()); break; //LN
                    case OperatorType.ABS: stack.Push(Math.Abs(rightNum).ToString()); break; //绝对值
                    // After the first switch the operand can only be "1" or "0", so this flips one
                    // into the other.
                    case OperatorType.NOT: stack.Push(right == "1" ? "0" : "1"); break; //取反
                    // Works on the int-truncated value, so "~5" gives "-6".
                    case OperatorType.INV: stack.Push((~(int)rightNum).ToString()); break; //按位取反
                    case OperatorType.MIN: //最小值
                        {
                            if (paras == null)
                            {
                                break;
                            }
                            // paras comes from the list popped in the first switch, which has
                            // already made sure it holds at least one value, so paras[0] exists.
                            double min = paras[0];
                            for (int i = 1; i < paras.Length; i++)
                            {
                                min = Math.Min(min, paras[i]);
                            }
                            stack.Push(min.ToString());
                            break;
                        }
                    case OperatorType.MAX: //最大值
                        {
                            if (paras == null)
                            {
                                break;
                            }
                            double max = paras[0];
                            for (int i = 1; i < paras.Length; i++)
                            {
                                max = Math.Max(max, paras[i]);
                            }
                            stack.Push(max.ToString());
                            break;
                        }
                    case OperatorType.AVG: //平均值
                        {
                            if (paras == null)
                            {
                                break;
                            }
                            double sum = 0;
                            for (int i = 0; i < paras.Length; i++)
                            {
                                sum += paras[i];
                            }
                            // The sum is divided by the count of values: "avg(1,2,6)" gives "3".
                            double avg = sum / paras.Length;
                            stack.Push(avg.ToString());
                            break;
                        }
                    case OperatorType.SUM: //求和
                        {
                            if (paras == null)
                            {
                                break;
                            }
                            double sum = 0;
                            for (int i = 0; i < paras.Length; i++)
                            {
                                sum += paras[i];
                            }
                            stack.Push(sum.ToString());
                            break;
                        }
                    case OperatorType.BIT: //按位取值
                        if (paras == null)
                            break;
                        // Extracts bits lo through hi: shifting left by 63 - hi drops the bits
                        // above hi, then shifting right by that amount plus lo drops the bits
                        // below lo. For bit(180,5,2), 180 is 10110100, bits 5 to 2 are 1101, and
                        // the result is "13".
                        ulong bitResult = (ulong)(paras[0]);
                        int left1Count = (64 - (int)paras[1] - 1);
                        ulong left1 = bitResult << left1Count;
                        int right0Count = left1Count + (int)paras[2];
                        ulong bitValue = left1 >> right0Count;

                        stack.Push(bitValue.ToString());
                        break;
                    default:
                        break;
                }
            }
        }
        // A well-formed expression leaves exactly one value; "(1)(2)" leaves two and therefore
        // gives null.
        if (stack.Count == 1)
        {
            return stack.Pop();
        }
        return null;
    }
    #endregion

    #region Util
    /// <summary>
    /// Only lowercase letters count, which is enough because PreTreat lowercases the whole
    /// expression first.
    /// </summary>
    private static bool IsLetter(char c)
    {
        if (c >= 'a' && c <= 'z')
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Used only to continue a hex literal once "0x" has started it.
    /// </summary>
    private static bool IsRadix16(char c)
    {
        if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
        {
            return true;
        }
        return false;
    }
    #endregion
}

#region Extentions
/// <summary>
/// 优先关系
/// </summary>
class Operator : IComparable
{
    /// <summary>
    /// Builds an operator from its type alone; Parse uses it to push '(' markers.
    /// </summary>
    public Operator(OperatorType type)
    {
        Type = type;
    }

    //比较 注意类型转换是从高到低
    public Operator(string opt, bool binary)
    {
        // binary is true when the previous token was an operand or ')', which turns + and - into
        // ADD and SUB; otherwise they become the signs PS and NS. Text outside the list maps to
        // ERR.
        switch (opt)
        {
            case "(": Type = OperatorType.LB; break;
            case ")": Type = OperatorType.RB; break;
            case "!": Type = OperatorType.NOT; break; //非
            case "+": Type = binary ? OperatorType.ADD : OperatorType.PS; break;
            case "-": Type = binary ? OperatorType.SUB : OperatorType.NS; break;
            case "~": Type = OperatorType.INV; break; //按位 取反
            case "tan": Type = OperatorType.TAN; break; //Tan
            case "atan": Type = OperatorType.ATAN; break; //ArcTan
            case "sin": Type = OperatorType.SIN; break; //Sin
            case "asin": Type = OperatorType.ASIN; break; //ArcSin
            case "cos": Type = OperatorType.COS; break; //Cos
            case "acos": Type = OperatorType.ACOS; break; //ArcCos
            case "sqrt": Type = OperatorType.SQRT; break; //开根号
            case "lg": Type = OperatorType.LG; break; //LG
            case "ln": Type = OperatorType.LN; break; //LN
            case "min": Type = OperatorType.MIN; break; //最小值
            case "max": Type = OperatorType.MAX; break; //最大值
            case "avg": Type = OperatorType.AVG; break; //平均值
            case "sum": Type = OperatorType.SUM; break; //求和
            case "abs": Type = OperatorType.ABS; break; //绝对值
            case "bit": Type = OperatorType.BIT; break; //按位取值
            case "^": Type = OperatorType.POW; break; //二进制数
            case "e": Type = OperatorType.SCI; break; //科学计数法
            case "*": Type = OperatorType.MUL; break;
            case "/": Type = OperatorType.DIV; break;
            case "%": Type = OperatorType.MOD; break;
            case "<<": Type = OperatorType.SL; break; //左移
            case ">>": Type = OperatorType.SR; break; //右移
            case "<": Type = OperatorType.LT; break; //小于
            case ">": Type = OperatorType.GT; break; //大于
            case "<=": Type = OperatorType.LE; break; //小于等于
            case ">=": Type = OperatorType.GE; break; //大于等于
            case "==": Type = OperatorType.ET; break; //等于
            case "!=": Type = OperatorType.UT; break; //不等于
            case "&": Type = OperatorType.BAND; break; //按位 与
            case "^|": Type = OperatorType.XOR; break; //按位 异或
            case "|": Type = OperatorType.BOR; break; //按位 或
            case "&&": Type = OperatorType.AND; break; //与 逻辑
            case "||": Type = OperatorType.OR; break; //或  逻辑
            case "f": Type = OperatorType.FIX; break; //保留f位小数
            case ",": Type = OperatorType.COM; break; //逗号
            case "@": Type = OperatorType.END; break;//分割符，结束符
            default: Type = OperatorType.ERR; break;
        }
    }
    public OperatorType Type { get; private set; }

    /// <summary>
    /// Precedence is the type value divided by 100, so types in the same hundred rank equal, and a
    /// positive result means this operator binds more tightly than obj; anything that is not an
    /// Operator compares as equal.
    /// </summary>
    public int CompareTo(object obj)
    {
        if (!(obj is Operator opt))
        {
            return 0;
        }
        //转换成整形好比较
        int a = (int)Type / 100, b = (int)opt.Type / 100;
        return a - b;
    }
}
#endregion
