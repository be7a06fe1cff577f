/*
 * Handles a WebSocket session that receives files, identified by the hostname query parameter.
 * Binary messages are saved under every directory listed in the props JSON of the connection URL.
 * Text messages go through CommandHandle.Received, like the module handler. A static registry
 * tracks the sessions, but nothing is written to the database. FromQueryStringToJson turns a query
 * string into an indented JSON object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using RalviTor.Src.Functions;
using RalviTor.Src.Modules;
using RalviTor.Src.Properties;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;
namespace RalviTor.Server
{
    public class WebSocketUploadFilesHandler : WebSocketBehavior
    {
        private static ConcurrentDictionary<WebSocketUploadFilesHandler, bool> _handlers = new ConcurrentDictionary<WebSocketUploadFilesHandler, bool>();
        private string _hostname;

        protected override void OnOpen()
        {
            base.OnOpen();
            // Any failure while registering or reading the hostname is swallowed, and the session
            // stays open.
            try
            {
                _handlers.TryAdd(this, true);

                var uri = Context.RequestUri;
                NameValueCollection queryString = HttpUtility.ParseQueryString(uri.Query);

                string hostname = queryString["hostname"];
                _hostname = hostname;

                Print.Log($"Usuário conectado: {Context.UserEndPoint}, Hostname: {hostname}", "WebSocket");
            }
            catch (System.Exception)
            {

            }
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            base.OnMessage(e);
            if (e.IsBinary)
            {
                // Converte os dados binários do file
                var fileData = e.RawData;
                // Acessando os parâmetros adicionais do URL
                var uri = Context.RequestUri;
                NameValueCollection queryString = HttpUtility.ParseQueryString(uri.Query);

                // filename and props come from the connection URL, so every binary message on one
                // connection is saved under the same name.
                string filename = queryString["filename"];
                string props = queryString["props"];
                // Faça o parse do JSON para o objeto
                ReceivingFileProp propsFile = JsonConvert.DeserializeObject<ReceivingFileProp>(props);


                //Pegao cada diretorio com base na prop
                foreach (ReceivingPath directory in propsFile.Directorys.ReceivingPath)
                {
                    // Salva o arquivo em cada um dos diretorio
                    string baseFullPath = Path.GetFullPath($"{directory.Path}\\");
                    string targetFullPath = Path.GetFullPath($"{directory.Path}\\{filename}");
                    // Example: a filename of "..\x.dll" resolves outside the directory and fails
                    // the prefix test. An empty filename resolves to the directory itself and
                    // fails the length test. Both cases are logged and skipped for that directory
                    // only.
                    if (targetFullPath.Length <= baseFullPath.Length ||
                        !targetFullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        Print.Log($"Nome de arquivo inválido para o diretório {directory.Path}: {filename}", "WebSocket");
                        continue;
                    }
                    // Overwrites any existing file. A filename with a subfolder passes the check
                    // but only succeeds if that subfolder already exists.
                    File.WriteAllBytes(targetFullPath, fileData);
                }
            }
            else
            {
                var receivedMsg = e.Data;
                Print.Log($"Mensagem recebida: {receivedMsg}", "WebSocket");
                var result = CommandHandle.Received(receivedMsg);
                Send(result);
            }
        }
        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
            _handlers.TryRemove(this, out _);

            Print.Log("Usuário desconectado: " + _hostname, "WebSocket");
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            Print.Log("Erro de conexão com o Client: " + e.Message, "WebSocket");

            Print.Log("Usuário desconectado: " + _hostname, "WebSocket");
        }
        public bool IsConnected => Context.WebSocket.ReadyState == WebSocketState.Open;
        public static IEnumerable<WebSocketUploadFilesHandler> GetConnectedClients()
        {
            return _handlers.Keys;
        }
        /// <summary>
        /// Example: "a=1&amp;a=2&amp;b=x%20y" gives {"a":"1,2","b":"x y"}. Parts with no '=' or
        /// with more than one are dropped, and keys are not URL-decoded.
        /// </summary>
        public static string FromQueryStringToJson(string queryString)
        {
            var parameters = queryString
                .Split('&')
                .Select(part => part.Split('='))
                .Where(part => part.Length == 2)
                .GroupBy(part => part[0])
                .ToDictionary(g => g.Key, g => string.Join(",", g.Select(part => WebUtility.UrlDecode(part[1]))));

            return JsonConvert.SerializeObject(parameters, Formatting.Indented);
        }
    }
}
