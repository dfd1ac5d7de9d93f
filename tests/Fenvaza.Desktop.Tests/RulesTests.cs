using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

public class RulesTests
{
    [Theory]
    [InlineData("SELECT * FROM artigos", true)]
    [InlineData("WITH a AS (SELECT 1 AS x) SELECT x FROM a", true)]
    [InlineData("DELETE FROM artigos", false)]
    [InlineData("SELECT 1; DROP TABLE artigos", false)]
    public void OnlyReadOnlySelectsPass(string query, bool expected)
    {
        Assert.Equal(expected, SqlQueries.IsReadOnlySelect(query, SqlDialect.Postgres));
    }

    [Fact]
    public void AliasesMapToTheirCanonicalOption()
    {
        Assert.Equal(CliOptions.Print, CliOptions.Canonical("--imprimir"));
        Assert.True(CliOptions.WantsHelp(new[] { "/?" }));
        Assert.Null(CliOptions.Canonical("--nada"));
    }
}
