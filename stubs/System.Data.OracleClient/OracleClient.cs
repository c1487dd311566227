// Substitui o System.Data.OracleClient: as mesmas classes, mas cada chamada vai ao PostgreSQL
// pelo Npgsql (procedures viram funções; os blocos PL/SQL de LOB temporário ficam no cliente).
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.OracleClient
{
    public enum OracleType { Blob, Clob, Cursor, Number, VarChar }

    public enum OracleLobOpenMode { ReadWrite }

    #region OracleConnection
    public sealed class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Pg;

        /// <summary>
        /// A string de conexão é a do Npgsql (Host=...;Database=...;Username=...;Password=...).
        /// </summary>
        public OracleConnection(string connectionString)
        {
            Pg = new NpgsqlConnection(connectionString);
        }

        public ConnectionState State
        {
            get { return Pg.State; }
        }

        public void Open()
        {
            OracleException.Executa(() => Pg.Open());
        }

        public void Close()
        {
            Pg.Close();
        }

        public void Dispose()
        {
            Pg.Dispose();
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand(null, this);
        }

        public OracleTransaction BeginTransaction()
        {
            return new OracleTransaction(OracleException.Executa(() => Pg.BeginTransaction()));
        }
    }
    #endregion

    #region OracleTransaction
    public sealed class OracleTransaction : IDisposable
    {
        readonly NpgsqlTransaction _pg;

        internal OracleTransaction(NpgsqlTransaction pg)
        {
            _pg = pg;
        }

        public void Commit()
        {
            OracleException.Executa(() => _pg.Commit());
        }

        public void Dispose()
        {
            _pg.Dispose();
        }
    }
    #endregion

    #region OracleCommand
    public sealed class OracleCommand : IDisposable
    {
        public OracleCommand()
        {
            Parameters = new OracleParameterCollection();
            CommandType = CommandType.Text;
        }

        public OracleCommand(string commandText) : this()
        {
            CommandText = commandText;
        }

        public OracleCommand(string commandText, OracleConnection connection) : this(commandText)
        {
            Connection = connection;
        }

        public OracleConnection Connection { get; set; }
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public OracleParameterCollection Parameters { get; private set; }
        public OracleTransaction Transaction { get; set; }

        /// <summary>
        /// Lê todas as linhas de uma vez, deixando a conexão livre; numa procedure são as linhas
        /// da função de mesmo nome (o lugar do cursor de saída).
        /// </summary>
        public OracleDataReader ExecuteReader()
        {
            using (NpgsqlCommand pg = Monta())
            {
                return OracleException.Executa(() =>
                {
                    using (NpgsqlDataReader leitor = pg.ExecuteReader())
                    {
                        return new OracleDataReader(leitor);
                    }
                });
            }
        }

        public int ExecuteNonQuery()
        {
            // O bloco "declare xx clob ... dbms_lob.createtemporary" só cria um LOB temporário:
            // ele nasce aqui, vazio, em cada parâmetro de saída Clob ou Blob.
            if (CommandText.IndexOf("dbms_lob.createtemporary", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                foreach (OracleParameter p in Parameters.Lista)
                {
                    if (p.Direction == ParameterDirection.Output && (p.Tipo == OracleType.Clob || p.Tipo == OracleType.Blob))
                    {
                        p.Value = new OracleLob();
                    }
                }
                return 0;
            }
            using (NpgsqlCommand pg = Monta())
            {
                return OracleException.Executa(pg.ExecuteNonQuery);
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Texto: o próprio SQL, com os :nome do Oracle. Procedure: select * from nome(p => :p, ...)
        /// com os parâmetros que não são cursor.
        /// </summary>
        internal NpgsqlCommand Monta()
        {
            NpgsqlCommand pg = new NpgsqlCommand(CommandText, Connection.Pg);
            List<string> argumentos = new List<string>();
            foreach (OracleParameter p in Parameters.Lista)
            {
                if (p.Tipo != OracleType.Cursor)
                {
                    pg.Parameters.Add(p.ParaPg());
                    argumentos.Add(p.Nome + " => :" + p.Nome);
                }
            }
            if (CommandType == CommandType.StoredProcedure)
            {
                pg.CommandText = "select * from " + CommandText + "(" + string.Join(", ", argumentos) + ")";
            }
            return pg;
        }
    }
    #endregion

    #region OracleParameter
    public sealed class OracleParameter
    {
        internal readonly string Nome;
        internal readonly OracleType Tipo;

        public OracleParameter(string name, OracleType oracleType)
        {
            Nome = name.TrimStart(':');
            Tipo = oracleType;
            Direction = ParameterDirection.Input;
        }

        public object Value { get; set; }
        public ParameterDirection Direction { get; set; }

        /// <summary>
        /// Number vai como numeric (também quando o valor é texto, como "12"); Blob como bytea; os
        /// demais como texto. Um OracleLob manda o que foi escrito nele (Clob: texto UTF-16).
        /// </summary>
        internal NpgsqlParameter ParaPg()
        {
            object valor = Value ?? DBNull.Value;
            OracleLob lob = valor as OracleLob;
            NpgsqlParameter pg;
            if (Tipo == OracleType.Number)
            {
                pg = new NpgsqlParameter(Nome, NpgsqlDbType.Numeric);
                if (!(valor is DBNull))
                {
                    valor = Convert.ToDecimal(valor, CultureInfo.InvariantCulture);
                }
            }
            else if (Tipo == OracleType.Blob)
            {
                pg = new NpgsqlParameter(Nome, NpgsqlDbType.Bytea);
                if (lob != null)
                {
                    valor = lob.Dados.ToArray();
                }
            }
            else
            {
                pg = new NpgsqlParameter(Nome, NpgsqlDbType.Text);
                if (lob != null)
                {
                    valor = Encoding.Unicode.GetString(lob.Dados.ToArray());
                }
                else if (!(valor is DBNull))
                {
                    valor = Convert.ToString(valor, CultureInfo.InvariantCulture);
                }
            }
            pg.Value = valor;
            return pg;
        }
    }

    public sealed class OracleParameterCollection
    {
        internal readonly List<OracleParameter> Lista = new List<OracleParameter>();

        public OracleParameter this[int index]
        {
            get { return Lista[index]; }
        }

        public OracleParameter Add(OracleParameter value)
        {
            Lista.Add(value);
            return value;
        }

        public OracleParameter Add(string parameterName, OracleType dataType)
        {
            return Add(new OracleParameter(parameterName, dataType));
        }

        public OracleParameter Add(string parameterName, OracleType dataType, int size)
        {
            return Add(parameterName, dataType);
        }

        public void Clear()
        {
            Lista.Clear();
        }
    }
    #endregion

    #region OracleDataReader
    /// <summary>
    /// Linhas já lidas; a coluna é achada pelo nome sem distinguir maiúsculas (o PostgreSQL
    /// devolve os nomes em minúsculas). Os valores são os do Npgsql, DBNull para nulo.
    /// </summary>
    public sealed class OracleDataReader
    {
        readonly string[] _colunas;
        readonly List<object[]> _linhas = new List<object[]>();
        int _atual = -1;

        internal OracleDataReader(NpgsqlDataReader leitor)
        {
            _colunas = new string[leitor.FieldCount];
            for (int i = 0; i < _colunas.Length; i++)
            {
                _colunas[i] = leitor.GetName(i);
            }
            while (leitor.Read())
            {
                object[] linha = new object[_colunas.Length];
                leitor.GetValues(linha);
                _linhas.Add(linha);
            }
        }

        public bool Read()
        {
            return ++_atual < _linhas.Count;
        }

        public object this[string name]
        {
            get
            {
                int i = Array.FindIndex(_colunas, c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                {
                    throw new IndexOutOfRangeException(name);
                }
                return _linhas[_atual][i];
            }
        }
    }
    #endregion

    #region OracleDataAdapter
    public sealed class OracleDataAdapter : IDisposable
    {
        public OracleCommand SelectCommand { get; set; }

        /// <summary>
        /// Abre e fecha a conexão do comando quando ela está fechada.
        /// </summary>
        public int Fill(DataSet dataSet, string srcTable)
        {
            using (NpgsqlCommand pg = SelectCommand.Monta())
            using (NpgsqlDataAdapter adaptador = new NpgsqlDataAdapter(pg))
            {
                return OracleException.Executa(() => adaptador.Fill(dataSet, srcTable));
            }
        }

        public void Dispose()
        {
        }
    }
    #endregion

    #region OracleLob
    /// <summary>
    /// LOB temporário: guarda na memória o que é escrito, até ir como valor de um parâmetro.
    /// </summary>
    public sealed class OracleLob
    {
        internal readonly MemoryStream Dados = new MemoryStream();

        internal OracleLob()
        {
        }

        public void BeginBatch(OracleLobOpenMode mode)
        {
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            Dados.Write(buffer, offset, count);
        }

        public void EndBatch()
        {
        }
    }
    #endregion

    #region OracleException
    /// <summary>
    /// Erro do servidor (ou da conexão), com a mensagem do Npgsql.
    /// </summary>
    public sealed class OracleException : DbException
    {
        OracleException(NpgsqlException erro) : base(erro.Message, erro)
        {
        }

        internal static void Executa(Action acao)
        {
            Executa(() => { acao(); return 0; });
        }

        internal static T Executa<T>(Func<T> acao)
        {
            try
            {
                return acao();
            }
            catch (NpgsqlException erro)
            {
                throw new OracleException(erro);
            }
        }
    }
    #endregion
}
