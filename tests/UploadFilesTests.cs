using System.Collections.Generic;
using Newtonsoft.Json;
using RalviTor.Server;
using Xunit;

namespace RalviTor.Tests
{
    public class UploadFilesTests
    {
        [Fact]
        public void FromQueryStringToJsonDecodificaOsPares()
        {
            var json = WebSocketUploadFilesHandler.FromQueryStringToJson("a=1&b=x%20y");

            var pares = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            Assert.Equal(new Dictionary<string, string> { ["a"] = "1", ["b"] = "x y" }, pares);
        }
    }
}
