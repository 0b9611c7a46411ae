using System.Web.Mvc.Sencha.Serialization;
using Xunit;

namespace Sencha.Tests
{
    public class SerializationTests
    {
        [Fact]
        public void SerializesAList()
        {
            Assert.Equal("[1,2]", Json.SerializeToString(new[] { 1, 2 }));
        }
    }
}
