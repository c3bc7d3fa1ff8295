/*
 * Checks that CallerLocation.Describe gives a German place name for a number, or null for a code
 * like **610.
 */
namespace SoldeRio.Tests;

public sealed class CallerLocationTests
{
    [Theory]
    [InlineData("030 1234567", "Berlin")]
    [InlineData("+33 1 23 45 67 89", "Frankreich")]
    [InlineData("**610", null)]
    public void DescribesThePlaceInGerman(string number, string? expected)
    {
        Assert.Equal(expected, CallerLocation.Describe(number));
    }
}
