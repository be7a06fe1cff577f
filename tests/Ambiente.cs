/*
 * Shared xUnit fixture for the Servidor collection. It seeds a fake GitHub tree of three acme
 * modules under a unique temp folder, starts the Python SQL Server and GitHub stubs and then the
 * server under mono, and waits for each port to accept TCP. Tests reach the server through
 * Conectar and Comando and inspect the stub database through Sqlite. Dispose kills every started
 * process and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RalviTor.Src.Properties;
using WebSocketSharp;
using Xunit;

namespace RalviTor.Tests
{
    /// <summary>
    /// Os substitutos de stubs/ e o programa (RalviTor.exe, como o README o inicia), uma vez para os testes da coleção.
    /// A organização acme do substituto do GitHub tem modulo-a, modulo-b e modulo-c.
    /// </summary>
    public class Ambiente : IDisposable
    {
        /// <summary>
        /// Static, so tests read it without the fixture instance; the Guid suffix gives each run
        /// its own folder.
        /// </summary>
        public static readonly string Pasta = Path.Combine(Path.GetTempPath(), "ralvitor-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> _processos = new List<Process>();

        public Ambiente()
        {
            foreach (var modulo in new[] { "modulo-a", "modulo-b", "modulo-c" })
            {
                var pasta = Directory.CreateDirectory(Path.Combine(Pasta, "github", "acme", modulo)).FullName;
                File.WriteAllText(Path.Combine(pasta, "README.md"), "# " + modulo);
                // Each module's .dll holds its own name as text, which the download test compares
                // against.
                File.WriteAllText(Path.Combine(pasta, modulo + ".dll"), modulo);
            }
            // The stubs folder is expected four levels above the build output.
            string stubs = Path.Combine(Directories.RootPath, "..", "..", "..", "..", "stubs");
            Iniciar("python3", $"\"{Path.Combine(stubs, "sqlserver.py")}\" \"{Path.Combine(Pasta, "sqlserver")}\"", 14330);
            Iniciar("python3", $"\"{Path.Combine(stubs, "github.py")}\" \"{Path.Combine(Pasta, "github")}\"", 8190);
            // The stubs start first and each is waited on, so they are listening before the server
            // process starts.
            Iniciar("mono", $"\"{Path.Combine(Directories.RootPath, "RalviTor.exe")}\"", 8181);
        }

        private void Iniciar(string programa, string argumentos, int porta)
        {
            _processos.Add(Process.Start(new ProcessStartInfo(programa, argumentos) { UseShellExecute = false }));
            // Readiness is checked by opening and closing a TCP connection; a refused connection
            // counts as not ready.
            Esperar(() => { try { new TcpClient("127.0.0.1", porta).Close(); return true; } catch (SocketException) { return false; } });
        }

        public void Dispose()
        {
            _processos.ForEach(p => p.Kill());
            Directory.Delete(Pasta, true);
        }

        public static void Esperar(Func<bool> condicao)
        {
            // Makes at most 100 checks 100 ms apart, about 10 s, and returns without failing if
            // the condition never holds, so callers assert afterwards.
            for (int i = 0; i < 100 && !condicao(); i++)
                Thread.Sleep(100);
        }

        public static WebSocket Conectar(string caminho, int porta = 8181)
        {
            var cliente = new WebSocket($"ws://127.0.0.1:{porta}{caminho}");
            cliente.Connect();
            return cliente;
        }

        /// <summary>Envia um comando pelo canal Modules, com o nome desta máquina, e devolve a resposta.</summary>
        public static string Comando(string json)
        {
            var resposta = new TaskCompletionSource<string>();
            using (var cliente = Conectar("/Modules?hostname=" + Environment.MachineName))
            {
                // TrySetResult keeps only the first message; any later ones are ignored.
                cliente.OnMessage += (s, e) => resposta.TrySetResult(e.Data);
                cliente.Send(json);
                Assert.True(resposta.Task.Wait(30000), "sem resposta para " + json);
                return resposta.Task.Result;
            }
        }

        /// <summary>Executa a query no arquivo SQLite do substituto do SQL Server; uma linha por registro, campos separados por '|'.</summary>
        public static string[] Sqlite(string query)
        {
            // mode=rw opens only an existing database file, and the commit persists DELETE and
            // INSERT queries.
            var python = "import sqlite3,sys; c=sqlite3.connect('file:'+sys.argv[1]+'?mode=rw', uri=True); [print(*r, sep='|') for r in c.execute(sys.argv[2])]; c.commit()";
            var banco = Path.Combine(Pasta, "sqlserver", "PBS_SELMEDEX_DADOS.db");
            var processo = Process.Start(new ProcessStartInfo("python3", $"-c \"{python}\" \"{banco}\" \"{query}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            var saida = processo.StandardOutput.ReadToEnd();
            processo.WaitForExit();
            // Blank lines are dropped, so an empty result gives an empty array.
            return saida.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    /// Tests tagged Servidor share one Ambiente, so the stubs and server start once per run.
    /// </summary>
    [CollectionDefinition("Servidor")]
    public class ServidorCollection : ICollectionFixture<Ambiente> { }
}
