/*
 * Reads the CT-e settings of one empresa and filial from sist_empresa, prepares the summary grid,
 * shows the range of pending Conhecimentos of the configured série, and builds the CT-e XML for a
 * single Conhecimento in enviaLote. enviaLote works in two database phases. First,
 * pkgNFE.cte_chave supplies the parts of the access key, which CTeUtil turns into the key, numeric
 * code and check digit. Then pkgNFE.cte supplies the main row, from which each XML group is built,
 * with extra calls to pkgNFE.CTE_CLIENTE, cte_NOTAS and cte_duplicatas for the parties, invoices
 * and instalments. The constructor must finish reading sist_empresa before intervaloNotas runs,
 * because _numeroSerie filters that query and every procedure call. Failures while reading data or
 * building groups set _flagErroNota, are reported through _formErroNF and make enviaLote return an
 * empty string; otherwise the key is written to coml_cte and the XML to a fixed file.
 */
using System;
using System.Configuration;
using System.Data.OracleClient;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Belvebex;
using ClasseBelvebex;
using CTe_Util;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        #region .: Variáveis :.
        /// <summary>
        /// Shared database helper. Its Sessao is assigned in the constructor and again at the start
        /// of enviaLote, before any ConexaoBanco call. It also supplies ConexaoComando for the
        /// stored procedures and DBRetornaValor for the single-value regime query.
        /// </summary>
        ClasseBelvebex.ClasseBelvebex Classe = new ClasseBelvebex.ClasseBelvebex();
        /// <summary>
        /// Builder for the access key and for every XML fragment that enviaLote concatenates into
        /// the final document.
        /// </summary>
        CTeUtil CTeUtil = new CTeUtil();
        /// <summary>
        /// Receives one row through dadosGradeResumo for each enviaLote failure. The row holds the
        /// Conhecimento, the série, a stage label and the exception or library message.
        /// </summary>
        FormErroNF _formErroNF;
        /// <summary>
        /// _empresa and _filial come from the caller and are bound as the first two parameters of
        /// every query and procedure call in this form.
        /// </summary>
        int _empresa;
        int _filial;
        string _usuarioAmbiente;
        string _sessaoAmbiente;
        string _StringConexao;
        /// <summary>
        /// Filled from sist_empresa.tipo_ambiente. enviaLote passes it on as the ambiente, and the
        /// value 2 replaces the emitter, remetente and destinatário names with the homologação
        /// text.
        /// </summary>
        int _tipoAmbiente;
        int _tipoLayout;
        string _pastaNFE;
        /// <summary>
        /// These proxy and library settings are read from the same sist_empresa row as the ambiente
        /// and série.
        /// </summary>
        string _siglaWS;
        string _proxy;
        string _usuario;
        string _senha;
        string _licenca_bibl_cte;
        /// <summary>
        /// The company CNPJ. nomeCertificado uses it to find a certificate whose subject contains
        /// it.
        /// </summary>
        string emi_CNPJ;
        /// <summary>
        /// serie_cte from sist_empresa. It is bound as p_serie in intervaloNotas, in every pkgNFE
        /// call, in the key update, and in each error row sent to _formErroNF.
        /// </summary>
        string _numeroSerie;
        /// <summary>
        /// Cache for the certificate subject. enviaLote searches the store only while this is
        /// empty, so after one successful search later calls reuse the subject. After a failed
        /// search it stays empty and the next call searches again.
        /// </summary>
        string _nomeCertificadoEmpresa = string.Empty;
        /// <summary>
        /// Set by enviaLote to the key produced in its first phase, once the main build finishes
        /// without an exception.
        /// </summary>
        string _chaveNFE;
        /// <summary>
        /// Highest pending Conhecimento number found by intervaloNotas, or 0 when there is none.
        /// </summary>
        int _notaFinal;
        /// <summary>
        /// Set to true by each enviaLote path that returns an empty string. It is not cleared
        /// anywhere in this file.
        /// </summary>
        bool _flagErroNota;
        bool GerarPDF;
        #endregion

        #region .: Construtor :.
        /// <summary>
        /// Carrega os parâmetros de CT-e da empresa e filial e o intervalo de Conhecimentos pendentes.
        /// </summary>
        public FormEnvioNF(int empresa, int filial, string usuario, string sessao)
        {
            // Must run first, because intervaloNotas and montaGradeResumo write to controls that
            // InitializeComponent creates.
            InitializeComponent();
            _empresa = empresa;
            _filial = filial;
            _usuarioAmbiente = usuario;
            _sessaoAmbiente = sessao;
            // The session must be on Classe before ConexaoBanco is called on the next lines.
            Classe.Sessao = sessao;
            // ConnectionStrings returns null for an unknown session name, so the ConnectionString
            // access throws NullReferenceException, and the form is never built.
            _StringConexao = ConfigurationManager.ConnectionStrings[sessao].ConnectionString;

            OracleConnection conexao = Classe.ConexaoBanco();
            // Named bind variables (:p_empresa, :p_filial) match the parameters added below by
            // name.
            OracleCommand cmd = new OracleCommand("select tipo_ambiente, tipo_layout, pasta_nfe, sigla_ws, proxy, proxy_usuario, proxy_senha, " +
                                                  "licenca_bibl_cte, cnpj, serie_cte from sist_empresa " +
                                                  "where empresa = :p_empresa and filial = :p_filial", conexao);
            cmd.Parameters.Add("p_empresa", OracleType.Number).Value = _empresa;
            cmd.Parameters.Add("p_filial", OracleType.Number).Value = _filial;
            try
            {
                conexao.Open();
                OracleDataReader dr = cmd.ExecuteReader();
                // With several matching rows the last one read wins. With none, every field keeps
                // its default: 0 for the ints and null for the strings, including _numeroSerie.
                while (dr.Read())
                {
                    // ToString turns a NULL column into "", and Convert.ToInt32("") throws
                    // FormatException. That exception leaves the constructor after the finally
                    // block has closed the connection.
                    _tipoAmbiente = Convert.ToInt32(dr["tipo_ambiente"].ToString());
                    _tipoLayout = Convert.ToInt32(dr["tipo_layout"].ToString());
                    _pastaNFE = dr["pasta_nfe"].ToString();
                    _siglaWS = dr["sigla_ws"].ToString();
                    _proxy = dr["proxy"].ToString();
                    _usuario = dr["proxy_usuario"].ToString();
                    _senha = dr["proxy_senha"].ToString();
                    _licenca_bibl_cte = dr["licenca_bibl_cte"].ToString();
                    emi_CNPJ = dr["cnpj"].ToString();
                    _numeroSerie = dr["serie_cte"].ToString();
                }
            }
            finally
            {
                // Runs on success and on exception, so the command and connection are released
                // before any error propagates.
                cmd.Dispose();
                conexao.Close();
                conexao.Dispose();
            }

            // The grid is reset before the range lookup. intervaloNotas depends on _numeroSerie
            // having been loaded above.
            montaGradeResumo();
            intervaloNotas();
        }
        #endregion

        #region .: Métodos :.
        /// <summary>
        /// Coloca nos campos o intervalo dos Conhecimentos da série ainda não autorizados; o maior
        /// deles é o limite do lote.
        /// </summary>
        void intervaloNotas()
        {
            OracleConnection conexao = Classe.ConexaoBanco();
            // An aggregate without GROUP BY always returns one row. When no Conhecimento matches,
            // min and max are NULL and both text boxes end up as "". Only rows with situacao 0
            // that are not yet authorized count.
            OracleCommand cmd = new OracleCommand("select min(conhecimento) nf_inicial, max(conhecimento) nf_final from coml_cte " +
                                                  "where empresa = :p_empresa and filial = :p_filial and serie = :p_serie " +
                                                  "and situacao = 0 and cte_autorizada <> 'S'", conexao);
            cmd.Parameters.Add("p_empresa", OracleType.Number).Value = _empresa;
            cmd.Parameters.Add("p_filial", OracleType.Number).Value = _filial;
            // _numeroSerie is bound as text, so it must match the stored série exactly.
            cmd.Parameters.Add("p_serie", OracleType.VarChar).Value = _numeroSerie;
            try
            {
                conexao.Open();
                OracleDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    txtNFinicial.Text = dr["nf_inicial"].ToString();
                    txtNFfinal.Text = dr["nf_final"].ToString();
                }
            }
            finally
            {
                cmd.Dispose();
                conexao.Close();
                conexao.Dispose();
            }
            // The série is shown even when no pending Conhecimento was found.
            txtSerieLote.Text = _numeroSerie;
            // An empty field gives 0. Otherwise the text is parsed, so a maximum of 1520 gives
            // _notaFinal = 1520.
            _notaFinal = txtNFfinal.Text == "" ? 0 : Convert.ToInt32(txtNFfinal.Text);
        }

        /// <summary>
        /// Esvazia a grade até a linha de títulos: 4 é a seleção do Conhecimento e 6 e 9 marcam os
        /// que terão PDF.
        /// </summary>
        void montaGradeResumo()
        {
            // The column count follows this array, so adding a title adds a column. Index 7 has an
            // empty caption.
            string[] titulos = { "Conhecimento", "Série", "Emissão", "Chave de Acesso", "Selecionar", "Impressa", "PDF", "", "Relatório", "PDF Relatório" };
            // Dropping every row after the first clears earlier results while keeping the caption
            // row.
            _gridResumo.Rows.Count = 1;
            _gridResumo.Cols.Count = titulos.Length;
            for (int i = 0; i < titulos.Length; i++)
            {
                _gridResumo.Cols[i].Caption = titulos[i];
            }
            // Widens column 3 so the access key fits.
            _gridResumo.Cols[3].Width = 256;
            _gridResumo.Cols[6].DataType = typeof(bool);
            _gridResumo.Cols[9].DataType = typeof(bool);
        }

        /// <summary>
        /// Nome do certificado com chave privada do repositório "My" do usuário cujo assunto
        /// contém o CNPJ; "" quando não há.
        /// </summary>
        string nomeCertificado(string nome, string cnpj)
        {
            // Only the current user's personal store is searched, not the machine store.
            X509Store repositorio = new X509Store("My", StoreLocation.CurrentUser);
            repositorio.Open(OpenFlags.ReadOnly);
            try
            {
                // Enumeration stops at the first certificate that has a private key and whose
                // subject contains the CNPJ as a substring. A CNPJ with punctuation will not match
                // a subject that holds only digits.
                foreach (X509Certificate2 certificado in repositorio.Certificates)
                {
                    if (certificado.HasPrivateKey && certificado.Subject.Contains(cnpj))
                    {
                        // Returns the full distinguished-name subject string, not a friendly name.
                        // enviaLote passes this string to infCTeSupl.
                        return certificado.Subject;
                    }
                }
            }
            finally
            {
                // The finally block closes the store even when the loop returns early with a
                // match.
                repositorio.Close();
            }
            return string.Empty;
        }

        /// <summary>
        /// Grava na pasta o XML processado do Conhecimento; false quando ele não tem XML.
        /// </summary>
        bool geraXml(string nota, string serie, string pasta)
        {
            string xml = "";
            OracleConnection conexao = Classe.ConexaoBanco();
            // Fetches the stored processed XML (xml_proccte) of one Conhecimento.
            OracleCommand cmd = new OracleCommand("select xml_proccte from coml_cte where empresa = :p_empresa and filial = :p_filial " +
                                                  "and conhecimento = :p_nota and serie = :p_serie", conexao);
            cmd.Parameters.Add("p_empresa", OracleType.Number).Value = _empresa;
            cmd.Parameters.Add("p_filial", OracleType.Number).Value = _filial;
            cmd.Parameters.Add("p_nota", OracleType.Number).Value = nota;
            cmd.Parameters.Add("p_serie", OracleType.VarChar).Value = serie;
            try
            {
                conexao.Open();
                OracleDataReader dr = cmd.ExecuteReader();
                // If several rows match, the last one wins. A NULL column yields "", which the
                // check below treats as no XML.
                while (dr.Read())
                {
                    xml = dr["xml_proccte"].ToString();
                }
            }
            finally
            {
                cmd.Dispose();
                conexao.Close();
                conexao.Dispose();
            }
            // Both no row and an empty or NULL column return false without creating any file.
            if (xml == "")
            {
                return false;
            }
            // The file name joins nota, serie and a fixed suffix. For example, nota "1520" and
            // serie "1" give "1520_1-procCTe.xml".
            GravaArquivo(pasta, nota + "_" + serie + "-procCTe.xml", xml);
            return true;
        }

        /// <summary>
        /// Writes conteudo to pasta\arquivo and overwrites any existing file. File.WriteAllText
        /// uses UTF-8 without a byte order mark.
        /// </summary>
        void GravaArquivo(string pasta, string arquivo, string conteudo)
        {
            // Directory.CreateDirectory also creates any missing parent folders, so a nested path
            // works on first use.
            if (!System.IO.Directory.Exists(pasta))
            {
                System.IO.Directory.CreateDirectory(pasta);
            }
            System.IO.File.WriteAllText(System.IO.Path.Combine(pasta, arquivo), conteudo);
        }
        #endregion

        #region "cte xml 3.00 02/11/2021"        
        /// <summary>
        /// Builds the CT-e XML for Conhecimento pConhecimento of _numeroSerie. It returns the XML,
        /// or "" after reporting an error. Phase one gets the key parts, and phase two reads the
        /// cur_cte row and assembles every group. The key update and the file write run only after
        /// phase two succeeds.
        /// </summary>
        string enviaLote(int pConhecimento)
        {
            // pCodigoNumericoCT and pDigitoVerificador are set in phase one and passed to
            // identificador300 in phase two.
            int pCodigoNumericoCT = 0;
            int pDigitoVerificador = 0;
            // pRetornoQrCode and pSignatureValue are passed by ref to infCTeSupl, which can update
            // them.
            int pRetornoQrCode = 0;
            string _xml = "";
            // pRetornoChave receives the message from CriaChaveCTeNovo, which is reported when
            // that call fails. It is later passed by ref to infCTeSupl. pChave is the access key
            // used by the QR data, the XML and the coml_cte update.
            string pRetornoChave = "";
            string pChave = "";
            
            // The session is set again so the connections below use the form's session even if
            // Classe.Sessao was changed elsewhere.
            Classe.Sessao = _sessaoAmbiente;
            System.Data.OracleClient.OracleConnection conn = Classe.ConexaoBanco();

            // ConexaoComando gives a command for the named procedure. Connection and CommandType
            // are set here before execution.
            System.Data.OracleClient.OracleCommand cmd = Classe.ConexaoComando("pkgNFE.cte_chave");
            cmd.Connection = conn;
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 5).Value = _empresa;
            cmd.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 5).Value = _filial;
            cmd.Parameters.Add("p_Conhecimento", System.Data.OracleClient.OracleType.Number, 50).Value = pConhecimento;
            cmd.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 5).Value = _numeroSerie;
            // The procedure returns its rows through this REF CURSOR output parameter, and
            // ExecuteReader reads that cursor.
            cmd.Parameters.Add("cur_cte_chave", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;
            try
            {
                conn.Open();
                System.Data.OracleClient.OracleDataReader dr;
                // pChave, pCodigoNumericoCT and pDigitoVerificador take their values from the last
                // row read. If cur_cte_chave returns no rows they keep "" and 0, and those are the
                // values used later in the identificador, the QR data and the key update.
                dr = cmd.ExecuteReader(); while (dr.Read())
                {
                    string pUF = dr["cUF"].ToString();
                    string pAno = dr["ano"].ToString();
                    string pMes = dr["mes"].ToString();
                    string pCNPJ = dr["cnpj"].ToString();
                    string pModelo = dr["modelo"].ToString();
                    string pSerie = dr["serie"].ToString();
                    string pNumero = dr["numero"].ToString();
                    string pTipoEmissao = dr["tpemis"].ToString();
                    string pCodigoSeguranca = dr["codigoseguranca"].ToString();
                    string pCodigoNumerico = "";
                    string pDV = "";

                    // A nonzero return means the key could not be built. The out parameters fill
                    // the key (pChave), the numeric code, the check digit and the message.
                    long RetornoDLL_chave = CTeUtil.CriaChaveCTeNovo(pUF, pAno, pMes, pCNPJ, pModelo, pSerie, pNumero, pTipoEmissao, pCodigoSeguranca, out pRetornoChave, out pCodigoNumerico, out pDV, out pChave);
                    if (RetornoDLL_chave != 0)
                    {                        
                        _flagErroNota = true;
                        _formErroNF.dadosGradeResumo(pConhecimento, _numeroSerie, "Gerando chave cte DLL: ", pRetornoChave, "");
                        // The return inside the try still runs the finally below, so the command
                        // is disposed and the connection closed.
                        return "";
                    }
                    // pCodigoNumericoCT holds the numeric code (cCT) produced with the key.
                    // Convert.ToInt32 throws on a non-numeric value, and the catch below reports
                    // that as a key error.
                    pCodigoNumericoCT = Convert.ToInt32(pCodigoNumerico);
                    // A non-numeric check digit throws FormatException, which the catch below
                    // reports as a key error.
                    pDigitoVerificador = Convert.ToInt32(pDV);
                }
            }
            catch (Exception ex1)
            {
                // Cleanup runs here and again in the finally block, so the command and connection
                // are disposed twice on this path.
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                _flagErroNota = true;                  
                // The label "Gerando chave cte : " tells apart exceptions, such as a DB error or
                // bad number, from a nonzero library return reported above.
                _formErroNF.dadosGradeResumo(pConhecimento, _numeroSerie, "Gerando chave cte : ", ex1.Message, "");
                return "";
            }

            finally
            { cmd.Dispose(); conn.Close(); conn.Dispose(); }

            // _op records the build stage reached and appears in the message of the outer catch. A
            // double allows sub-stages such as 30.1. For example, a NULL VALOR_CARGA throws after
            // _op = 22, so the message starts "Gerando Cte : 22".
            double _op = 0;
            // The phase-one command and connection were disposed in its finally block, so fresh
            // ones are created and assigned to the same variables.
            conn = Classe.ConexaoBanco();
            cmd = Classe.ConexaoComando("pkgNFE.cte");
            cmd.Connection = conn;
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 5).Value = _empresa;
            cmd.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 5).Value = _filial;
            cmd.Parameters.Add("p_Conhecimento", System.Data.OracleClient.OracleType.Number, 50).Value = pConhecimento;
            cmd.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 5).Value = _numeroSerie;
            cmd.Parameters.Add("cur_cte", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;
            try
            {
                conn.Open();
                System.Data.OracleClient.OracleDataReader dr;
                dr = cmd.ExecuteReader(); 
                // Each cur_cte row rebuilds every group and overwrites _xml, so the last row
                // determines the result. With no row, _xml stays "".
                while (dr.Read())
                {
                    _op = 1;
                    // Convert.ToInt32 on column text throws FormatException for a NULL column. The
                    // outer catch reports it with the current _op.
                    int pUF = Convert.ToInt32(dr["CUF"].ToString());
                    string pcFOP = dr["cfop"].ToString();
                    string pNatOP = dr["NATOP"].ToString();
                    Convert.ToInt32(dr["FORPAG"].ToString());
                    int pModelo = Convert.ToInt32(dr["MOD"].ToString());
                    int pSerie = Convert.ToInt32(dr["SERIE"].ToString());
                    int pNumero = Convert.ToInt32(dr["NCT"].ToString());
                    Convert.ToDateTime(dr["DHEMI"].ToString());
                    // The emission date-time passed to identificador300 is the DHEMI_300 text
                    // exactly as the procedure returns it.
                    string pdhEmi = dr["DHEMI_300"].ToString();
                    int pTipoImpressao = Convert.ToInt32(dr["TPIMP"].ToString());
                    int pTipoEmissao = Convert.ToInt32(dr["TPEMIS"].ToString());
                    // The ambiente comes from the sist_empresa settings, not from the cur_cte row.
                    int pAmbiente = _tipoAmbiente;
                    int pTipoCTe = Convert.ToInt32(dr["TPCTE"].ToString());
                    int pProcessoEmissao = Convert.ToInt32(dr["PROCEMI"].ToString());
                    dr["VERPROC"].ToString();
                    string pCMunEnv = dr["CMUNENV"].ToString();
                    string pXMunEnv = dr["XMUNENV"].ToString();
                    string pUFEnv = dr["UFENV"].ToString();
                    string pModal = dr["MODAL"].ToString();
                    int pTipoServico = Convert.ToInt32(dr["TPSERV"].ToString());
                    string pCMunIni = dr["CMUNINI"].ToString();
                    string pXMunIni = dr["XMUNINI"].ToString();
                    string pUFIni = dr["UFINI"].ToString();
                    string pCMunFim = dr["CMUNFIM"].ToString();
                    string pXMunFim = dr["XMUNFIM"].ToString();
                    string pUFFim = dr["UFFIM"].ToString();
                    int pRetira = Convert.ToInt32(dr["RETIRA"].ToString());
                    string pxDetRetira = dr["XDETRETIRA"].ToString();
                    _op = 2;
                    string pCNPJ = dr["CNPJ"].ToString();
                    string pInscEstadual = dr["IE"].ToString();
                    string pxNome = dr["XNOME"].ToString();
                    // In ambiente 2 the emitter name becomes the fixed homologação text. The same
                    // swap is applied to remetente and destinatário but not to tomador, expedidor
                    // or recebedor.
                    if (pAmbiente == 2)
                    {
                        pxNome = "CT-E EMITIDO EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
                    }

                    string pxFant_Opc = dr["XFANT_OPC"].ToString();
                    string pxLgr = dr["XLGR"].ToString();
                    string pNRO = dr["NRO"].ToString();
                    string pXCpl_Opc = dr["XCPL_OPC"].ToString();
                    string pXBairro = dr["XBAIRRO"].ToString();
                    string pCMun = dr["CMUN"].ToString();
                    string pXMun = dr["XMUN"].ToString();
                    string pCEP_Opc = dr["CEP_OPC"].ToString();
                    string pUFEmit = dr["UF"].ToString();
                    string pFone_Opc = dr["FONE_OPC"].ToString();
                    dr["EMAIL_OPC"].ToString();
                    DateTime pEntregaDT = DateTime.MinValue;
                    string pEntregaStr = "";
                    // The toma code is passed as the first argument to tomador300.
                    int pToma = Convert.ToInt32(dr["toma"].ToString());

                    string obscontribuinte = dr["OBS_CONTRIBUINTE"].ToString();
                    string obsfisco = dr["OBS_FISCAL"].ToString();
                    string obsregimecarga = dr["OBS_geral"].ToString();
                    // These hold client codes. An empty code skips that party's lookup, and its
                    // XML group stays "".
                    string pREMETENTE = dr["REMETENTE"].ToString();
                    string pEXPEDIDOR = dr["EXPEDIDOR"].ToString();
                    string pRECEBEDOR = dr["RECEBEDOR"].ToString();
                    string pDESTINATARIO = dr["DESTINATARIO"].ToString();

                    _op = 3;

                    System.Data.OracleClient.OracleConnection conCliente = Classe.ConexaoBanco();
                    System.Data.OracleClient.OracleCommand cmdCliente = Classe.ConexaoComando("pkgNFE.CTE_CLIENTE");
                    cmdCliente.Connection = conCliente;

                    _op = 4;

                    string p_cliente = "";
                    // A missing tomador column, or any other read error, is swallowed, so
                    // p_cliente stays "" and the else branch supplies "0".
                    try {p_cliente = dr["tomador"].ToString();}
                    catch { }
                    _op = 5;
                    string pToma04Opc = "";

                    // indIEToma is passed to identificador300. It starts at 1 and becomes 9 when
                    // the tomador has no IE, or 2 when the IE is the literal "ISENTO". The two
                    // checks cannot both match, so their order does not matter.
                    int indIEToma = 1;
                    // Only a non-empty tomador code triggers the pkgNFE.CTE_CLIENTE lookup. The
                    // same procedure is called later for each other party with a different
                    // p_cliente.
                    if (p_cliente.Length > 0)
                    {
                        cmdCliente.CommandType = System.Data.CommandType.StoredProcedure;
                        cmdCliente.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 5).Value = _empresa;
                        cmdCliente.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 5).Value = _filial;
                        cmdCliente.Parameters.Add("p_Conhecimento", System.Data.OracleClient.OracleType.Number, 50).Value = pConhecimento;
                        cmdCliente.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 5).Value = _numeroSerie;
                        // The client code read as text is bound to a Number parameter, so it must
                        // be numeric.
                        cmdCliente.Parameters.Add("p_cliente", System.Data.OracleClient.OracleType.Number, 50).Value = p_cliente;
                        cmdCliente.Parameters.Add("cur_CTE_CLIENTE", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;

                        try
                        {
                            conCliente.Open();
                            System.Data.OracleClient.OracleDataReader drCliente;
                            drCliente = cmdCliente.ExecuteReader();

                            while (drCliente.Read())
                            {

                                string p_CNPJ_Tomador = drCliente["CNPJ"].ToString();
                                string p_CPF = drCliente["CPF"].ToString();
                                // The choice depends only on the CPF column's length. Above 11
                                // characters the value is treated as a CNPJ, so the CPF is
                                // cleared. Otherwise the CNPJ is cleared, so an 11-character CPF
                                // is kept and sent alone.
                                if (p_CPF.Length > 11) { p_CPF = ""; } else { p_CNPJ_Tomador = ""; }

                                string p_IE = "";
                                string p_xNome = "";
                                string p_xFant = "";
                                string p_fone = "";
                                string p_xLgr = "";
                                string p_Numero = "";
                                string p_xCpl = "";
                                string p_xBairro = "";
                                string p_cMun = "";
                                string p_xMun = "";
                                string p_CEP = "";
                                string p_UF = "";
                                string p_cPais = "";
                                string p_xPais = "";
                                string p_email = "";
                                p_IE = drCliente["IE"].ToString();
                                p_xNome = drCliente["xNome"].ToString();
                                p_xFant = drCliente["xFant_Opc"].ToString();
                                p_fone = drCliente["fone_Opc"].ToString();
                                p_xLgr = drCliente["xLgr"].ToString();
                                p_Numero = drCliente["nro"].ToString();
                                p_xCpl = drCliente["xCpl_Opc"].ToString();
                                p_xBairro = drCliente["xBairro"].ToString();
                                p_cMun = drCliente["cMun"].ToString();
                                p_xMun = drCliente["xMun"].ToString();
                                p_CEP = drCliente["CEP_Opc"].ToString();
                                p_UF = drCliente["UF"].ToString();
                                p_cPais = drCliente["cPais_Opc"].ToString();
                                p_xPais = drCliente["xPais_Opc"].ToString();
                                p_email = drCliente["email_Opc"].ToString();

                                if (p_IE.Length == 0)
                                { indIEToma = 9; }

                                if (p_IE == "ISENTO")
                                { indIEToma = 2; }

                                // Each row replaces pToma04Opc, so with several client rows only
                                // the last one's group is used.
                                pToma04Opc = CTeUtil.tomador300(pToma, p_CNPJ_Tomador, p_CPF, p_IE,
                                                        p_xNome, p_xFant, p_fone, p_xLgr, p_Numero, p_xCpl, p_xBairro, p_cMun,
                                                        p_xMun, p_CEP, p_UF, p_cPais, p_xPais, p_email);

                            }
                        }
                        catch (Exception ex1)
                        {
                            cmdCliente.Dispose();
                            conCliente.Close();
                            conCliente.Dispose();
                            _flagErroNota = true;
                            // This path reports only to _formErroNF. The remetente, expedidor,
                            // recebedor, destinatário, notes and duplicatas catches also show a
                            // MessageBox.
                            _formErroNF.dadosGradeResumo(pConhecimento, _numeroSerie, "Buscando dados do Tomador: ", ex1.Message, "");
                            return "";
                        }
                        finally
                        {
                            cmdCliente.Dispose();
                            conCliente.Close();
                            conCliente.Dispose();
                        }
                    }
                    else 
                    {
                        // FRETE CIF INFORMAR 0=REMETENTE OU 3= CLIENTE TOMADOR
                        pToma04Opc = "0";
                    }

                    _op = 6;
                    string pXObs1COBR = "";
                    string pXObs2COBR = "";
                    string pXObs3COBR = "";
                    string pXObs4COBR = "";
                    string pXObs5COBR = "";
                    string pXObs6COBR = "";
                    string pXObs7COBR = "";
                    string pXObs8COBR = "";
                    string pXObs9COBR = "";

                    string pXObsStr1 = "";
                    string pXObsStr2 = "";
                    string pXObsStr3 = "";

                    // The same two variables are reused for both observation groups: first the
                    // label "Observações" with the contribuinte text, then "ObsFisco" with the
                    // fisco text.
                    pXObs1COBR = "Observações";
                    pXObs2COBR = obscontribuinte;
                    // Text longer than 160 characters is cut to its first 160. A 200-character
                    // note loses its last 40 characters.
                    if (pXObs2COBR.Length > 160) { pXObs2COBR = pXObs2COBR.Substring(0, 160); }
                    pXObsStr2 = CTeUtil.obsCont(pXObs1COBR, pXObs2COBR);

                    _op = 7;
                    pXObs1COBR = "ObsFisco";
                    pXObs2COBR = obsfisco;
                    // The fisco note gets the same 160-character cut before obsFisco builds its
                    // group.
                    if (pXObs2COBR.Length > 160) { pXObs2COBR = pXObs2COBR.Substring(0, 160); }
                    pXObsStr3 = CTeUtil.obsFisco(pXObs1COBR, pXObs2COBR);

                    _op = 8;
                    // The general note and the contribuinte note are joined with no separator and
                    // no length cut, so "A" and "B" become "AB".
                    pXObsStr1 = obsregimecarga + obscontribuinte;

                    // pXObs3COBR through pXObs9COBR are all still "", so only the three
                    // observation strings carry content.
                    string pComplementares = CTeUtil.compl(pXObs3COBR, pXObs4COBR, pXObs5COBR, pXObs6COBR,
                                                      pXObs7COBR, pXObs8COBR, pXObs9COBR, pXObsStr1,
                                                      pXObsStr2, pXObsStr3);

                    _op = 9;
                    // Combines the row's header fields with the phase-one numeric code and check
                    // digit, the indIEToma value and the tomador group built above.
                    string pIdentificador = CTeUtil.identificador300(pUF, pCodigoNumericoCT, pcFOP,
                                                             pNatOP, pModelo, pSerie,
                                                             pNumero, pdhEmi,
                                                             pTipoImpressao, pTipoEmissao,
                                                             pDigitoVerificador, pAmbiente, pTipoCTe,
                                                             pProcessoEmissao, "3", "",
                                                             pCMunEnv, pXMunEnv,
                                                             pUFEnv, pModal,
                                                             pTipoServico, pCMunIni,
                                                             pXMunIni, pUFIni,
                                                             pCMunFim, pXMunFim,
                                                             pUFFim, pRetira,
                                                             pxDetRetira, indIEToma, pToma04Opc, "", pEntregaStr);

                    _op = 10;
                    string pEmitente = "";
                    
                    // The query text is built by concatenating _empresa and _filial. It must
                    // return a single value for DBRetornaValor.
                    // DBRetornaValor returns the regime as text. An empty result or "1" gives CRT
                    // "1". Any other non-empty value gives CRT "3", so CRT "2" is never produced
                    // here.
                    string pRegimeTributação = Classe.DBRetornaValor(" select to_char(regime_apuracao) " +
                    " from sist_empresa " +
                    " where empresa = " + _empresa + " and filial = " + _filial);
                    //código de Regime Tributário (CRT):
                    //1 – Simples Nacional;
                    //2 – Simples Nacional, excesso de sublimite de receita bruta;
                    //3 – Regime Normal. (v2.0).
                    string pregimeimposto = "1";
                                        
                    // For example, a stored regime of "2" gives "3", while "1" or an empty result
                    // keeps "1".
                    if (pRegimeTributação.Length>0 && !(pRegimeTributação == "1"))
                    {pregimeimposto = "3";}

                    // The IE argument after the CNPJ is passed as "". The name is the homologação
                    // text when ambiente is 2.
                    pEmitente = CTeUtil.emitenteCRT(pCNPJ, pInscEstadual, "", pxNome,
                                            pxFant_Opc, pxLgr, pNRO, pXCpl_Opc, pXBairro,
                                            pCMun, pXMun, pCEP_Opc, pUFEmit, pFone_Opc, pregimeimposto);

                    _op = 11;
                    string pRemetente = "";
                    if (pREMETENTE.Length > 0)
                    {
                        // Same lookup as the tomador, but with the remetente code. Empty CPF/CNPJ
                        // and IE handling follows the same length rule.
                        System.Data.OracleClient.OracleConnection conCliRemetente = Classe.ConexaoBanco();
                        System.Data.OracleClient.OracleCommand cmdCliRemetente = Classe.ConexaoComando("pkgNFE.CTE_CLIENTE");
                        cmdCliRemetente.Connection = conCliRemetente;

                        cmdCliRemetente.CommandType = System.Data.CommandType.StoredProcedure;
                        cmdCliRemetente.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 5).Value = _empresa;
                        cmdCliRemetente.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 5).Value = _filial;
                        cmdCliRemetente.Parameters.Add("p_Conhecimento", System.Data.OracleClient.OracleType.Number, 50).Value = pConhecimento;
                        cmdCliRemetente.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 5).Value = _numeroSerie;
                        cmdCliRemetente.Parameters.Add("p_cliente", System.Data.OracleClient.OracleType.Number, 50).Value = pREMETENTE;
                        cmdCliRemetente.Parameters.Add("cur_CTE_CLIENTE", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;

                        try
                        {
                            conCliRemetente.Open();
                            System.Data.OracleClient.OracleDataReader drCliRemetente;
                            drCliRemetente = cmdCliRemetente.ExecuteReader();
                            while (drCliRemetente.Read())
                            {

                                string p_CNPJ = drCliRemetente["CNPJ"].ToString();
                                string p_CPF = drCliRemetente["CPF"].ToString();
                                // As with the tomador, only the CPF length decides which document
                                // is sent: more than 11 characters keeps the CNPJ.
                                if (p_CPF.Length > 11) {  p_CPF = ""; } else { p_CNPJ = "";}
                                string p_IE = "";
                                string p_xNome = "";
                                string p_xFant = "";
                                string p_fone = "";
                                string p_xLgr = "";
                                string p_Numero = "";
                                string p_xCpl = "";
                                string p_xBairro = "";
                                string p_cMun = "";
                                string p_xMun = "";
                                string p_CEP = "";
                                string p_UF = "";
                                string p_cPais = "";
                                string p_xPais = "";
                                string p_email = "";
                                p_IE = drCliRemetente["IE"].ToString();
                                p_xNome = drCliRemetente["xNome"].ToString();
                                p_xFant = drCliRemetente["xFant_Opc"].ToString();
                                p_fone = drCliRemetente["fone_Opc"].ToString();
                                p_xLgr = drCliRemetente["xLgr"].ToString();
                                p_Numero = drCliRemetente["nro"].ToString();
                                p_xCpl = drCliRemetente["xCpl_Opc"].ToString();
                                p_xBairro = drCliRemetente["xBairro"].ToString();
                                p_cMun = drCliRemetente["cMun"].ToString();
                                p_xMun = drCliRemetente["xMun"].ToString();
                                p_CEP = drCliRemetente["CEP_Opc"].ToString();
                                p_UF = drCliRemetente["UF"].ToString();
                                p_cPais = drCliRemetente["cPais_Opc"].ToString();
                                p_xPais = drCliRemetente["xPais_Opc"].ToString();
                                p_email = drCliRemetente["email_Opc"].ToString();
                                if (pAmbiente == 2)
                                {
                                    p_xNome = "CT-E EMITIDO EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
                                }

                                // Each row overwrites pRemetente, so the last row's group is used.
                                pRemetente = CTeUtil.remetente300(p_CNPJ, p_CPF, p_IE,
                                                                   p_xNome, p_xFant, p_fone, p_xLgr, p_Numero, p_xCpl, p_xBairro, p_cMun,
                                                                   p_xMun, p_CEP, p_UF, p_cPais, p_xPais, p_email);
                            }
                        }
                        catch (Exception ex1)
                        {
                            cmdCliRemetente.Dispose();
                            conCliRemetente.Close();
                            conCliRemetente.Dispose();
                            // A dialog is shown before the error row is sent. In unattended
                            // batches this blocks until the user closes it.
                            MessageBox.Show("Buscando dados do Remetente: " + ex1.Message);
                            _flagErroNota = true;
                            _formErroNF.dadosGradeResumo(pConhecimento, _numeroSerie, "Buscando dados do Remetente: ", ex1.Message, "");
                            return "";
                        }
                        finally
                        {
                            cmdCliRemetente.Dispose();
                            conCliRemetente.Close();
                            conCliRemetente.Dispose();
                        }
                    }

                    _op = 12;
                    // Expedidor lookup. Its group is built from CPF/CNPJ, IE, name, phone, address
                    // and e-mail, and the name is passed as read even in ambiente 2.
                    string pExpedidor = "";
                    if (pEXPEDIDOR.Length > 0)
                    {
                        System.Data.OracleClient.OracleConnection conCliExpedidor = Classe.ConexaoBanco();
                        System.Data.OracleClient.OracleCommand cmdCliExpedidor = Classe.ConexaoComando("pkgNFE.CTE_CLIENTE");
                        cmdCliExpedidor.Connection = conCliExpedidor;

                        cmdCliExpedidor.CommandType = System.Data.CommandType.StoredProcedure;
                        cmdCliExpedidor.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 5).Value = _empresa;
                        cmdCliExpedidor.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 5).Value = _filial;
                        cmdCliExpedidor.Parameters.Add("p_Conhecimento", System.Data.OracleClient.OracleType.Number, 50).Value = pConhecimento;
                        cmdCliExpedidor.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 5).Value = _numeroSerie;
                        cmdCliExpedidor.Parameters.Add("p_cliente", System.Data.OracleClient.OracleType.Number, 50).Value = pEXPEDIDOR;
                        cmdCliExpedidor.Parameters.Add("cur_CTE_CLIENTE", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;

                        try
                        {
                            conCliExpedidor.Open();
                            System.Data.OracleClient.OracleDataReader drCliExpedidor;
                            drCliExpedidor = cmdCliExpedidor.ExecuteReader();
                            while (drCliExpedidor.Read())
                            {

                                string p_CNPJ = drCliExpedidor["CNPJ"].ToString();
                                string p_CPF = drCliExpedidor["CPF"].ToString();
                                // The same CPF-length rule picks the document for the expedidor.
                                if (p_CPF.Length > 11) {  p_CPF = "";} else {p_CNPJ = ""; }
                                string p_IE = "";
                                string p_xNome = "";
                                string p_fone = "";
                                string p_xLgr = "";
                                string p_Numero = "";
                                string p_xCpl = "";
                                string p_xBairro = "";
                                string p_cMun = "";
                                string p_xMun = "";
                                string p_CEP = "";
                                string p_UF = "";
                                string p_cPais = "";
                                string p_xPais = "";
                                string p_email = "";
                                p_IE = drCliExpedidor["IE"].ToString();
                                p_xNome = drCliExpedidor["xNome"].ToString();
                                drCliExpedidor["xFant_Opc"].ToString();
                                p_fone = drCliExpedidor["fone_Opc"].ToString();
                                p_xLgr = drCliExpedidor["xLgr"].ToString();
                                p_Numero = drCliExpedidor["nro"].ToString();
                                p_xCpl = drCliExpedidor["xCpl_Opc"].ToString();
                                p_xBairro = drCliExpedidor["xBairro"].ToString();
                                p_cMun = drCliExpedidor["cMun"].ToString();
                                p_xMun = drCliExpedidor["xMun"].ToString();
                                p_CEP = drCliExpedidor["CEP_Opc"].ToString();
                                p_UF = drCliExpedidor["UF"].ToString();
                                p_cPais = drCliExpedidor["cPais_Opc"].ToString();
                                p_xPais = drCliExpedidor["xPais_Opc"].ToString();
                                p_email = drCliExpedidor["email_Opc"].ToString();

                                // Each row overwrites pExpedidor, so the last row's group is used.
                                pExpedidor = CTeUtil.expedidor300(p_CNPJ, p_CPF, p_IE,
                                                                         p_xNome, p_fone, p_xLgr, p_Numero, p_xCpl, p_xBairro, p_cMun,
                                                                         p_xMun, p_CEP, p_UF, p_cPais, p_xPais, p_email);

                            }
                        }
                        catch (Exception ex1)
                        {
                            cmdCliExpedidor.Dispose();
                            conCliExpedidor.Close();
                            conCliExpedidor.Dispose();
                            MessageBox.Show("Buscando dados do Expedidor: " + ex1.Message);
                            _flagErroNota = true;
                            _formErroNF.dadosGradeResumo(pConhecimento, _numeroSerie, "Buscando dados do Expedidor: ", ex1.Message, "");
                            return "";
                        }
                        finally
                        {
                            cmdCliExpedidor.Dispose();
                            conCliExpedidor.Close();
                            conCliExpedidor.Dispose();
                        }
                    }

                    _op = 13;
                    string pRecebedor = "";
                    // Recebedor lookup. It builds the same set of fields as the expedidor, also
                    // without the homologação name swap.
                    if (pRECEBEDOR.Length > 0)
                    {
                        System.Data.OracleClient.OracleConnection conCliRecebedor = Classe.ConexaoBanco();
                        System.Data.OracleClient.OracleCommand cmdCliRecebedor = Classe.ConexaoComando("pkgNFE.CTE_CLIENTE");
                        cmdCliRecebedor.Connection = conCliRecebedor;

                        cmdCliRecebedor.CommandType = System.Data.CommandType.StoredProcedure;
                        cmdCliRecebedor.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 5).Value = _empresa;
                        cmdCliRecebedor.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 5).Value = _filial;
                        cmdCliRecebedor.Parameters.Add("p_Conhecimento", System.Data.OracleClient.OracleType.Number, 50).Value = pConhecimento;
                        cmdCliRecebedor.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 5).Value = _numeroSerie;
                        cmdCliRecebedor.Parameters.Add("p_cliente", System.Data.OracleClient.OracleType.Number, 50).Value = pRECEBEDOR;
                        cmdCliRecebedor.Parameters.Add("cur_CTE_CLIENTE", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;

                        try
                        {
                            conCliRecebedor.Open();
                            System.Data.OracleClient.OracleDataReader drCliRecebedor;
                            drCliRecebedor = cmdCliRecebedor.ExecuteReader();
                            while (drCliRecebedor.Read())
                            {

                                string p_CNPJ = drCliRecebedor["CNPJ"].ToString();
                                string p_CPF = drCliRecebedor["CPF"].ToString();
                                // The same CPF-length rule picks the document for the recebedor.
                                if (p_CPF.Length > 11) {  p_CPF = ""; } else { p_CNPJ = "";}
                                string p_IE = "";
                                string p_xNome = "";
                                string p_fone = "";
                                string p_xLgr = "";
                                string p_Numero = "";
                                string p_xCpl = "";
                                string p_xBairro = "";
                                string p_cMun = "";
                                string p_xMun = "";
                                string p_CEP = "";
                                string p_UF = "";
                                string p_cPais = "";
                                string p_xPais = "";
                                string p_email = "";
                                p_IE = drCliRecebedor["IE"].ToString();
                                p_xNome = drCliRecebedor["xNome"].ToString();
                                drCliRecebedor["xFant_Opc"].ToString();
                                p_fone = drCliRecebedor["fone_Opc"].ToString();
                                p_xLgr = drCliRecebedor["xLgr"].ToString();
                                p_Numero = drCliRecebedor["nro"].ToString();
                                p_xCpl = drCliRecebedor["xCpl_Opc"].ToString();
                                p_xBairro = drCliRecebedor["xBairro"].ToString();
                                p_cMun = drCliRecebedor["cMun"].ToString();
                                p_xMun = drCliRecebedor["xMun"].ToString();
                                p_CEP = drCliRecebedor["CEP_Opc"].ToString();
                                p_UF = drCliRecebedor["UF"].ToString();
                                p_cPais = drCliRecebedor["cPais_Opc"].ToString();
                                p_xPais = drCliRecebedor["xPais_Opc"].ToString();
                                p_email = drCliRecebedor["email_Opc"].ToString();

                                // Each row overwrites pRecebedor, so the last row's group is used.
                                pRecebedor = CTeUtil.recebedor300(p_CNPJ, p_CPF, p_IE,
                                                                   p_xNome, p_fone, p_xLgr, p_Numero, p_xCpl, p_xBairro, p_cMun,
                                                                   p_xMun, p_CEP, p_UF, p_cPais, p_xPais, p_email);

                            }
                        }
                        catch (Exception ex1)
                        {
                            cmdCliRecebedor.Dispose();
                            conCliRecebedor.Close();
                            conCliRecebedor.Dispose();
                            _flagErroNota = true;
                            MessageBox.Show("Buscando dados do Recebedor: " + ex1.Message);
                            _formErroNF.dadosGradeResumo(pConhecimento, _numeroSerie, "Buscando dados do Recebedor: ", ex1.Message, "");
                            return "";
                        }
                        finally
                        {
                            cmdCliRecebedor.Dispose();
                            conCliRecebedor.Close();
                            conCliRecebedor.Dispose();
                        }
                    }

                    _op = 14;
                    string pDestinatario = "";
                    // Destinatário lookup. Unlike expedidor and recebedor, the name gets the
                    // homologação swap.
                    if (pDESTINATARIO.Length > 0)
                    {
                        System.Data.OracleClient.OracleConnection conCliDestinatario = Classe.ConexaoBanco();
                        System.Data.OracleClient.OracleCommand cmdCliDestinatario = Classe.ConexaoComando("pkgNFE.CTE_CLIENTE");
                        cmdCliDestinatario.Connection = conCliDestinatario;

                        cmdCliDestinatario.CommandType = System.Data.CommandType.StoredProcedure;
                        cmdCliDestinatario.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 5).Value = _empresa;
                        cmdCliDestinatario.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 5).Value = _filial;
                        cmdCliDestinatario.Parameters.Add("p_Conhecimento", System.Data.OracleClient.OracleType.Number, 50).Value = pConhecimento;
                        cmdCliDestinatario.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 5).Value = _numeroSerie;
                        cmdCliDestinatario.Parameters.Add("p_cliente", System.Data.OracleClient.OracleType.Number, 50).Value = pDESTINATARIO;
                        cmdCliDestinatario.Parameters.Add("cur_CTE_CLIENTE", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;

                        try
                        {
                            conCliDestinatario.Open();
                            System.Data.OracleClient.OracleDataReader drCliDestinatario;
                            drCliDestinatario = cmdCliDestinatario.ExecuteReader();
                            while (drCliDestinatario.Read())
                            {

                                string p_CNPJ = drCliDestinatario["CNPJ"].ToString();
                                string p_CPF = drCliDestinatario["CPF"].ToString();
                                if (p_CPF.Length > 11) {  p_CPF = ""; } else { p_CNPJ = ""; }
                                string p_IE = "";
                                string p_xNome = "";
                                // p_ISUF is never read from the row, so destinatario300 always
                                // receives "" for it.
                                string p_ISUF = "";
                                string p_fone = "";
                                string p_xLgr = "";
                                string p_Numero = "";
                                string p_xCpl = "";
                                string p_xBairro = "";
                                string p_cMun = "";
                                string p_xMun = "";
                                string p_CEP = "";
                                string p_UF = "";
                                string p_cPais = "";
                                string p_xPais = "";
                                string p_email = "";
                                p_IE = drCliDestinatario["IE"].ToString();
                                p_xNome = drCliDestinatario["xNome"].ToString();
                                drCliDestinatario["xFant_Opc"].ToString();
                                p_fone = drCliDestinatario["fone_Opc"].ToString();
                                p_xLgr = drCliDestinatario["xLgr"].ToString();
                                p_Numero = drCliDestinatario["nro"].ToString();
                                p_xCpl = drCliDestinatario["xCpl_Opc"].ToString();
                                p_xBairro = drCliDestinatario["xBairro"].ToString();
                                p_cMun = drCliDestinatario["cMun"].ToString();
                                p_xMun = drCliDestinatario["xMun"].ToString();
                                p_CEP = drCliDestinatario["CEP_Opc"].ToString();
                                p_UF = drCliDestinatario["UF"].ToString();
                                p_cPais = drCliDestinatario["cPais_Opc"].ToString();
                                p_xPais = drCliDestinatario["xPais_Opc"].ToString();
                                p_email = drCliDestinatario["email_Opc"].ToString();

                                if (pAmbiente == 2)
                                {
                                    p_xNome = "CT-E EMITIDO EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
                                }

                                // Here the phone comes before ISUF in the argument list. Keep this
                                // order if the call is edited.
                                pDestinatario = CTeUtil.destinatario300(p_CNPJ, p_CPF, p_IE,
                                                                p_xNome, p_fone, p_ISUF, p_xLgr, p_Numero, p_xCpl, p_xBairro, p_cMun,
                                                                p_xMun, p_CEP, p_UF, p_cPais, p_xPais, p_email);



                            }
                        }
                        catch (Exception ex1)
                        {
                            cmdCliDestinatario.Dispose();
                            conCliDestinatario.Close();
                            conCliDestinatario.Dispose();
                            _flagErroNota = true;
                            MessageBox.Show("Buscando dados do Destinatário: " + ex1.Message);
                            _formErroNF.dadosGradeResumo(pConhecimento, _numeroSerie, "Buscando dados do Destinatário: ", ex1.Message, "");
                            return "";
                        }
                        finally
                        {
                            cmdCliDestinatario.Dispose();
                            conCliDestinatario.Close();
                            conCliDestinatario.Dispose();
                        }
                    }



                    _op = 15;
                    string pVPrest = "";
                    string vcmp = "";
                    double pValorPrestacao = 0;
                    double pValorReceber = 0;
                    pValorPrestacao = Convert.ToDouble(dr["VALOR_PRESTACAO"].ToString());
                    pValorReceber = Convert.ToDouble(dr["VALOR_RECEBER"].ToString());
                    // vcmp is "", so vPrest gets only the two totals.
                    pVPrest = CTeUtil.vPrest(pValorPrestacao, pValorReceber, vcmp);


                    _op = 16;
                    string pImposto00 = "";
                    string pImposto20 = "";
                    string pImposto45 = "";
                    string pImposto60 = "";
                    string pImposto90 = "";
                    string pImportoSN = "";
                    string pImposto = "";
                    string pinfCTeNorm = "";
                    string pinfCarga = "";
                    string pinfDoc = "";
                    string pSeg = "";
                    string pinfNFe = "";
                    string pRod = "";
                    string pCobr = "";
                    string infGTVe = "";
                    string pinfQCarga = "";
                    string pinfRespTec = "";
                    string pinfUnidCargaVazia = "";
                    string pDup = "";
                    string pinfQ = "";
                    string vsomaComp = "";
                    string vDescontoTarifa = "";
                    string pImpostoOutrosEstados = "";

                    double pBaseCalculoICMS = 0;
                    double pAliquotaICMS = 0;
                    double pValorICMS = 0;
                    double pReducaoBaseCalculoICMS = 0;
                    double pValorTributos = 0;
                    double pCreditoPresumidoICMS = 0;
                    double pBaseCalculoICMSST = 0;
                    double pAliquotaICMSST = 0;
                    double pReducaoBaseCalculoICMSST = 0;
                    double pValorICMSST = 0;
                    _op = 17;
                    string pCST = "";
                    // CST is compared as exact text below. Only "00", "20", "40", "41", "51",
                    // "60", "90" and "99" produce an ICMS group.
                    pCST = dr["CST"].ToString();
                    pBaseCalculoICMS = Convert.ToDouble(dr["BASE_ICMS"].ToString());
                    pAliquotaICMS = Convert.ToDouble(dr["PERC_ICMS"].ToString());
                    pValorICMS = Convert.ToDouble(dr["VALOR_ICMS"].ToString());
                    pCreditoPresumidoICMS = Convert.ToDouble(dr["CRED_ICMS"].ToString());

                    pReducaoBaseCalculoICMS = Convert.ToDouble(dr["PERC_REDUC_ICMS"].ToString());
                    pValorTributos = Convert.ToDouble(dr["VALOR_TRIBUTOS"].ToString());
                    // The ST inputs are copies of the ordinary ICMS values. With base 1000 and
                    // rate 12, CST 60 is sent base 1000 and rate 12 as its ST values.
                    pBaseCalculoICMSST = pBaseCalculoICMS;
                    pAliquotaICMSST = pAliquotaICMS;
                    pValorICMSST = pValorICMS;
                    pReducaoBaseCalculoICMSST = pReducaoBaseCalculoICMS;
                    _op = 18;

                    double p_baseCalc_ufFim = 0;
                    double p_percFCPUfFim = 0;
                    double p_percICMSUfFim = 0;
                    double p_percInterestadual = 0;
                    double p_percInterestadualPart = 0;
                    double p_valorFCPUfFim = 0;
                    double p_valorICMSUfFim = 0;
                    double p_valorICMSUfIni = 0;

                    _op = 19;
                    // Any NULL among these destination-state columns throws at stage 19, even when
                    // the values end up unused.
                    p_baseCalc_ufFim = Convert.ToDouble(dr["BASE_ICMS_UF_DEST"].ToString());
                    p_percFCPUfFim = Convert.ToDouble(dr["PERC_FCP_UF_DEST"].ToString());
                    p_percICMSUfFim = Convert.ToDouble(dr["PERC_ICMS_UF_DEST"].ToString());
                    p_percInterestadual = Convert.ToDouble(dr["PERC_ICMS_INTER"].ToString());
                    p_percInterestadualPart = Convert.ToDouble(dr["PERC_ICMS_INTER_PART"].ToString());
                    p_valorFCPUfFim = Convert.ToDouble(dr["VALOR_FCP_UF_DEST"].ToString());
                    p_valorICMSUfFim = Convert.ToDouble(dr["VALOR_ICMS_UF_DEST"].ToString());
                    p_valorICMSUfIni = Convert.ToDouble(dr["VALOR_ICMS_UF_REMET"].ToString());
                    _op = 20;
                    // The destination-state ICMS group is built only when VALOR_ICMS_UF_DEST
                    // (p_valorICMSUfFim) is greater than zero.
                    if (p_valorICMSUfFim > 0)
                    {
                        pImpostoOutrosEstados = CTeUtil.ICMSUFFim(p_baseCalc_ufFim, p_percFCPUfFim, p_percICMSUfFim,
                                                          p_percInterestadual, p_percInterestadualPart,
                                                          p_valorFCPUfFim, p_valorICMSUfFim, p_valorICMSUfIni);
                    }
                    // A trip that starts and ends in the same UF discards the group even when it
                    // was built. For example, UFINI "SP" with UFFIM "SP" gives "".
                    if (pUFIni == pUFFim) { pImpostoOutrosEstados = ""; }

                    _op = 21;
                    // The CST literals are distinct, so at most one of these branches fills its
                    // variable. Any other code, such as "10", leaves them all "".
                    if (pCST == "00")
                    { pImposto00 = CTeUtil.ImpICMS00_NT2015003(pCST, pBaseCalculoICMS, pAliquotaICMS, pValorICMS, pValorTributos, "", pImpostoOutrosEstados); }
                    if (pCST == "20")
                    { pImposto20 = CTeUtil.ImpICMS20_NT2015003(pCST, pReducaoBaseCalculoICMS, pBaseCalculoICMS, pAliquotaICMS, pValorICMS, pValorTributos, "", pImpostoOutrosEstados); }
                    if (pCST == "40" || pCST == "41" || pCST == "51")
                    { pImposto45 = CTeUtil.ImpICMS45_NT2015003(pCST, pValorTributos, "", pImpostoOutrosEstados); }
                    if (pCST == "60")
                    {
                        pImposto60 = CTeUtil.ImpICMS60_NT2015003(pCST, pBaseCalculoICMSST, pAliquotaICMSST, pValorICMSST,
                                                         pCreditoPresumidoICMS, pValorTributos, "", pImpostoOutrosEstados);
                    }
                    if (pCST == "90")
                    {
                        // For CST 90 the reduction argument is the ST copy, which equals
                        // PERC_REDUC_ICMS. Base, rate and value are the ordinary ICMS values.
                        pImposto90 = CTeUtil.ImpICMS90_NT2015003(pCST, pReducaoBaseCalculoICMSST, pBaseCalculoICMS, pAliquotaICMS, pValorICMS,
                                                         pCreditoPresumidoICMS, pValorTributos, "", pImpostoOutrosEstados);
                    }
                    if (pCST == "99")
                    { pImportoSN = CTeUtil.ImpICMSSN300(pValorTributos, "", pImpostoOutrosEstados); }

                    _op = 22;
                    // vsomaComp and vDescontoTarifa are "", so pImposto is the single group chosen
                    // above, or "" when no CST matched.
                    pImposto = pImposto00 + pImposto20 + pImposto45 + pImposto60 + pImposto90 + pImportoSN + pImposto + vsomaComp + vDescontoTarifa;


                    double pValorCarga = 0;
                    string pDescPredominante = "";
                    string pNotasFiscais = "";
                    string pNF = "";
                    string pdocAnterior = "";
                    string pUnidCarga = "";
                    string pIdUnidCarga = "";
                    double pPesoTotalCarga = 0;
                    // Cargo value, predominant product, unit and total weight come from the same
                    // cur_cte row. A NULL number fails at stage 22.
                    pValorCarga = Convert.ToDouble(dr["VALOR_CARGA"].ToString());
                    pDescPredominante = dr["DESC_PRODUTO_PREDOM"].ToString();
                    pUnidCarga = dr["UNIDADE_CARGA"].ToString();
                    pIdUnidCarga = dr["ID_UNIDADE_CARGA"].ToString();
                    pPesoTotalCarga = Convert.ToDouble(dr["PESO_TOTAL_CARGA"].ToString());
                    _op = 23;

                    // The quantity group is built first because infCarga300 receives it as an
                    // argument.
                    pinfQCarga = CTeUtil.infQ(pUnidCarga, pIdUnidCarga, pPesoTotalCarga);
                    pinfCarga = CTeUtil.infCarga300(pValorCarga, pDescPredominante, pdocAnterior, pinfQCarga, pValorCarga);



                    _op = 24;
                    pNF = "";
                    // Every row of cte_NOTAS adds one NF-e fragment built from its key and suframa
                    // value. The emission date and PIN are fixed at DateTime.MinValue and "".
                    System.Data.OracleClient.OracleConnection conCliNF = Classe.ConexaoBanco();
                    System.Data.OracleClient.OracleCommand cmdCliCF = Classe.ConexaoComando("pkgNFE.cte_NOTAS");
                    cmdCliCF.Connection = conCliNF;

                    cmdCliCF.CommandType = System.Data.CommandType.StoredProcedure;
                    cmdCliCF.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 5).Value = _empresa;
                    cmdCliCF.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 5).Value = _filial;
                    cmdCliCF.Parameters.Add("p_Conhecimento", System.Data.OracleClient.OracleType.Number, 50).Value = pConhecimento;
                    cmdCliCF.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 5).Value = _numeroSerie;
                    cmdCliCF.Parameters.Add("cur_cte_NOTAS", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;

                    try
                    {
                        conCliNF.Open();
                        System.Data.OracleClient.OracleDataReader drCliNF;
                        drCliNF = cmdCliCF.ExecuteReader();
                        while (drCliNF.Read())
                        {
                            string p_chave = drCliNF["chave"].ToString();
                            string p_suframa = drCliNF["suframa"].ToString();
                            DateTime emissao = DateTime.MinValue;
                            string PIN = "";

                            // Fragments are appended in cursor order. With no rows pNF stays ""
                            // and the document group is empty.
                            pNF = pNF + CTeUtil.infNFe_2G(p_chave, p_suframa, emissao, PIN);
                        }
                    }
                    catch (Exception ex1)
                    {
                        cmdCliCF.Dispose();
                        conCliNF.Close();
                        conCliNF.Dispose();
                        MessageBox.Show("Buscando NFe do CTe: " + ex1.Message);
                        _flagErroNota = true;
                        _formErroNF.dadosGradeResumo(pConhecimento, _numeroSerie, "Buscando NFe do CTe: ", ex1.Message, "");
                        return "";
                    }
                    finally
                    {
                        cmdCliCF.Dispose();
                        conCliNF.Close();
                        conCliNF.Dispose();
                    }



                    _op = 25;
                    pNotasFiscais = pNF;

                    // The concatenated NF-e fragments become the document group given to
                    // infCTeNorm300. pinfNFe itself stays "".
                    pinfDoc = pNotasFiscais;


                    int pSegFrete = 0;
                    string pSeguradora = "";
                    string pApoliceSeguro = "";
                    string pAverbacao = "";
                    _op = 26;
                    // The responsible code must be numeric. Insurer, policy and averbação are
                    // passed as text, with the cargo value, to seg.
                    pSegFrete = Convert.ToInt32(dr["SEGURO_RESPONS"].ToString());
                    pSeguradora = dr["SEGURO_SEGURADORA"].ToString();
                    pApoliceSeguro = dr["SEGURO_APOLICE"].ToString();
                    pAverbacao = dr["SEGURO_AVERBACAO"].ToString();
                    pSeg = CTeUtil.seg(pSegFrete, pSeguradora, pApoliceSeguro, pAverbacao, pValorCarga);



                    _op = 27;
                    // The rodoviário version string is also passed as the first argument of
                    // CTe_v3a.
                    string pVersaoModRodoviario = "4.00";
                    string pRNTRC = dr["RNTRC"].ToString();
                    string pdtAnterior = dr["DHEMI"].ToString();
                    // Day, month and year are taken from fixed offsets 0-1, 3-4 and 6-9 of the
                    // DHEMI text. Text in another layout or shorter than 10 characters throws at
                    // stage 27.
                    int year = Convert.ToInt32(pdtAnterior.Substring(6, 4));
                    int month = Convert.ToInt32(pdtAnterior.Substring(3, 2));
                    int day = Convert.ToInt32(pdtAnterior.Substring(0, 2));
                    DateTime pDataAnterior = new DateTime(year, month, day);
                    string pDocAnterior = "";

                    _op = 28;
                    // pDocAnterior is "", so rod300 gets only the version and RNTRC.
                    pRod = CTeUtil.rod300(pVersaoModRodoviario, pRNTRC, pDocAnterior);



                    string pxFatura = "";
                    double pvFatura = 0;
                    double pvDescFatura = 0;
                    double pvLiqFatura = 0;
                    pDup = "";
                    // The invoice number and its original, discount and net values feed the cobr
                    // group together with the instalments below.
                    pxFatura = dr["FATURA_NUMERO"].ToString();
                    pvFatura = Convert.ToDouble(dr["FATURA_VALOR_ORIG"].ToString());
                    pvDescFatura = Convert.ToDouble(dr["FATURA_VALOR_DESC"].ToString());
                    pvLiqFatura = Convert.ToDouble(dr["FATURA_VALOR_LIQ"].ToString());
                    _op = 29;

                    System.Data.OracleClient.OracleConnection conCliDup = Classe.ConexaoBanco();
                    System.Data.OracleClient.OracleCommand cmdCliDup = Classe.ConexaoComando("pkgNFE.cte_duplicatas");
                    cmdCliDup.Connection = conCliDup;

                    cmdCliDup.CommandType = System.Data.CommandType.StoredProcedure;
                    cmdCliDup.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 5).Value = _empresa;
                    cmdCliDup.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 5).Value = _filial;
                    cmdCliDup.Parameters.Add("p_Conhecimento", System.Data.OracleClient.OracleType.Number, 50).Value = pConhecimento;
                    cmdCliDup.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 5).Value = _numeroSerie;
                    cmdCliDup.Parameters.Add("cur_cte_duplicatas", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;

                    try
                    {
                        conCliDup.Open();
                        System.Data.OracleClient.OracleDataReader drCliDup;
                        drCliDup = cmdCliDup.ExecuteReader();

                        // Each instalment row adds one dup fragment in cursor order. With no rows,
                        // pDup stays "" and cobr receives only the invoice totals.
                        while (drCliDup.Read())
                        {
                            string p_chave = drCliDup["numero"].ToString();
                            DateTime ddVenc = DateTime.MinValue;
                            string p_venc_dia = drCliDup["data_vencimento"].ToString();
                            // The due date is read from the same fixed dd/MM/yyyy offsets as
                            // DHEMI. An impossible day or month makes new DateTime throw
                            // ArgumentOutOfRangeException.
                            int pAnoVenc = Convert.ToInt32(p_venc_dia.Substring(6, 4));
                            int pMesVenc = Convert.ToInt32(p_venc_dia.Substring(3, 2));
                            int pDiaVenc = Convert.ToInt32(p_venc_dia.Substring(0, 2));

                            ddVenc = new DateTime(pAnoVenc, pMesVenc, pDiaVenc);
                            double p_valor = Convert.ToDouble(drCliDup["valor"].ToString());
                            
                            pDup = pDup + CTeUtil.dup(p_chave, ddVenc, p_valor);
                        }
                    }
                    catch (Exception ex1)
                    {
                        cmdCliDup.Dispose();
                        conCliDup.Close();
                        conCliDup.Dispose();
                        MessageBox.Show("Buscando Duplicatas do CTe: " + ex1.Message);
                        _flagErroNota = true;
                        _formErroNF.dadosGradeResumo(pConhecimento, _numeroSerie, "Buscando Duplicatas do CTe: ", ex1.Message, "");
                        return "";
                    }
                    finally
                    {
                        cmdCliDup.Dispose();
                        conCliDup.Close();
                        conCliDup.Dispose();
                    }

                    _op = 30;

                    // Combines the invoice totals with the accumulated instalment fragments.
                    pCobr = CTeUtil.cobr(pxFatura, pvFatura, pvDescFatura, pvLiqFatura, pDup);
                    string pDadosSuplementares = "";
                    string pSignatureValue = "";
                    string pDadosSuplementaresNovo = "";


                    _op = 30.1;
                    // The store is searched only when no subject is cached yet. If none is found,
                    // a notice is shown but the build continues with an empty subject.
                    if (_nomeCertificadoEmpresa == string.Empty)
                    {
                        _nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa, emi_CNPJ);
                        if (_nomeCertificadoEmpresa == string.Empty)
                        {
                            MessageBox.Show("Não foi possível realizar o envio do Lote por falta de um Certificado válido!", "cte Belvebex",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }

                    // Builds the supplementary QR group from pChave and the certificate subject.
                    // The ref arguments are updated by the call.
                    string pinfCTeSupl = CTeUtil.infCTeSupl("https://dfe-portal.svrs.rs.gov.br/cte/qrCode", pChave, 1, _nomeCertificadoEmpresa, ref pSignatureValue, ref pRetornoQrCode, ref pRetornoChave);
                
                    _op = 30.2;
                    // Combines the cargo, document, rodoviário and cobrança groups. Unit, quantity
                    // and supplementary arguments are passed as "".
                    pinfCTeNorm = CTeUtil.infCTeNorm300(pinfCarga, pinfDoc, pinfNFe, pRod, pinfUnidCargaVazia, pCobr, pinfQ, pDadosSuplementaresNovo, pDadosSuplementares);
                    
                    _op = 31;
                    string pinfCTe;                    
                    pinfCTe = pinfCTeNorm;
                    string pref_CTe = dr["refCTe_Opc"].ToString();
                    string infcte_comp = "";
                    // When refCTe_Opc has a value, the complement group built from it replaces the
                    // whole normal group in pinfCTe.
                    if (pref_CTe.Length > 0)
                    {
                        infcte_comp = CTeUtil.infCteComp300(pref_CTe);
                        pinfCTe = infcte_comp;
                    }

                    // Assembles the final document from every group. The key and version tie it to
                    // phase one.
                    _xml = CTeUtil.CTe_v3a(pVersaoModRodoviario, pChave, pIdentificador, pComplementares, pEmitente, pRemetente, pExpedidor,
                                          pRecebedor, pDestinatario, pVPrest, pImposto, pinfCTe, infGTVe, pinfRespTec, pinfCTeSupl);


                }
            
            }
            catch (Exception ex1)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                // The message shows the stage number before the exception text, so the failing
                // column group can be located from _op.
                MessageBox.Show("Gerando Cte : " + _op.ToString() + " " + ex1.Message);
                _flagErroNota = true;
                _formErroNF.dadosGradeResumo(pConhecimento, _numeroSerie, "Gerando Cte : ", ex1.Message, "");
                return "";
            }
            finally
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }

            // Reached only when phase two ended without an exception, including the case where
            // cur_cte returned no row.
            _chaveNFE = pChave;

            System.Data.OracleClient.OracleConnection conUpdateChave;
            conUpdateChave = Classe.ConexaoBanco();
            string pcmdUpdateChave;
            // The UPDATE uses bind variables, so the key and série are sent as parameter values.
            pcmdUpdateChave = "UPDATE coml_cte ";
            pcmdUpdateChave = pcmdUpdateChave + " SET chave_cte = :p_chave ";
            pcmdUpdateChave = pcmdUpdateChave + " WHERE empresa = :p_empresa";
            pcmdUpdateChave = pcmdUpdateChave + " AND filial = :p_filial";
            pcmdUpdateChave = pcmdUpdateChave + " AND Conhecimento = :p_Conhecimento";
            pcmdUpdateChave = pcmdUpdateChave + " AND serie = :p_serie";
            bool flagExecut = true;
            System.Data.OracleClient.OracleCommand cmdUpdateChave = new System.Data.OracleClient.OracleCommand(pcmdUpdateChave, conUpdateChave);
            // A null key is sent as DBNull, which sets chave_cte to NULL instead of failing the
            // parameter.
            cmdUpdateChave.Parameters.Add("p_chave", System.Data.OracleClient.OracleType.VarChar).Value = (object)pChave ?? DBNull.Value;
            cmdUpdateChave.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number).Value = _empresa;
            cmdUpdateChave.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number).Value = _filial;
            cmdUpdateChave.Parameters.Add("p_Conhecimento", System.Data.OracleClient.OracleType.Number).Value = pConhecimento;
            cmdUpdateChave.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar).Value = (object)_numeroSerie ?? DBNull.Value;
            try
            {
                conUpdateChave.Open();
                cmdUpdateChave.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // A failed update only clears flagExecut. _flagErroNota is not set, no error row
                // is sent, and the method still writes the file and returns the XML.
                flagExecut = false;
            }
            finally
            {
                cmdUpdateChave.Dispose();
                conUpdateChave.Close();
                conUpdateChave.Dispose();
            }
            if (!flagExecut)
            { MessageBox.Show("Não foi possível realizar a gravação da chave do Conhecimento " + pConhecimento, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error); }

            // The folder and file name are fixed, so every call targets the same cte.xml. _xml holds
            // "" when no cur_cte row was read, and that empty value is still written to the file.
            GravaArquivo("c:\\belvebex\\", "cte.xml", _xml);

            // Returns the XML built from the last cur_cte row, or "" when no row was read.
            return _xml;
        }
        #endregion
    }
}
