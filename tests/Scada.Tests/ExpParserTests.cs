using ScadaBase.Tools.Exp;
using Xunit;

namespace Scada.Tests
{
    public class ExpParserTests
    {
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
        public void CalculateFollowsOperatorPrecedence(string exp, string expected)
        {
            Assert.Equal(expected, ExpParser.Calculate(exp));
        }

        [Fact]
        public void CalculateGivesNullForAMissingOperand()
        {
            Assert.Null(ExpParser.Calculate("1+"));
        }
    }
}
