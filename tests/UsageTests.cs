/*
 * Runs each server program with no arguments and checks the start of its usage text. The expected
 * strings differ only in whether a space precedes the first option, and they are matched exactly
 * as each program prints them.
 */
using Xunit;

public class UsageTests
{
    [Theory]
    [InlineData("001_DocasneUloziskoHlasov", "Dostupne parametre:\n --zmena-certifikatu (-z)")]
    [InlineData("002_PoskytovatelCasovejPeciatky", "Dostupne parametre:\n--spustit-server (-s)")]
    [InlineData("003_ScitaciServer", "Dostupne parametre:\n --spracuj-hlasy (-s)")]
    [InlineData("004_SietovyServer", "Dostupne parametre:\n--spustit-volby (-s)")]
    public void WithoutArgumentsTheProgramPrintsItsUsage(string folder, string usage)
    {
        Assert.Contains(usage, Programs.Run(Programs.Copy(folder), ""));
    }
}
