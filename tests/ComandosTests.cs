/*
 * Drives the GetOrganizationRepositories and DownloadRepository commands end to end through the
 * running server. Instalados rewrites modules.json next to the test binaries with fake installed
 * modules, and Sqlite edits the stub's DL_SOCKETS_USUARIOS_MODULOS table. The tests show these two
 * together deciding which acme modules the listing returns for this host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using RalviTor.Src.Functions;
using RalviTor.Src.Properties;
using Xunit;

namespace RalviTor.Tests
{
    [Collection("Servidor")]
    public class ComandosTests
    {
        private const string Listar = "{\"Command\":\"GetOrganizationRepositories\",\"Organization\":\"acme\"}";

        /// <summary>
        /// Names of the modules the listing returns for this machine's host.
        /// </summary>
        private static string[] Modulos() => JsonConvert.DeserializeObject<List<GitHubRepository>>(Ambiente.Comando(Listar)).Select(m => m.Name).ToArray();

        /// <summary>modules.json com os módulos instalados: nome, data da instalação e o arquivo que o config.json da pasta aponta.</summary>
        private static void Instalados(params (string Nome, DateTimeOffset Data, string Arquivo)[] modulos)
        {
            // Called with no arguments, this writes an empty array, meaning nothing is installed.
            File.WriteAllText(Path.Combine(Directories.RootPath, "modules.json"), JsonConvert.SerializeObject(modulos.Select(m =>
            {
                var pasta = Directory.CreateDirectory(Path.Combine(Ambiente.Pasta, "instalados", m.Nome)).FullName;
                File.WriteAllText(Path.Combine(pasta, "config.json"), JsonConvert.SerializeObject(new { fileName = m.Arquivo }));
                File.WriteAllText(Path.Combine(pasta, m.Nome + ".dll"), "");
                // DirectoryInstalled points at the fake folder, whose config.json names the file
                // the test wants as the module's main file.
                return new GitHubRepository { Name = m.Nome, LastUpdated = m.Data, DirectoryInstalled = pasta };
            })));
        }

        [Fact]
        public void ListaTodosOsModulosComSeuReadmeQuandoNadaEstaInstalado()
        {
            // With no module rows and nothing installed, the listing returns every acme module
            // with its README text.
            Ambiente.Sqlite("DELETE FROM DL_SOCKETS_USUARIOS_MODULOS");
            Instalados();

            var modulos = JsonConvert.DeserializeObject<List<GitHubRepository>>(Ambiente.Comando(Listar));

            Assert.Equal(new[] { "modulo-a", "modulo-b", "modulo-c" }, modulos.Select(m => m.Name));
            Assert.Equal(new[] { "# modulo-a", "# modulo-b", "# modulo-c" }, modulos.Select(m => m.Readme));
        }

        [Fact]
        public void ListaSoOsModulosDoHostQueFaltamOuEstaoDesatualizados()
        {
            // An unknown command comes back as a text reply, not as an error.
            Assert.Equal("Comando desconhecido: Nada", Ambiente.Comando("{\"Command\":\"Nada\"}"));
            Ambiente.Sqlite("DELETE FROM DL_SOCKETS_USUARIOS_MODULOS");
            // Links modulo-a and modulo-b to every socket user row for this host, through a cross
            // join with a two-row constant table.
            Ambiente.Sqlite($"INSERT INTO DL_SOCKETS_USUARIOS_MODULOS SELECT SOCKET_USUARIO, NOME FROM DL_SOCKETS_USUARIOS, (SELECT 'modulo-a' AS NOME UNION SELECT 'modulo-b') WHERE HOST = '{Environment.MachineName}'");
            var amanha = DateTimeOffset.Now.AddDays(1);

            // modulo-a is installed with a future date, so it counts as current and only modulo-b
            // is listed.
            Instalados(("modulo-a", amanha, "modulo-a.dll"));
            Assert.Equal(new[] { "modulo-b" }, Modulos());

            // A date ten years back makes modulo-a outdated. modulo-b stays listed despite a
            // current date because its config.json names nada.dll, which is absent from its
            // folder.
            Instalados(("modulo-a", amanha.AddYears(-10), "modulo-a.dll"), ("modulo-b", amanha, "nada.dll"));
            Assert.Equal(new[] { "modulo-a", "modulo-b" }, Modulos());
        }

        [Fact]
        public void MensagemQueNaoEJsonVaiPeloOnErrorDoHandler()
        {
            const string status = "SELECT A.STATUS FROM DL_SOCKETS_USUARIOS_CONEXOES A JOIN DL_SOCKETS_USUARIOS B ON B.SOCKET_USUARIO = A.SOCKET_USUARIO WHERE B.HOST = 'H3'";
            using (var cliente = Ambiente.Conectar("/Modules?hostname=H3"))
            {
                cliente.Send("isto não é JSON");
                // The parse throws on non-JSON; the test waits until the H3 connection row reads
                // Desconectado(Erro).
                Ambiente.Esperar(() => Ambiente.Sqlite(status).Contains("Desconectado(Erro)"));
            }

            // The connection first registers as Conectado, then the error closes it.
            Assert.Equal(new[] { "Conectado", "Desconectado(Erro)" }, Ambiente.Sqlite(status).Take(2));
        }

        [Fact]
        public void BaixaOModuloNaPastaGuardandoSoProgram()
        {
            var pasta = Directory.CreateDirectory(Path.Combine(Ambiente.Pasta, "download")).FullName;
            // Program, antiga and antigo.dll stand for old content; after the download only
            // Program should remain.
            Directory.CreateDirectory(Path.Combine(pasta, "Program"));
            Directory.CreateDirectory(Path.Combine(pasta, "antiga"));
            File.WriteAllText(Path.Combine(pasta, "antigo.dll"), "");
            // A nested lib folder in the GitHub stub checks that subfolders are copied too.
            var lib = Directory.CreateDirectory(Path.Combine(Ambiente.Pasta, "github", "acme", "modulo-b", "lib")).FullName;
            File.WriteAllText(Path.Combine(lib, "dependencia.dll"), "dependencia");

            var resposta = Ambiente.Comando(JsonConvert.SerializeObject(new { Command = "DownloadRepository", Repository = new { Name = "modulo-b", Organization = "acme", DirectoryInstalled = pasta } }));

            Assert.Equal("Repositório modulo-b baixado com sucesso.", resposta);
            // Ordinal sorting puts the uppercase Program and README.md before the lowercase names.
            Assert.Equal(new[] { "Program", "README.md", "lib", "modulo-b.dll" }, Directory.GetFileSystemEntries(pasta).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("modulo-b", File.ReadAllText(Path.Combine(pasta, "modulo-b.dll")));
            Assert.Equal("dependencia", File.ReadAllText(Path.Combine(pasta, "lib", "dependencia.dll")));
        }
    }
}
