/*
 * Checks how /Modules connections are tracked. Each connect and close becomes a row in the stub's
 * DL_SOCKETS_USUARIOS_CONEXOES, under one DL_SOCKETS_USUARIOS row per host. GetConnectedClients is
 * checked on a separate in-process server and must report only open sessions.
 */
using System.IO;
using System.Linq;
using RalviTor.Server;
using WebSocketSharp.Server;
using Xunit;

namespace RalviTor.Tests
{
    [Collection("Servidor")]
    public class ModulesTests
    {
        [Fact]
        public void CadaConexaoDoHostFicaRegistradaNoBanco()
        {
            const string conexoes = "SELECT B.HOST, A.STATUS FROM DL_SOCKETS_USUARIOS_CONEXOES A JOIN DL_SOCKETS_USUARIOS B ON B.SOCKET_USUARIO = A.SOCKET_USUARIO WHERE B.HOST IN ('H1', 'H2') ORDER BY B.HOST, A.STATUS";
            var clientes = new[] { Ambiente.Conectar("/Modules?hostname=H1") }.ToList();
            Ambiente.Esperar(() => Ambiente.Sqlite(conexoes).Length == 1); // H1 já registrado antes da segunda conexão de H1
            clientes.AddRange(new[] { "H2", "H1" }.Select(h => Ambiente.Conectar("/Modules?hostname=" + h)));
            Ambiente.Esperar(() => Ambiente.Sqlite(conexoes).Length == 3);
            clientes.ForEach(c => c.Close());

            // Three connects plus three closes give six rows.
            Ambiente.Esperar(() => Ambiente.Sqlite(conexoes).Length == 6);
            // As conexões com o banco (porta 14330 = 37FA) voltam ao pool: no máximo uma por cliente aberto ao mesmo tempo
            Assert.InRange(File.ReadAllLines("/proc/net/tcp").Count(l => l.Contains(":37FA 01 ")), 1, 3);
            // H1 connected twice yet has a single host row.
            Assert.Equal(new[] { "H1", "H2" }, Ambiente.Sqlite("SELECT HOST FROM DL_SOCKETS_USUARIOS WHERE HOST IN ('H1', 'H2') ORDER BY HOST"));
            Assert.Equal(new[] { "H1|Conectado", "H1|Conectado", "H1|Desconectado", "H1|Desconectado", "H2|Conectado", "H2|Desconectado" },
                Ambiente.Sqlite(conexoes));
        }

        [Fact]
        public void ClientesConectadosSaoSoOsAbertos()
        {
            // A server inside the test process on 8182 lets GetConnectedClients be called
            // directly, which the fixture's separate mono process does not allow.
            var servidor = new WebSocketServer("ws://127.0.0.1:8182");
            servidor.AddWebSocketService<WebSocketModulesHandler>("/Modules");
            servidor.Start();
            var clientes = new[] { "A", "B", "C" }.Select(h => Ambiente.Conectar("/Modules?hostname=" + h, 8182)).ToList();
            // Closing B leaves A and C, so two open clients are expected.
            clientes[1].Close();

            Ambiente.Esperar(() => WebSocketModulesHandler.GetConnectedClients().Count() == 2);
            Assert.Equal(2, WebSocketModulesHandler.GetConnectedClients().Count());
            Assert.All(WebSocketModulesHandler.GetConnectedClients(), h => Assert.True(h.IsConnected));
            servidor.Stop();
        }
    }
}
