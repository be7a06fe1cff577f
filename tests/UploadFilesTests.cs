/*
 * Tests the /UploadFiles service: first the query-string decoding helper, then a binary upload
 * whose filename and props travel escaped in the URL. The props JSON mirrors ReceivingFileProp and
 * lists two target folders. The file must land in each folder, while a name that climbs upward is
 * refused and logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using RalviTor.Server;
using RalviTor.Src.Properties;
using Xunit;

namespace RalviTor.Tests
{
    [Collection("Servidor")]
    public class UploadFilesTests
    {
        [Fact]
        public void FromQueryStringToJsonDecodificaOsPares()
        {
            var json = WebSocketUploadFilesHandler.FromQueryStringToJson("a=1&b=x%20y");

            var pares = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            // %20 decodes to a space.
            Assert.Equal(new Dictionary<string, string> { ["a"] = "1", ["b"] = "x y" }, pares);
        }

        [Fact]
        public void ArquivoEGravadoEmCadaPastaENuncaForaDelas()
        {
            var pastas = new[] { "destino1", "destino2" }.Select(p => Directory.CreateDirectory(Path.Combine(Ambiente.Pasta, "upload", p)).FullName).ToArray();
            var props = JsonConvert.SerializeObject(new { Directorys = new { ReceivingPath = pastas.Select(p => new { Path = p }) } });
            // Includes 0 and 255, so the bytes are checked as raw binary and not as text.
            var bytes = new byte[] { 1, 2, 3, 0, 255 };

            // The log path follows Logs/WebSocket/MM-yyyy/dd-MM-yyyy.log under the base directory.
            string log = Path.Combine(Directories.LogPath, "WebSocket", DateTime.Now.ToString("MM-yyyy"), $"{DateTime.Now:dd-MM-yyyy}.log");
            string linha = $"Nome de arquivo inválido para o diretório {pastas[1]}: ../fora.bin";

            Enviar("arquivo.bin", () => pastas.All(p => File.Exists(Path.Combine(p, "arquivo.bin"))));
            Assert.All(pastas, p => Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(p, "arquivo.bin"))));

            Enviar("../fora.bin", () => File.ReadAllText(log).Contains(linha));
            Assert.Contains(linha, File.ReadAllText(log));
            // If the name were honoured, fora.bin would land in the upload folder, one level above
            // each target.
            Assert.False(File.Exists(Path.Combine(Ambiente.Pasta, "upload", "fora.bin")));

            void Enviar(string nome, Func<bool> gravado)
            {
                // Escaping keeps the props JSON and the ../ name intact inside the query string.
                using (var cliente = Ambiente.Conectar($"/UploadFiles?hostname=H&filename={Uri.EscapeDataString(nome)}&props={Uri.EscapeDataString(props)}"))
                {
                    cliente.Send(bytes);
                    // The test polls for the written result before disposing the client.
                    Ambiente.Esperar(gravado);
                }
            }
        }
    }
}
