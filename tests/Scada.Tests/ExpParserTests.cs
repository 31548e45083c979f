/*
 * Tests the expression calculator and the helpers that handle expressions with braced variables.
 * ExpParser.Calculate returns its result as text, or null when the expression cannot be parsed.
 * ExpHelper validates expressions, lists their known variables, substitutes values and braced
 * sub-expressions, and computes the final value.
 */
using ScadaBase.Tools.Exp;
using Xunit;

namespace Scada.Tests
{
    public class ExpParserTests
    {
        /// <summary>
        /// ^ binds tighter than *, so 2^3*2 is 8*2 = 16. A trailing f2 formats to two decimals, so
        /// 2.5 becomes 2.50. Comparisons give 1 or 0. bit(0xf0,7,4) takes bits 7 down to 4, giving
        /// 0xF = 15.
        /// </summary>
        [Theory]
        [InlineData("1+2*3", "7")]
        [InlineData("(1+2)*3", "9")]
        [InlineData("2^3*2", "16")]
        [InlineData("-3+5", "2")]
        [InlineData("2*-3", "-6")]
        [InlineData("max(1,5,3)", "5")]
        [InlineData("10/4f2", "2.50")]
        [InlineData("1<2&&3>2", "1")]
        [InlineData("bit(0xf0,7,4)", "15")]
        [InlineData("2e3", "2000")]
        [InlineData("-sqrt(4)", "-2")]
        [InlineData("--5", "5")]
        public void CalculateFollowsOperatorPrecedence(string exp, string expected)
        {
            Assert.Equal(expected, ExpParser.Calculate(exp));
        }

        /// <summary>
        /// ^| is exclusive or (6 xor 3 = 5). Shifts run left to right (1&lt;&lt;4 = 16, then
        /// &gt;&gt;2 = 4). 7%4-10/4 is 3-2.5 = 0.5, and the function row adds 2+2+2+3 = 9.
        /// </summary>
        [Theory]
        [InlineData("7%4-10/4", "0.5")]
        [InlineData("3>=3", "1")]
        [InlineData("2<=1", "0")]
        [InlineData("2==2.0", "0")]
        [InlineData("true!=0", "1")]
        [InlineData("!(1||0)", "0")]
        [InlineData("6&3", "2")]
        [InlineData("6|3", "7")]
        [InlineData("6^|3", "5")]
        [InlineData("1<<4>>2", "4")]
        [InlineData("~0", "-1")]
        [InlineData("0xFF+1", "256")]
        [InlineData("abs(-2)+min(4,2,8)+avg(1,2,3)+sum(1,2)", "9")]
        [InlineData("3.14159f2", "3.14")]
        public void CalculateHandlesComparisonsLogicBitwiseHexAndFunctions(string exp, string expected)
        {
            Assert.Equal(expected, ExpParser.Calculate(exp));
        }

        /// <summary>
        /// The bits are taken from high down to low: bits 5 and 4 of 0xf0 are 11 in binary, which
        /// is 3.
        /// </summary>
        [Theory]
        [InlineData("bit(0x0f,3,0)", "15")]
        [InlineData("bit(0xff,7,0)", "255")]
        [InlineData("bit(0xf0,5,4)", "3")]
        [InlineData("bit(0x8000,15,15)", "1")]
        public void BitTakesTheBitsFromHighDownToLow(string exp, string expected)
        {
            Assert.Equal(expected, ExpParser.Calculate(exp));
        }

        /// <summary>
        /// A dangling operator, unbalanced brackets, an empty string, an empty or short argument
        /// list, an unknown name and 2&amp;&amp;1 all give null rather than throwing.
        /// </summary>
        [Theory]
        [InlineData("1+")]
        [InlineData("(1+2")]
        [InlineData("1)+(2")]
        [InlineData("")]
        [InlineData("2&&1")]
        [InlineData("max()")]
        [InlineData("bit(1,2)")]
        [InlineData("1+x")]
        public void CalculateGivesNullForABadExpression(string exp)
        {
            Assert.Null(ExpParser.Calculate(exp));
        }

        [Fact]
        public void ExpValidChecksTheShorthandBracesAndVariables()
        {
            var vars = new Dictionary<string, string> { ["a"] = "", ["b"] = "" };

            // A leading operator is accepted as shorthand; ExpVariables below reports its operand
            // as "this". Braces may hold a known variable or a whole sub-expression. A stray
            // brace, a bad sub-expression or a trailing operator fails.
            Assert.True(ExpHelper.ExpValid("*0.1", vars));
            Assert.False(ExpHelper.ExpValid("*x", vars));
            Assert.True(ExpHelper.ExpValid("{a}*2+{b}", vars));
            Assert.True(ExpHelper.ExpValid("{a}*{2+1}", vars));
            Assert.False(ExpHelper.ExpValid("{a}}*2", vars));
            Assert.False(ExpHelper.ExpValid("{a}*{2+}", vars));
            Assert.False(ExpHelper.ExpValid("{a}*", vars));
        }

        [Fact]
        public void ExpVariablesListsTheKnownNamesOrThis()
        {
            var vars = new Dictionary<string, string> { ["a"] = "", ["b"] = "" };

            // An unknown braced name such as c is left out of the list rather than reported.
            Assert.Equal(new[] { "a", "b" }, ExpHelper.ExpVariables("{a}+{b}*{c}", vars));
            Assert.Equal(new[] { "this" }, ExpHelper.ExpVariables("+5", vars));
        }

        [Fact]
        public void ReplaceVariableAndCalcExpValueUseValuesAndBracedSubExpressions()
        {
            var values = new Dictionary<string, string> { ["a"] = "3" };

            Assert.Equal("3*2", ExpHelper.ReplaceVariable("{a}*2", values));
            // Braced sub-expressions are calculated during replacement, so {1+2} becomes 3.
            // CalcExpValue then evaluates 3*3 = 9.
            Assert.Equal("3*3", ExpHelper.ReplaceVariable("{1+2}*{a}", values));
            Assert.Null(ExpHelper.ReplaceVariable("{a}}", values));
            Assert.Equal("9", ExpHelper.CalcExpValue("{1+2}*{a}", values));
            Assert.Null(ExpHelper.CalcExpValue("{1+}*{a}", values));
        }
    }
}
