/*
 * Opens SQL Server connections to a catalog chosen by the Database enum, on the server named in
 * the NomeServidorSQL app setting. Reader, View and Exec all bind parameters from "name=value"
 * strings. Reader hands back an open reader that owns its connection. View copies the rows into a
 * DataTable and returns its default view. Exec returns the affected row count. NewConection starts
 * a transaction, which the caller finishes with CommitTransacao or RollbackTransacao.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace RalviTor.Src.Functions
{
    /// <summary>
    /// Códigos dos bancos de dados disponíveis nas conexões e suas descrições.
    /// 
    /// ATENÇÃO!!! CONFORME NOVOS BANCO FOREM GERADOS ESSE ENUM DEVE SER ATUALIZADO COM ELES.
    /// </summary>
    public enum Database
    {
        NONE,   //Código sem uso.
        /// <summary>
        /// Each member's name is inserted verbatim as INITIAL CATALOG, so renaming a member changes
        /// which database is opened.
        /// </summary>
        DADOS,
        CONFIGURACOES,
        PARAMETROS,
        PDV,
        ACCESSCONTROL,
        DICIONARIO,
        LOJA,
        /// <summary>
        /// This is the only member that makes Conectar use the second credential pair; every other
        /// member uses the first.
        /// </summary>
        PBS_SELMEDEX_DADOS
    }

    /// <summary>
    /// Códigos dos bancos de dados disponíveis conexão e suas descrições.
    /// 
    /// ATENÇÃO!!! CONFORME NOVOS BANCO FOREM GERADOS ESSE ENUM DEVE SER ATUALIZADO COM ELES.
    /// </summary>
    public enum Servidor
    {
        LOCALHOST,
        SERVERSTORE,
        SELMEDEX_SELNEREL_COM_BR
    }

    internal class SQL
    {
        /// <summary>
        /// Returns an already opened connection that the caller must dispose. Open failures are
        /// rethrown with the database name prepended to the message.
        /// </summary>
        public static SqlConnection Conectar(Database database)
        {
            string NomeServidor = ConfigurationManager.AppSettings["NomeServidorSQL"];
            string[] logpsw = { "<sql-user>", "<sql-password>" };
            string[] logpswDados = { "<sql-user-dados>", "<sql-password-dados>" };

            string[] logpswServer = (database == Database.PBS_SELMEDEX_DADOS) ? logpswDados : logpsw;

            var con = new SqlConnection();
            try
            {
                if (con.State == ConnectionState.Closed)
                {
                    con.ConnectionString = $"DATA SOURCE={NomeServidor}; INITIAL CATALOG={database}; USER ID={logpswServer[0]}; PASSWORD={logpswServer[1]};";
                    con.Open();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro ao conectar no banco {database}: {ex.Message}");
            }

            return con;
        }

        /// <summary>
        /// Returns null for an empty query or any failure, so callers must check for null.
        /// Disposing the returned reader also closes its connection.
        /// </summary>
        public static SqlDataReader Reader(string Query, string[] Parametros = null, Database Database = Database.NONE)
        {
            try
            {
                if (Query is null || Query == "") { return null; }

                using (var cmd = new SqlCommand(Query, Conectar(Database)))
                {
                    if (!(Parametros is null))
                    {
                        foreach (string declaracao in Parametros)
                        {
                            // Example: "@HOST=PC1" binds the string "PC1" to @HOST. The text after
                            // a second '=' is dropped, a string with no '=' throws, and every
                            // value is bound as a string.
                            string[] Variavel = declaracao.Split('=');
                            cmd.Parameters.AddWithValue(Variavel[0], Variavel[1]);
                        }
                    }
                    return cmd.ExecuteReader(CommandBehavior.CloseConnection);
                }
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Unlike Reader, errors here are rethrown rather than turned into null, and the connection
        /// is closed before the view is returned.
        /// </summary>
        public DataView View(string Query, string[] Parametros = null, Database Database = Database.NONE)
        {
            try
            {
                if (Query is null || Query == "") { return null; }

                using (var con = Conectar(Database))
                using (var cmd = new SqlCommand(Query, con))
                {
                    if (!(Parametros is null))
                    {
                        foreach (string declaracao in Parametros)
                        {
                            string[] Variavel = declaracao.Split('=');
                            cmd.Parameters.AddWithValue(Variavel[0], Variavel[1]);
                        }
                    }
                    using (var read = cmd.ExecuteReader())
                    {
                        DataTable dt = new DataTable();
                        dt.Load(read);
                        return dt.DefaultView;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro ao consultar o banco: {ex.Message}");
            }

        }
        /// <summary>
        /// The connection behind the transaction stays open; the caller owns it through the
        /// transaction's Connection.
        /// </summary>
        public static SqlTransaction NewConection(Database database)
        {

            var conecta = Conectar(database);
            return conecta.BeginTransaction();
        }

        /// <summary>
        /// Contains no await, so the statement has finished by the time the task is returned.
        /// Returns -1 for an empty query.
        /// </summary>
        public async Task<int> Exec(string Query, string[] Parametros = null, Database Database = Database.NONE)
        {
            try
            {
                if (Query is null || Query == "") { return -1; }

                using (var con = Conectar(Database))
                using (SqlCommand cmd = new SqlCommand(Query, con))
                {
                    if (!(Parametros is null))
                    {
                        foreach (string declaracao in Parametros)
                        {
                            string[] Variavel = declaracao.Split('=');
                            cmd.Parameters.AddWithValue(Variavel[0], Variavel[1]);
                        }
                    }

                    int affecteds = cmd.ExecuteNonQuery();
                    // ExecuteNonQuery reports -1 for statements that affect no rows through DML,
                    // such as a SELECT; that case is reported as 0.
                    affecteds = (affecteds == -1) ? 0 : affecteds;
                    return affecteds;
                }
            }
            catch (System.Exception ex)
            {
                // Logged under the SQL service folder before rethrowing, so the failure is
                // recorded even if the caller ignores the task.
                Print.Log($"Erro ao executar um script no banco: {ex.Message}", nameof(SQL));
                throw new Exception($"Erro ao executar um script no banco: {ex.Message}");
            }
        }
        public static void CommitTransacao(SqlTransaction transaction)
        {
            transaction.Commit();
        }

        public static void RollbackTransacao(SqlTransaction transaction)
        {
            transaction.Rollback();
        }
    }
}
