/*
 * Checks connector helper functions directly, with no servers started.
 */
using System;
using System.IO;
using System.Linq;
using MicrosoftDynamicsConnector;
using Xunit;

namespace MicrosoftDynamicsConnector.Tests
{
    // Rules that need no server: parameter lines, FetchXML, SQL connection strings and stream reading.
    public class RuleTests
    {
        [Fact]
        public void ExtractParametersJoinsContinuationsAndUnescapes()
        {
            // A line starting with whitespace continues the previous value, joined with "\n"; the
            // <text> wrapper is stripped and "\=" becomes a literal '='.
            var p = MultilineParameters.ExtractParameters("name=<text>Acme</text>\r\ndescription=line one\r\n  line two\r\nformula=a\\=b=c");
            Assert.Equal("Acme", p["name"]);
            Assert.Equal("line one\nline two", p["description"]);
            Assert.Equal("a=b=c", p["formula"]);
            Assert.Empty(MultilineParameters.ExtractParameters(null));
            // A null input gives an empty result, while a repeated name throws.
            Assert.Throws<ArgumentException>(() => MultilineParameters.ExtractParameters("a=1\na=2"));
        }

        [Fact]
        public void BuildCrmFetchQueryLowersEntityAndListsAttributes()
        {
            // The entity name is lower-cased and attributes keep their given order; passing true
            // gives all-attributes instead.
            Assert.Equal("<fetch mapping='logical'><entity name='contact'><attribute name='fullname' /><attribute name='emailaddress1' /></entity></fetch>",
                CrmConnectionHelper.BuildCrmFetchQuery("Contact", false, "fullname", "emailaddress1"));
            Assert.Equal("<fetch mapping='logical'><entity name='account'><all-attributes /></entity></fetch>",
                CrmConnectionHelper.BuildCrmFetchQuery("Account", true));
        }

        [Fact]
        public void CreateSqlConnStringDropsProviderSegments()
        {
            // The Provider segment is removed together with its separator, and null passes through
            // unchanged.
            Assert.Equal("Data Source=x;Initial Catalog=y", SqlHelper.CreateSqlConnString("Provider=SQLOLEDB;Data Source=x;Initial Catalog=y"));
            Assert.Equal("Data Source=x", SqlHelper.CreateSqlConnString("Data Source=x"));
            Assert.Null(SqlHelper.CreateSqlConnString(null));
        }

        [Fact]
        public void ReadToEndReadsWholeStreamAndRestoresPosition()
        {
            var data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            // Reading starts from the beginning even though Position is 123, and Position is
            // restored afterwards.
            var stream = new MemoryStream(data) { Position = 123 };
            Assert.Equal(data, SqlHelper.ReadToEnd(stream));
            Assert.Equal(123, stream.Position);
            // Also covers a stream of exactly 4096 bytes and an empty stream.
            Assert.Equal(4096, SqlHelper.ReadToEnd(new MemoryStream(new byte[4096])).Length);
            Assert.Empty(SqlHelper.ReadToEnd(new MemoryStream()));
        }
    }
}
