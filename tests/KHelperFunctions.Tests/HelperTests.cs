/*
 * Values are escaped by default, and a false third argument keeps them raw. An empty root with the
 * CDATA flag gives bare elements, each value wrapped in CDATA as it was stored.
 */
using KHelperFunctions;
using Xunit;

namespace KHelperFunctions.Tests
{
    [Collection("Library")]
    public class HelperTests
    {
        [Fact]
        public void ParameterXmlIsBuiltWithNormalisedValuesAndCData()
        {
            KParameterXmlGenerator oGenerator = new KParameterXmlGenerator();
            oGenerator.fnAddParameter("email", "a&b@contoso.test");
            oGenerator.fnAddParameter("raw", "<x/>", false);
            Assert.Equal("<parameters><email>a&amp;b@contoso.test</email><raw><x/></raw></parameters>", oGenerator.fnGetXml("parameters"));
            Assert.Equal("<email><![CDATA[a&amp;b@contoso.test]]></email><raw><![CDATA[<x/>]]></raw>", oGenerator.fnGetXml("", true));
        }
    }
}
