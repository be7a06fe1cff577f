/*
 * Starts a WebSocket server at the address in the EnderecoWebSocket app setting, with module
 * commands on /Modules and file uploads on /UploadFiles. It logs the start, then parks the main
 * thread forever so the process keeps serving.
 */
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
            string endereco = ConfigurationManager.AppSettings["EnderecoWebSocket"];
            var servidor = new WebSocketServer(endereco);
            servidor.AddWebSocketService<WebSocketModulesHandler>("/Modules");
            servidor.AddWebSocketService<WebSocketUploadFilesHandler>("/UploadFiles");
            servidor.Start();
            Print.Log($"Servidor WebSocket iniciado em {endereco}", "WebSocket");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
