/*
 * Checks that StripHT drops tags and shortens 20 characters to the first 15 plus six dots.
 */
using DBHelper;
using Xunit;

public class StripHTTests
{
	[Fact]
	public void StripsTagsAndShortensLongText()
	{
		Assert.Equal("ab", new data().StripHT("<b>a</b><br/>b"));
		Assert.Equal("0123456789abcde......", new data().StripHT("<p>0123456789abcdefghij</p>"));
	}
}
