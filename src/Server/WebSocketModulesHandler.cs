/*
 * Handles one module WebSocket session per connected client, identified by the hostname query
 * parameter. Opening and closing a session records a status row for that host in
 * DL_SOCKETS_USUARIOS_CONEXOES. Each text message goes through CommandHandle.Received, and its
 * result is sent back. A static registry lets other code enumerate the sessions.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using RalviTor.Src.Functions;
using RalviTor.Src.Modules;
using RalviTor.Src.Properties;
using WebSocketSharp;
using WebSocketSharp.Server;
namespace RalviTor.Server
{
    public class WebSocketModulesHandler : WebSocketBehavior
    {
        /// <summary>
        /// Shared across all sessions and used as a thread-safe set; only the keys matter.
        /// </summary>
        private static ConcurrentDictionary<WebSocketModulesHandler, bool> _handlers = new ConcurrentDictionary<WebSocketModulesHandler, bool>();
        private string _hostname;

        protected override void OnOpen()
        {
            base.OnOpen();
            _handlers.TryAdd(this, true);

            var uri = Context.RequestUri;
            NameValueCollection queryString = HttpUtility.ParseQueryString(uri.Query);
             
            // A missing hostname gives null, which becomes "@HOST=" and so binds an empty string.
            string hostname = queryString["hostname"];
            _hostname = hostname;

            Print.Log($"Usuário conectado: {Context.UserEndPoint}, Hostname: {hostname}", "WebSocket");

            // Adição do usuário conectado no banco de dados toda vez que se conectar
            SQL sql = new SQL();
            // Creates the host row only on first sight, then looks up its id and logs a
            // 'Conectado' row on every connect.
            string query = @"IF NOT EXISTS (SELECT * FROM DL_SOCKETS_USUARIOS WHERE [HOST] = @HOST)
BEGIN
INSERT INTO DL_SOCKETS_USUARIOS (HOST) VALUES (@HOST)
END
DECLARE @USUARIO NUMERIC(15) = (SELECT SOCKET_USUARIO FROM DL_SOCKETS_USUARIOS WITH(NOLOCK) WHERE HOST = @HOST)
INSERT INTO DL_SOCKETS_USUARIOS_CONEXOES (SOCKET_USUARIO, [STATUS]) VALUES (@USUARIO, 'Conectado')";
            // Exec finishes synchronously here. Because its task is not awaited, an exception ends
            // up in that task instead of propagating out of OnOpen.
            sql.Exec(query, new[] { $"@HOST={hostname}" }, Database.PBS_SELMEDEX_DADOS);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            base.OnMessage(e);
            var receivedMsg = e.Data;
            Print.Log($"Mensagem recebida: {receivedMsg}", "WebSocket");
            var result = CommandHandle.Received(receivedMsg);
            Send(result);
        }
        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
            _handlers.TryRemove(this, out _);

            Print.Log("Usuário desconectado: " + _hostname, "WebSocket");

            // Registro de desconectado no banco de dados toda vez que se desconectar
            SQL sql = new SQL();
            string query = @"DECLARE @USUARIO NUMERIC(15) = (SELECT SOCKET_USUARIO FROM DL_SOCKETS_USUARIOS WITH(NOLOCK) WHERE HOST = @HOST)
INSERT INTO DL_SOCKETS_USUARIOS_CONEXOES (SOCKET_USUARIO, [STATUS]) VALUES (@USUARIO, 'Desconectado')";
            sql.Exec(query, new[] { $"@HOST={_hostname}" }, Database.PBS_SELMEDEX_DADOS);

        }

        /// <summary>
        /// Records 'Desconectado(Erro)' but, unlike OnClose, does not remove this session from the
        /// registry.
        /// </summary>
        protected override void OnError(ErrorEventArgs e)
        {
            Print.Log("Erro de conexão com o Client: " + e.Message, "WebSocket");

            Print.Log("Usuário desconectado: " + _hostname, "WebSocket");

            // Registro de desconectado no banco de dados toda vez que se desconectar
            SQL sql = new SQL();
            string query = @"DECLARE @USUARIO NUMERIC(15) = (SELECT SOCKET_USUARIO FROM DL_SOCKETS_USUARIOS WITH(NOLOCK) WHERE HOST = @HOST)
INSERT INTO DL_SOCKETS_USUARIOS_CONEXOES (SOCKET_USUARIO, [STATUS]) VALUES (@USUARIO, 'Desconectado(Erro)')";
            sql.Exec(query, new[] { $"@HOST={_hostname}" }, Database.PBS_SELMEDEX_DADOS);
        }
        public bool IsConnected => Context.WebSocket.ReadyState == WebSocketState.Open;
        /// <summary>
        /// Returns a live view of the registry's keys; it can include sessions whose IsConnected is
        /// already false.
        /// </summary>
        public static IEnumerable<WebSocketModulesHandler> GetConnectedClients()
        {
            return _handlers.Keys;
        }
    }

}
