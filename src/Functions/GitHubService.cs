/*
 * Lists an organization's GitHub repositories that this machine should install or update, and
 * downloads a repository's archive into its install folder. GetOrganizationRepositories first
 * reads from the database the module names assigned to this machine's host. It then keeps only
 * remote repositories that are not yet listed in the local modules.json, that were pushed after
 * the local copy, or whose DLL file is missing. DownloadRepository expects the caller to have
 * filled Organization and DirectoryInstalled, which the listing step does not set. Print.Log
 * appends timestamped lines to log files split by service, month and day.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using RalviTor.Src.Properties;
using Newtonsoft.Json;
using Octokit;

namespace RalviTor.Src.Functions
{
    public class GitHubService
    {
        /// <summary>
        /// Authenticated with the access token and aimed at the base address in the GitHubApi app
        /// setting rather than at a fixed endpoint.
        /// </summary>
        private GitHubClient _githubClient;
        /// <summary>
        /// Upper-cased before binding, because the query compares it against UPPER(HOST).
        /// </summary>
        private string hostName = Environment.MachineName;
        public GitHubService(string accessToken)
        {
            _githubClient = new GitHubClient(new ProductHeaderValue("MyWpfApp"), new Uri(ConfigurationManager.AppSettings["GitHubApi"]));
            _githubClient.Credentials = new Credentials(accessToken);
        }

        /// <summary>
        /// Returns install candidates in the organization's listing order. Any failure, including a
        /// missing modules.json or a database error, is rethrown as a single new exception.
        /// </summary>
        public async Task<List<GitHubRepository>> GetOrganizationRepositories(string organizationName)
        {
            try
            {
                SQL sql = new SQL();
                var dataView = sql.View($@"SELECT 
                A.NOME
                FROM DL_SOCKETS_USUARIOS_MODULOS  A
                JOIN DL_SOCKETS_USUARIOS          B ON B.SOCKET_USUARIO = A.SOCKET_USUARIO
                WHERE UPPER(B.HOST) = @HOST", new[] { $"@HOST={hostName.ToUpper()}" }, Database.PBS_SELMEDEX_DADOS);
                var repositories = await _githubClient.Repository.GetAllForOrg(organizationName);

                var repositoryList = new List<GitHubRepository>();

                foreach (var repo in repositories)
                {
                    // This comparison is exact and case-sensitive against the NOME column.
                    bool repoNameInDataView = dataView.Table.Rows.Cast<DataRow>().Any(row => row["NOME"].ToString() == repo.Name);

                    // When the host has no module rows, every repository passes; otherwise only
                    // the names found above pass.
                    if (dataView.Count == 0 || repoNameInDataView)
                    {

                        // The README is fetched for every repository that passes the host filter,
                        // before the local check decides whether to keep it. LastUpdated falls
                        // back to CreatedAt when nothing was ever pushed.
                        var githubRepository = new GitHubRepository
                        {
                            Name = repo.Name,
                            Description = repo.Description,
                            Url = repo.HtmlUrl,
                            Readme = await GetReadmeContent(organizationName, repo.Name),
                            LastUpdated = repo.PushedAt ?? repo.CreatedAt
                        };
                        // modules.json under RootPath is read again for each passing repository. A
                        // file containing JSON null gives an empty list, which makes every
                        // repository count as not installed.
                        var modulesJson = File.ReadAllText(Path.Combine(Directories.RootPath, "modules.json"));
                        var repositoriesLocal = JsonConvert.DeserializeObject<List<GitHubRepository>>(modulesJson) ?? new List<GitHubRepository>();
                        var repository = repositoriesLocal.FirstOrDefault(r => r.Name == repo.Name);
                        if (repository != null)
                        {
                            var configJson = Path.Combine(repository.DirectoryInstalled, "config.json");
                            var configContent = File.Exists(configJson) ? File.ReadAllText(configJson) : string.Empty;
                            dynamic config = JsonConvert.DeserializeObject(configContent);
                            string dllPath = config != null ? config.fileName : string.Empty;
                            // With no config.json, or no fileName in it, the name notFound.error
                            // is used, so unless such a file exists the module's DLL counts as
                            // missing.
                            var dllPathFile = Path.Combine(repository.DirectoryInstalled, !string.IsNullOrEmpty(dllPath) ? dllPath : "notFound.error");
                            DateTimeOffset lastUpdateLocal = repository.LastUpdated;
                            DateTimeOffset lastUpdateRemote = githubRepository.LastUpdated;
                            // Example: a local LastUpdated of 10:00 and a remote push at 11:00
                            // keeps the repository as an update. Equal times keep it only when the
                            // DLL file is absent.
                            if (lastUpdateRemote > lastUpdateLocal || !File.Exists(dllPathFile))
                            {
                                repositoryList.Add(githubRepository);
                            }
                        }
                        else
                        {
                            repositoryList.Add(githubRepository);
                        }

                    }
                }


                return repositoryList;
            }
            catch (System.Exception ex)
            {
                // Only the message survives; the original exception type and stack trace are
                // dropped.
                throw new Exception($"Erro ao listar os repositórios: {ex.Message}");
            }


        }

        /// <summary>
        /// Replaces the contents of DirectoryInstalled with the repository's current zipball. An
        /// entry named Program is kept. Errors are rethrown with their message only.
        /// </summary>
        public async Task DownloadRepository(GitHubRepository repo)
        {
            try
            {
                var directory = new DirectoryInfo(repo.DirectoryInstalled);

                // Clearing first ensures that files removed from the repository do not linger
                // after the update.
                foreach (var fileSystemInfo in directory.EnumerateFileSystemInfos())
                {
                    if (fileSystemInfo.Name != "Program")
                    {
                        if (fileSystemInfo is FileInfo)
                        {
                            File.Delete(fileSystemInfo.FullName);
                        }
                        else if (fileSystemInfo is DirectoryInfo)
                        {
                            Directory.Delete(fileSystemInfo.FullName, true);
                        }
                    }
                }
                // Baixar o archive como .zip
                var archiveBytes = await _githubClient.Repository.Content.GetArchive(repo.Organization, repo.Name, ArchiveFormat.Zipball);

                // Salvar o arquivo zip temporariamente
                var zipPath = Path.Combine(repo.DirectoryInstalled, $"{repo.Name}.zip");
                // The zip is saved inside the install directory after the clearing step, so the
                // clearing loop cannot delete it.
                File.WriteAllBytes(zipPath, archiveBytes);

                // Extrair o conteúdo para o destino
                var tempDirectory = Path.Combine(repo.DirectoryInstalled, "temp");
                Directory.CreateDirectory(tempDirectory);
                ZipFile.ExtractToDirectory(zipPath, tempDirectory);

                // Mover os arquivos e as pastas extraídos para o diretório de destino
                var extractedDirectory = Directory.GetDirectories(tempDirectory)[0];
                // A GitHub zipball wraps everything in one top-level folder, so the first
                // subdirectory is treated as the repository root and its contents are moved up. A
                // root entry named Program would collide with the kept entry and make the move
                // throw.
                foreach (var file in Directory.GetFiles(extractedDirectory))
                {
                    var fileName = Path.GetFileName(file);
                    var destFile = Path.Combine(repo.DirectoryInstalled, fileName);
                    File.Move(file, destFile);
                }
                foreach (var dir in Directory.GetDirectories(extractedDirectory))
                {
                    Directory.Move(dir, Path.Combine(repo.DirectoryInstalled, Path.GetFileName(dir)));
                }

                // Cleanup only runs on success; a failure midway leaves temp and the zip in the
                // install directory.
                Directory.Delete(tempDirectory, true);
                File.Delete(zipPath);
            }
            catch (System.Exception ex)
            {
                throw new Exception($"Erro ao baixar o repositório: {ex.Message}");
            }
        }
        /// <summary>
        /// Never throws. Callers get either the README text or one of two fixed messages, so the
        /// Readme field always holds a string.
        /// </summary>
        private async Task<string> GetReadmeContent(string organizationName, string repositoryName)
        {
            try
            {
                Readme readme = await _githubClient.Repository.Content.GetReadme(organizationName, repositoryName);
                if (readme != null && !string.IsNullOrEmpty(readme.Content))
                {
                    return readme.Content;
                }
                else
                {
                    return "Arquivo README não encontrado ou vazio.";
                }
            }
            catch (Exception)
            {
                return "Erro ao obter o conteúdo do arquivo README.";
            }
        }

    }

    /// <summary>
    /// Holds both remote data filled by GitHubService and local install data deserialized from
    /// modules.json, where LastUpdated is the version time compared during listing.
    /// </summary>
    public class GitHubRepository
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Organization { get; set; }
        public string Url { get; set; }
        public string Readme { get; set; }
        public DateTimeOffset LastUpdated { get; set; }
        public string DirectoryInstalled { get; set; }
    }

    public class Print
    {
        /// <summary>
        /// Writes to LogPath\nameService\MM-yyyy\dd-MM-yyyy.log, so each service gets one folder
        /// per month and one file per day. Every exception is swallowed, so logging never breaks
        /// the caller.
        /// </summary>
        public static void Log(string message, string nameService)
        {
            try
            {
                string directoryPath = Path.Combine(Directories.LogPath, nameService);
                string monthYear = DateTime.Now.ToString("MM-yyyy");
                string nameDir = Path.Combine(directoryPath, monthYear);
                string logFileName = Path.Combine(nameDir, $"{DateTime.Now.ToString("dd-MM-yyyy")}.log");
                if (!Directory.Exists(nameDir))
                    Directory.CreateDirectory(nameDir);
                File.AppendAllText(
                logFileName,
                $"{DateTime.Now} - {message}\n");
            }
            catch (Exception)
            {
            }
        }
    }
}
