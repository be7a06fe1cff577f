using System.Configuration;
using System.Threading;
using RalviTor.Server;
using RalviTor.Src.Functions;
using WebSocketSharp.Server;

namespace RalviTor
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Iniciar(ConfigurationManager.AppSettings["EnderecoWebSocket"]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static WebSocketServer Iniciar(string endereco)
        {
            var servidor = new WebSocketServer(endereco);
            servidor.AddWebSocketService<WebSocketModulesHandler>("/Modules");
            servidor.AddWebSocketService<WebSocketUploadFilesHandler>("/UploadFiles");
            servidor.Start();
            Print.Log($"Servidor WebSocket iniciado em {endereco}", "WebSocket");
            return servidor;
        }
    }
}
