using System;
using System.Configuration;
using System.Data;
using System.Data.OracleClient;

namespace ClasseBelvebex
{
    /// <summary>
    /// Acesso ao banco de dados da sessão do Belvebex.
    /// </summary>
    public class ClasseBelvebex
    {
        #region .: Propriedades :.
        /// <summary>
        /// Nome da sessão: é o nome da string de conexão no arquivo de configuração do programa.
        /// </summary>
        public string Sessao { get; set; }
        #endregion

        #region .: Métodos :.
        /// <summary>
        /// Nova conexão, fechada, com o banco da sessão.
        /// </summary>
        public OracleConnection ConexaoBanco()
        {
            return new OracleConnection(ConfigurationManager.ConnectionStrings[Sessao].ConnectionString);
        }

        public OracleCommand ConexaoComando(string comando)
        {
            return new OracleCommand(comando);
        }

        /// <summary>
        /// Primeira coluna da primeira linha da consulta, em texto; "" quando não há linha.
        /// </summary>
        public string DBRetornaValor(string sql)
        {
            DataSet conjunto = new DataSet();
            OracleDataAdapter adapter = new OracleDataAdapter();
            try
            {
                adapter.SelectCommand = new OracleCommand(sql, ConexaoBanco());
                adapter.Fill(conjunto, "valor");
            }
            finally
            {
                adapter.Dispose();
            }
            DataTable tabela = conjunto.Tables["valor"];
            return tabela.Rows.Count > 0 ? tabela.Rows[0][0].ToString() : "";
        }

        /// <summary>
        /// Pasta do programa, terminada em separador.
        /// </summary>
        public string PathBelvebex()
        {
            return System.IO.Path.GetDirectoryName(typeof(ClasseBelvebex).Assembly.Location) + System.IO.Path.DirectorySeparatorChar;
        }
        #endregion
    }
}
