/*
 * Each case tokenizes a Navision filter and converts it for column C, covering operators, ranges,
 * wildcards with LIKE escaping, quoting with doubled quotes, and grouping.
 */
using Talrenix.NSCISInvokerAPI.Helpers;

namespace Tests;

public class NavisionFilterTests
{
    [Theory]
    [InlineData("10000", "(C = '10000')")]
    [InlineData("A|B", "(C = 'A' OR C = 'B')")]
    [InlineData(">10&<20", "(C > '10' AND C < '20')")]
    [InlineData("<=5|>=9|<>7|=3", "(C <= '5' OR C >= '9' OR C <> '7' OR C = '3')")]
    [InlineData("10..20", "((C >= '10' AND C <= '20'))")]
    [InlineData("..20", "(C <= '20')")]
    [InlineData("10..", "(C >= '10')")]
    [InlineData("A*", "(C LIKE 'A%')")]
    [InlineData("<>*50%_x", "(C NOT LIKE '%50[%][_]x')")]
    [InlineData("'A|B*'|'O''Brien'", "(C = 'A|B*' OR C = 'O''Brien')")]
    [InlineData("''", "(C = '')")]
    [InlineData("'1..2'", "(C = '1..2')")]
    [InlineData("(A|B)&<>C", "((C = 'A' OR C = 'B') AND C <> 'C')")]
    public void NavisionFilterBecomesSqlCondition(string filter, string sql)
    {
        var navisionFilter = new NavisionFilter(filter);
        navisionFilter.Tokenize();

        Assert.Equal(sql, navisionFilter.GetSqlString("C"));
    }
}
