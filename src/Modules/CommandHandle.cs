/*
 * Parses a client's JSON command, builds a GitHub client from the GitHubToken app setting, and
 * dispatches on the Command field. Each async GitHub call is blocked on, so the caller gets a
 * plain string back: the serialized repository list, a download confirmation, or an
 * unknown-command message.
 */
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalviTor.Src.Functions;

namespace RalviTor.Src.Modules
{
    public class CommandHandle
    {
        /// <summary>
        /// Executa o comando JSON recebido de um cliente ({"Command": ...}) e devolve a resposta em texto.
        /// </summary>
        public static string Received(string message)
        {
            // A message that is not JSON throws here, so the error goes to the caller's error
            // handling.
            JObject comando = JObject.Parse(message);
            var gitHub = new GitHubService(ConfigurationManager.AppSettings["GitHubToken"]);
            switch ((string)comando["Command"])
            {
                case "GetOrganizationRepositories":
                    var repositorios = gitHub.GetOrganizationRepositories((string)comando["Organization"]).GetAwaiter().GetResult();
                    return JsonConvert.SerializeObject(repositorios);
                case "DownloadRepository":
                    // The whole Repository object becomes a GitHubRepository, so Name,
                    // Organization and DirectoryInstalled come straight from the message.
                    var repositorio = comando["Repository"].ToObject<GitHubRepository>();
                    gitHub.DownloadRepository(repositorio).GetAwaiter().GetResult();
                    return $"Repositório {repositorio.Name} baixado com sucesso.";
                default:
                    return $"Comando desconhecido: {comando["Command"]}";
            }
        }
    }
}
