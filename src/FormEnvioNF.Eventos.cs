/*
 * Windows Forms event handlers that drive a batch of CT-e waybills, from creating the batch
 * through printing and exporting it. btGerarNFeLote_Click fetches the waybills in a number range
 * through an Oracle stored procedure. It builds each one with enviaLote, sends it with
 * CTeUtil.EnviaCTeSinc, and saves the protocol, processed XML and a barcode image in coml_cte.
 * Each waybill that builds without error becomes a row in _gridResumo. The print, XML and PDF
 * buttons read the check boxes of those grid rows and act on the marked waybills. The print and
 * XML buttons are enabled only after a row has been added. Every query and file name is scoped by
 * the shared fields _empresa, _filial and _numeroSerie.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Drawing;
using System.Windows.Forms;
using Belvebex;
using System.Text;
namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        #region .: Métodos de Eventos :.

        #region btGerarPDFlote_Click
        /// <summary>
        /// Launches one external report run per marked grid row, each writing a PDF into _pastaNFE.
        /// A row counts as marked when its column 6 or column 9 check is set. The report file
        /// depends on _tipoLayout. An empty grid or an unsupported layout returns before any
        /// process starts.
        /// </summary>
        private void btGerarPDFlote_Click(object sender, EventArgs e)
        {

            //verifica se existe alguma nota na grid
            if (_gridResumo.Rows.Count == 0)
            {
                // Rows.Count of zero means the grid has no rows at all, not even the fixed one, so
                // nothing can be marked.
                MessageBox.Show("Informe pelo menos uma nota para Gerar o PDF.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Started by bare file name, so Process.Start resolves it the way the shell does,
            // through the working folder and PATH.
            string nomePrograma = "rwrun60.exe";
            string tipoParametro = "";
            // Only layout 1 or 2 selects a report. Any other value shows the message below and
            // returns before the cursor is changed or any row is read.
            if (_tipoLayout == 1)
            {
                tipoParametro = "rel_danfe_lote.rep";
            }
            else if (_tipoLayout == 2)
            {
                tipoParametro = "rel_danfe_2.rep";
            }
            else
            {
                MessageBox.Show("O layout de impressão precisa ser do tipo 1 ou 2, verifique no cadastro de empresa.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string parametros;
            bool notaMarcada = false;

            // Character code 34 is the double quote. It wraps DESNAME so that a folder path
            // containing spaces stays a single command-line argument.
            char aspas = Convert.ToChar(34);

            try
            {
                Cursor.Current = Cursors.WaitCursor;

                String grid_escolha_nota_fiscal = string.Empty;
                String grid_escolha_nota_fiscal_2 = string.Empty;
                String grid_nota_fiscal = string.Empty;

                // Row 0 is never read, because data rows start at index 1. A grid with only that
                // first row therefore skips the loop, and the "select at least one" message
                // appears.
                for (int h = 1; h < _gridResumo.Rows.Count; h++)
                {
                    // GetCellCheck returns a check-state value. It is compared through its
                    // ToString text, "Checked", in the checks below.
                    grid_escolha_nota_fiscal = _gridResumo.GetCellCheck(h, 6).ToString();
                    grid_escolha_nota_fiscal_2 = _gridResumo.GetCellCheck(h, 9).ToString();

                    grid_nota_fiscal = _gridResumo.GetData(h, 0).ToString();

                    // A check in column 9 forces the column 6 path, so either box alone is enough
                    // to start a report for this row.
                    if (grid_escolha_nota_fiscal_2 == "Checked")
                    {
                        grid_escolha_nota_fiscal = "Checked";
                    }
                    if (grid_escolha_nota_fiscal == "Checked")
                    {
                        notaMarcada = true;
                        // Builds the report command line from key=value pairs. Only p_nota_fiscal
                        // and the output name come from the row. No separator is inserted after
                        // _pastaNFE. For example, waybill 123 with serie "1" writes _pastaNFE +
                        // "123_1.pdf", so _pastaNFE must already end with a backslash for the file
                        // to land inside that folder.
                        parametros = " module='" + Classe.PathBelvebex() + tipoParametro + "'" +
                                     " USERID='" + _StringConexao + "'" +
                                     "  p_empresa=" + _empresa +
                                     " p_filial=" + _filial +
                                     " p_login=" + _usuarioAmbiente +
                                     " p_nota_fiscal='" + grid_nota_fiscal + "'" +
                                     " P_ORIGEM=3000 p_serie='" + _numeroSerie + "'" +
                                     " DESTYPE=FILE " +
                                     " DESFORMAT=PDF" +
                                     " MODE=DEFAULT " +
                                     " PRINTJOB=NO" +
                                     " DESNAME=" + aspas + _pastaNFE + grid_nota_fiscal + "_" + _numeroSerie + ".pdf" + aspas;


                        // Appended after DESNAME, as the last argument of the command line.
                        parametros = parametros + " PARAMFORM='NO' ";

                        // Process.Start returns without waiting for the report to finish. The
                        // 8-second sleep runs on the UI thread once per marked row, so five marked
                        // rows freeze the form for about 40 seconds.
                        System.Diagnostics.Process.Start(nomePrograma, parametros);
                        System.Threading.Thread.Sleep(8000);

                    }

                    // A column 9 check also counts as a selection for the final message and sets
                    // the form's GerarPDF field to true.
                    if(grid_escolha_nota_fiscal_2 == "Checked")
                    {
						notaMarcada = true;
                        String rep = _gridResumo.GetData(h, 8).ToString();
                        GerarPDF = true;
                    }
                }
                // The text says the files are still being generated because the started report
                // processes may still be running when this message appears.
                if (notaMarcada)
                {
                    MessageBox.Show("Os Arquivos PDF estão sendo gerados na pasta " + _pastaNFE + ".\nAguarde a finalização do processo.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Selecione pelo menos uma nota para a criação do Arquivo PDF.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            catch (Exception erro)
            {
                // Catches errors from grid reads or from Process.Start, such as the program not
                // being found. Reports already launched for earlier rows keep running.
                MessageBox.Show(erro.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every exit, including the return inside the try, so the wait cursor
                // never stays on.
                Cursor.Current = Cursors.Default;
            }
        }
        #endregion

        #region btXMLDanfe_Click
        /// <summary>
        /// Writes one XML file per grid row whose column 4 check is set. Each file is produced by
        /// geraXml in _pastaNFE. Failing waybill numbers are gathered so that a single message can
        /// report a partial success.
        /// </summary>
        private void btXMLDanfe_Click(object sender, EventArgs e)
        {
            // The trailing backslash lets geraXml combine the folder with a file name directly.
            string pasta = _pastaNFE + @"\";

            string notafalha = string.Empty;
            bool geradoAlgum = false;
            bool notaMarcada = false;
            string grid_escolha_nota_fiscal_2 = string.Empty;

            // The folder is created when missing. If creation fails, the handler stops before
            // reading any row.
            if (!System.IO.Directory.Exists(pasta))
            {
                // pasta não existe - cria
                try
                {
                    System.IO.Directory.CreateDirectory(pasta);
                }
                catch
                {
                    MessageBox.Show("Não foi possível criar a pasta: " + _pastaNFE + ".\nFavor criar manualmente.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            try
            {
                Cursor.Current = Cursors.WaitCursor;

                //inicio do laco para gerar o XML
                for (int h = 1; h < _gridResumo.Rows.Count; h++)
                {
                    // Column 4 is the check box that btGerarNFeLote_Click resets to Unchecked for
                    // each row it adds.
                    grid_escolha_nota_fiscal_2 = _gridResumo.GetCellCheck(h, 4).ToString();

                    if (grid_escolha_nota_fiscal_2 == "Checked")
                    {
                        notaMarcada = true;

                        String grid_nota_fiscal = _gridResumo.GetData(h, 0).ToString();

                        // The serie is taken from the txtSerieLote text box, not from grid column
                        // 1, so every marked row uses the same serie.
                        String mySerie = txtSerieLote.Text;

                        // geraXml reports success as a bool. Each failure appends "number, " to
                        // notafalha, so waybills 12 and 15 failing give "12, 15, ".
                        if (!geraXml(grid_nota_fiscal, mySerie, pasta))
                        {
                            notafalha += grid_nota_fiscal + ", ";
                        }
                        else
                        {
                            geradoAlgum = true;
                        }
                    }
                }
                // fim do laco para gravar o arquivo XML

                if (!notaMarcada)
                {
                    MessageBox.Show("Selecione pelo menos uma nota para a criação do Arquivo XML.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (geradoAlgum)
                {
                    // This runs only when at least one file was written and at least one failed.
                    // Substring drops the trailing ", ", turning "12, 15, " into "12, 15".
                    if (notafalha.Length >= 1)
                    {
                        MessageBox.Show("Os Arquivos XML estão sendo gerados na pasta " + _pastaNFE + ".\n\nPorém não foi possível gerar o Arquivo XML da(s) nota(s) "
                            + notafalha.Substring(0, notafalha.Length - 2) + ".", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show("Arquivo XML gerado na pasta " + _pastaNFE + ".", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    // Reached when rows were marked but every geraXml call returned false.
                    MessageBox.Show("Não foi possível gerar o Arquivo XML.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception erro)
            {
                MessageBox.Show(erro.Message, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        #endregion

        #region btImprimir_Click (Imprimir)
        /// <summary>
        /// Prints the DACTE for the waybills marked in column 4. It loads each one's processed XML
        /// from coml_cte and renders it to a fixed PDF file through CTeUtil.geraPdfDACTE. It then
        /// flags the rows as printed (impressa = 'S') and opens the PDF. When the query finds
        /// nothing or fails, it returns before any flag is written.
        /// </summary>
        private void btImprimir_Click(object sender, EventArgs e)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;

                string grid_escolha_nota_fiscal = string.Empty;
                string grid_nota_fiscal = string.Empty;
                string grid_nota_fiscal_impressa = string.Empty;
                string Image_Path = string.Empty;

                string imprimesn;

                //Primeiro for apenas para pegar o nome da checkbox selecionada

                for (int h = 1; h < _gridResumo.Rows.Count; h++)
                {
                    // imprimesn is reset to "N" for every row, so the inner branch is always
                    // taken. grid_nota_fiscal_impressa therefore ends with the same numbers as
                    // grid_nota_fiscal.
                    grid_escolha_nota_fiscal = _gridResumo.GetCellCheck(h, 4).ToString();
                    imprimesn = "N";

                    if (grid_escolha_nota_fiscal == "Checked")
                    {
                        // A comma is added only between items, so marking waybills 12 and 15 gives
                        // "12,15" with no trailing comma. The Split calls below rely on this
                        // format.
                        if (grid_nota_fiscal != string.Empty)
                            grid_nota_fiscal = grid_nota_fiscal + ",";
                        grid_nota_fiscal = grid_nota_fiscal + _gridResumo.GetData(h, 0).ToString();
                        if (imprimesn == "N")
                        {
                            if (grid_nota_fiscal_impressa != string.Empty)
                                grid_nota_fiscal_impressa = grid_nota_fiscal_impressa + ",";

                            grid_nota_fiscal_impressa = grid_nota_fiscal_impressa + _gridResumo.GetData(h, 0).ToString();
                        }
                    }
                }

                // The list is still empty only when no row had column 4 checked.
                if (grid_nota_fiscal == "")
                {
                    MessageBox.Show("Selecione pelo menos uma nota para a Impressão.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string parametros = @"";
                
                string Arquivo = "";
                try
                {
                    // Any failure to load the logo is ignored by the empty catch, so printing
                    // continues. Image_Path is also passed to geraPdfDACTE below.
                    Image_Path = Classe.PathBelvebex() + "logomarcas\\" + Image_Path;
					FiguraLogoCliente.Image = Image.FromFile(Image_Path);
				}
                catch { }
                // define uma nova instância do objeto OracleConnection
                OracleConnection conexao = Classe.ConexaoBanco();

                // The adapter runs a single SELECT. It, the DataSet and the connection are all
                // disposed in the finally below, even on return.
                OracleDataAdapter adapter = new OracleDataAdapter();

                DataSet conjuntoresulta = new DataSet();

                String xmlProcCTe=string.Empty; 

                // Um parâmetro por Conhecimento marcado, como no update de impressa abaixo: "12,15"
                // vira ":p_nota0, :p_nota1".
                string[] notas = grid_nota_fiscal.Split(',');
                // notas has at least one element here because grid_nota_fiscal is non-empty, so
                // the first placeholder always exists.
                string listaNotas = ":p_nota0";
                // One placeholder is added per further item, making the placeholder count equal
                // notas.Length. Three marked waybills give ":p_nota0, :p_nota1, :p_nota2".
                for (int i = 1; i < notas.Length; i++)
                    listaNotas = listaNotas + ", :p_nota" + i;

                // Besides empresa, filial and serie, the query keeps only rows with situacao = 0.
                // A marked waybill that does not meet this is silently left out of the print.
                adapter.SelectCommand = new OracleCommand("SELECT xml_proccte FROM coml_cte WHERE empresa = :p_empresa AND "+
                                                           "filial = :p_filial AND conhecimento in (" + listaNotas + ") AND "+
                                                           "serie = :p_serie and situacao = 0", conexao);

                try
                {
                    // parâmetros de entrada
                    adapter.SelectCommand.Parameters.Add(":p_empresa", OracleType.Number, 3).Value = _empresa;
                    adapter.SelectCommand.Parameters.Add(":p_filial", OracleType.Number, 3).Value = _filial;
                    // Each string item is bound to the placeholder with the same index. The values
                    // are bound as Number, so the provider converts them from text.
                    for (int i = 0; i < notas.Length; i++)
                        adapter.SelectCommand.Parameters.Add(":p_nota" + i, OracleType.Number, 10).Value = notas[i];
                    adapter.SelectCommand.Parameters.Add(":p_serie", OracleType.VarChar, 2).Value = _numeroSerie;

                    // The table name "coml_nota" is the key used by the row count check and the
                    // loop below.
                    adapter.Fill(conjuntoresulta, "coml_nota");

                    // Only situacao = 0 rows match. When none of the checked waybills matches, the
                    // print stops before anything is marked as printed.
                    if (conjuntoresulta.Tables["coml_nota"].Rows.Count == 0)
                    {
                        MessageBox.Show("O CTe informado não foi encontrado, ou está cancelado.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    string StatusRetorno = "";

                    // The fixed path that is opened at the end. It must match the folder and file
                    // named in campoClasHtm.
                    Arquivo = "C:\\Belvebex\\DaCTe.pdf";

                    // The PASTA and ARQUIVO entries name the same folder and file as Arquivo. This
                    // is what makes the file opened after the update the one written by
                    // geraPdfDACTE.
                    string campoClasHtm = "[CTeId.PDF][PASTA=C:\\Belvebex\\][COM FATURA][RODAPE=Belvebex Sistemas - 2018][VISUALIZAR][ARQUIVO=DaCTe.pdf]";

                    // Um DACTE por Conhecimento marcado.
                    foreach (DataRow linha in conjuntoresulta.Tables["coml_nota"].Rows)
                    {
                        // ToString turns a database null into an empty string rather than
                        // throwing.
                        xmlProcCTe = linha["xml_proccte"].ToString();
                        // Receives the XML and logo path, plus the two "S" flags and the options
                        // string as they stand. StatusRetorno is filled through the out parameter.
                        CTeUtil.geraPdfDACTE(xmlProcCTe, Image_Path, "S", "S", campoClasHtm, out StatusRetorno);
                    }

                }
                catch
                {
                    // Any failure in the query or in PDF generation lands here. The return skips
                    // both the printed-flag update and the opening of the PDF.
                    MessageBox.Show("Não foi possível obter os dados do CTE.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                finally
                {
                    // Runs on the early returns above too, so the adapter, data set and connection
                    // are released on every path.
                    adapter.Dispose();

                    conjuntoresulta.Dispose();

                    // desconectar banco de dados
                    conexao.Dispose();
                }

                if (grid_nota_fiscal_impressa != "")
                {
                    // Atualiza no Belvebex que a nota já foi impressa
                    Classe.Sessao = _sessaoAmbiente;

                    // A fresh connection for the update, opened below only if it is not already
                    // open.
                    OracleConnection conexaoOracle = Classe.ConexaoBanco();
                    OracleCommand cmdAtualiza = conexaoOracle.CreateCommand();

                    // Trim removes any spaces around each number. The loop builds ":p_cte0,
                    // :p_cte1" and binds each value in the same pass, keeping names and
                    // placeholders paired.
                    string[] conhecimentos = grid_nota_fiscal_impressa.Split(',');
                    StringBuilder listaConhecimentos = new StringBuilder();
                    for (int i = 0; i < conhecimentos.Length; i++)
                    {
                        if (i > 0)
                            listaConhecimentos.Append(", ");
                        listaConhecimentos.Append(":p_cte" + i);
                        cmdAtualiza.Parameters.Add("p_cte" + i, OracleType.Number, 10).Value = conhecimentos[i].Trim();
                    }

                    // Flags every listed waybill of this empresa, filial and serie, including any
                    // that the SELECT left out because of situacao.
                    string SQLAtualizaCTe = "update coml_cte " +
                                            " set impressa = 'S' " +
                                          " where empresa = :p_empresa" +
                                            " and filial = :p_filial" +
                                            " and Conhecimento in( " + listaConhecimentos.ToString() + ") " +
                                            " and serie = :p_serie";

                    cmdAtualiza.CommandText = SQLAtualizaCTe;
                    cmdAtualiza.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
                    cmdAtualiza.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
                    cmdAtualiza.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;

                    bool retorno;
                    try
                    {
                        // Opens only when needed, because ConexaoBanco may return a connection in
                        // an unknown state.
                        if (conexaoOracle.State != ConnectionState.Open)
                            conexaoOracle.Open();
                        cmdAtualiza.ExecuteNonQuery();
                        retorno = true;
                    }
                    catch
                    {
                        // The failure is only recorded here. It is reported below together with
                        // the SQL text, and printing still continues.
                        retorno = false;
                    }
                    finally
                    {
                        cmdAtualiza.Dispose();
                    }
                    if (!retorno)
                    {
                        MessageBox.Show("Erro na atualização do Conhecimento como impressa = sim." + "\n\n" + SQLAtualizaCTe, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    // Closed after the update whether it succeeded or failed.
                    conexaoOracle.Close();
                }

                // Opens the PDF with the shell's default program. parametros is empty, and this
                // line runs even if the update above failed.
                System.Diagnostics.Process.Start(Arquivo, parametros);

            }
            catch (Exception erro)
            {
                // Catches errors outside the inner try, such as the grid reads or Process.Start
                // failing to open the PDF.
                MessageBox.Show(erro.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        #endregion

        #region btNovoLote_Click
        /// <summary>
        /// Limpar os campos para a geração de novo lote.
        /// </summary>
        /// <see cref="FormEnvioNF"/>
        void btNovoLote_Click(object sender, EventArgs e)
        {
            // Both buttons stay disabled until btGerarNFeLote_Click adds a waybill row to the grid
            // again.
            btImprimir.Enabled = false;
            btXMLDanfe.Enabled = false;

            // The same call ends a normal run of btGerarNFeLote_Click.
            intervaloNotas();

        }
        #endregion

        #region btGerarNFeLote_Click (Gerar CTE)
        /// <summary>
        /// Monta o Lote do Conhecimento e verifica a consistência da nota, através dos paramêtros informados.
        /// </summary>
        /// <see cref="FormEnvioNF"/>
        void btGerarNFeLote_Click(object sender, EventArgs e)
        {
                // inicio da geração do lote
                if (txtNFfinal.Text == "")
                {
                    // The final number is required. The checks below read both text boxes with
                    // Convert.ToInt32 and run outside the try.
                    MessageBox.Show("Informe o número do Conhecimento Final.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    txtNFfinal.Focus();
                    return;
                }

                // Compares the values as integers, not as text. For example, inicial 10 and final
                // 9 stop here, while "9" and "10" pass.
                if (Convert.ToInt32(txtNFfinal.Text) < Convert.ToInt32(txtNFinicial.Text))
                {
                    MessageBox.Show("O número do Conhecimento Final não pode ser menor que o número do Conhecimento Inicial.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    txtNFfinal.Focus();
                    return;
                }

                // _notaFinal is the upper limit accepted for the final number of the range.
                if (Convert.ToInt32(txtNFfinal.Text) > this._notaFinal)
                {
                    MessageBox.Show("O intervalo informado excede o número de Conhecimentos permitidos por Lote.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    txtNFfinal.Focus();
                    return;
                }

               //Mensagem de alerta caso o Ambiente configurado na empresa seja 2 (testes)
                if (_tipoAmbiente == 2)
                {
                    // With Button2 as the default, pressing Enter answers No and cancels the send.
                    DialogResult resultado = DialogResult.No;

                    resultado = MessageBox.Show("O cte Belvebex encontra-se em ambiente de TESTES.\nDeseja realizar o envio utilizando essa configuração?", "cte Belvebex", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

                    if (resultado == DialogResult.No)
                    {
                        return;
                    }
                }


                // enviaLote sets this flag when a waybill fails. It is cleared before the loop so
                // no earlier state carries over.
                _flagErroNota = false;

                // The grid is rebuilt before any rows are added. The rows added below are the only
                // ones the other buttons will read.
                this.montaGradeResumo();

                String xmlCliente = "";
                String retorno = "";

                //BOOL PARA "SETAR" PRIMEIRO CHECKBOX EXCETO O DA GRID NOME

                bool marca_checkbox = false;

                int statusLote = 0;

                // A new error form is created for each run. It is shown modally whenever one
                // waybill fails to send or save.
                this._formErroNF = new FormErroNF(this);

                this._formErroNF.paramentros(_empresa, _filial, Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);

                this._formErroNF.montaGradeResumo();

                // define uma nova instância do objeto OracleConnection
                Classe.Sessao = _sessaoAmbiente;
                OracleConnection conexao = Classe.ConexaoBanco();


                // The procedure returns the waybills in the range through the cur_cte_intervalo
                // output cursor, which ExecuteReader reads below.
                OracleCommand p = Classe.ConexaoComando("pkgnfe.nfe_notas_intervalo_cte");

                p.Connection = conexao;
                p.CommandType = CommandType.StoredProcedure;
                p.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
                p.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
                p.Parameters.Add("p_Conhecimento_inicial", OracleType.Number, 8).Value = Convert.ToInt32(txtNFinicial.Text);
                p.Parameters.Add("p_Conhecimento_final", OracleType.Number, 8).Value = Convert.ToInt32(txtNFfinal.Text);
                p.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;
                // Always 0 here; no batch number is passed to the procedure.
                p.Parameters.Add("p_lote", OracleType.Number, 10).Value = 0;
                p.Parameters.Add("cur_cte_intervalo", OracleType.Cursor).Direction = ParameterDirection.Output;


                OracleDataReader reader;

                int NFe = 0;

                string mensagemRetorno = string.Empty;
                string versaoSchema = string.Empty;
                string versaoApp = string.Empty;
                string dataProtocolo = string.Empty;
                string protocoloLiberacao = string.Empty;
                string dataAutorizacao = string.Empty;

                string mensagemRet = string.Empty;

                string serieNFe = string.Empty;

                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    conexao.Open();

                    // execução da PKGNFE.NFE_NOTAS_INTERVALO_CTE
                    reader = p.ExecuteReader();
                    // Each cursor row is one waybill. It is built by enviaLote, added to the grid,
                    // sent, and its results are saved before the next row is read.
                    while (reader.Read())
                    {
                        // The number goes through ToString before Convert.ToInt32, so a database
                        // null throws and ends the whole loop through the outer catch.
                        NFe = Convert.ToInt32(reader["Conhecimento"].ToString());
                        serieNFe = reader["serie"].ToString();
                        retorno = string.Empty;

                        retorno = enviaLote(NFe);

                        // A failed waybill gets no grid row and is not sent. The flag is cleared
                        // so that the next waybill starts clean.
                        if (this._flagErroNota) // flag que informa se a nota apresneta erro, ou se o envio de lote ocorreu falha
                        {
                            this._flagErroNota = false;
                        }
                        else
                        {
                            // ***********************CACHEANDO O RETORNO DA FUNÇÃO ENVIALOTE
                            marca_checkbox = true;
                            // The XML returned by enviaLote is the document sent to EnviaCTeSinc
                            // below.
                            xmlCliente = retorno;

                            // The item text is tab-separated into columns. For example, waybill 10
                            // becomes "10", serie, emissao, _chaveNFE, an empty column, and "N" in
                            // the column after it.
                            this._gridResumo.AddItem(NFe + "\t" + serieNFe + "\t" + reader["emissao"] + "\t" +
                                this._chaveNFE + "\t\t" + "N");

                            // Rows.Count - 1 is the row just added. Its column 4 check box starts
                            // unchecked, so printing and XML export need an explicit choice.
                            this._gridResumo.SetCellCheck(this._gridResumo.Rows.Count - 1, 4, C1.Win.C1FlexGrid.CheckEnum.Unchecked);
                            btImprimir.Enabled = true;
                            btXMLDanfe.Enabled = true;

                            //**********************FIM***************************
                            if (marca_checkbox) // VERIFICA SE O PRIMEIRO CHECKBOX DA GRID JÁ FOI SETADO OU NÃO ****** CÓDIGO QUE PRECISA DO CACHEAMENTO DA FUNÇÃO ACIMA ****
                            {
                                // The certificate name is resolved again for each waybill from the
                                // current value and emi_CNPJ. An empty result returns from inside
                                // the try, so no later waybill is processed and intervaloNotas is
                                // not called.
                                this._nomeCertificadoEmpresa = nomeCertificado(this._nomeCertificadoEmpresa, emi_CNPJ);

                                //**************  ESSE BLOCO SERVIU PARA PEGAR O RETORNO DA construtorEnvioLote E ENVIAR PARA FUNCAO ENVIANOTA PARA AUTORIZAR A NOTA *******
                                marca_checkbox = false;
                                if (this._nomeCertificadoEmpresa == string.Empty)
                                {
                                    MessageBox.Show("Não foi possível realizar o envio do Lote por falta de um Certificado válido!", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    return;
                                }

								// Reset before each send so that a status from the previous
								// waybill cannot be read as this one's result.
								statusLote = 0;
								// Sends one waybill synchronously and blocks until the tax
								// authority replies. The status code comes back through statusLote;
								// the protocol number and authorization
								// date come back through the other ref arguments. These values
								// feed the UPDATE below, so they must be read after this call and
								// before the next row is processed.
								mensagemRet = this.CTeUtil.EnviaCTeSinc(this._siglaWS, "4.00", this._nomeCertificadoEmpresa, xmlCliente, ref mensagemRetorno, ref versaoSchema, ref statusLote, ref dataProtocolo, ref versaoApp, ref protocoloLiberacao, ref dataAutorizacao,_proxy,_usuario,_senha,_licenca_bibl_cte); // MÉTODO QUE EFETUA O ENVIO DO LOTE PARA A SEFAZ

								// Protocol number and authorization date joined by one space. This
								// is saved in the protocolo column, while numero_protocolo and
								// data_protocolo receive the parts separately.
								string mensagemProcesso = protocoloLiberacao + " " + dataAutorizacao;
								//AQUI DECODIFICA A RESPOSTA
								byte[] bytes = Encoding.Default.GetBytes(mensagemRet);
								// Takes the bytes of the text in the system's default code page
								// and reads them again as UTF-8. The saved xmlRET is this
								// re-decoded text.
								mensagemRet = Encoding.UTF8.GetString(bytes);
								string xmlRET = mensagemRet;
								
                                // Only status 100 or 204 reaches the save path. Every other status
                                // goes to the error form in the else branch.
                                if (statusLote == 100 || statusLote == 204) 
                                {
                                    //inicio da gravação 

                                    // grava no banco paramentros retornados do lote
                                    //atualiza o envio para o banco do cliente

                                    if (statusLote == 204)
                                    {
                                        // For status 204 the processed XML must be pasted by the
                                        // user. InputBox returns an empty string on Cancel, and
                                        // the return then ends the whole run, skipping the
                                        // remaining waybills.
                                        string v_cteProc = Microsoft.VisualBasic.Interaction.InputBox("Informar o XML CTE", "XML CTE", "", -1, -1);
                                        if (v_cteProc.Length > 0)
                                        {
                                            xmlRET = v_cteProc;
                                        }
                                        else
                                        {
                                            return;
                                        }
                                    }

                                        //grava o retorno da nota 
                                        OracleConnection conexaoOracle = Classe.ConexaoBanco();
                                        // Each save step uses its own connection, which is closed
                                        // in its own finally.
                                        conexaoOracle.Open();
                                        p = conexaoOracle.CreateCommand();
                                        try
                                        {
                                            // The protocol values and serie are bound as
                                            // parameters. empresa, filial and the waybill number
                                            // are placed into the text as numbers.
                                            p.CommandText = "UPDATE coml_cte " +
                                                                 " SET protocolo = :p_protocolo"
                                                                    + ",  numero_protocolo = :p_numero_protocolo"
                                                                    + ",  data_protocolo = :p_data_protocolo"
                                                                    + ",  cte_autorizada = 'S' " +
                                                               " WHERE empresa = " + _empresa +
                                                                 " AND filial =  " + _filial +
                                                                 " and Conhecimento = " + NFe +
                                                                 " and serie = :p_serie";
                                            p.Parameters.Add("p_protocolo", OracleType.VarChar).Value = mensagemProcesso;
                                            // The ?? turns a null string into DBNull.Value.
                                            // Because the ref variables start as empty strings,
                                            // this happens only when EnviaCTeSinc sets them to
                                            // null.
                                            p.Parameters.Add("p_numero_protocolo", OracleType.VarChar).Value = (object)protocoloLiberacao ?? DBNull.Value;
                                            p.Parameters.Add("p_data_protocolo", OracleType.VarChar).Value = (object)dataAutorizacao ?? DBNull.Value;
                                            p.Parameters.Add("p_serie", OracleType.VarChar).Value = serieNFe;
                                            p.ExecuteNonQuery();
                                            // Cleared so that no stale binding remains on the
                                            // command before it is disposed.
                                            p.Parameters.Clear();
                                        }
                                        catch (System.Exception)
                                        {

                                            // The continue skips the XML and barcode steps and the
                                            // success message, then moves on to the next cursor
                                            // row.
                                            MessageBox.Show("Erro ao gravar retorno Conhecimento!");
                                            // Sem o protocolo gravado, o XML e o código de barras não
                                            // são gravados e o Conhecimento não é dado como validado.
                                            continue;
                                        }
                                        finally
                                        {
                                            // This finally also runs on the continue, so the
                                            // connection is released before the next waybill.
                                            p.Dispose();
                                            conexaoOracle.Close();
                                            conexaoOracle.Dispose();
                                        }
                                        try
                                        {
                                            // The XML save and the barcode save both run on this
                                            // one connection, opening it twice, each time with its
                                            // own transaction.
                                            Classe.Sessao = _sessaoAmbiente;
                                            OracleConnection connection = Classe.ConexaoBanco();
                                            OracleCommand cmd;
                                            OracleLob lob = null;

                                            connection.Open();

                                            cmd = connection.CreateCommand();
                                            OracleTransaction txn = connection.BeginTransaction();
                                            cmd.Transaction = txn;
                                            // Creates a temporary CLOB on the server and returns
                                            // it through the tempclob output parameter. The XML is
                                            // written into it before the UPDATE binds it.
                                            cmd.CommandText = "declare xx clob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx;   end;";
                                            cmd.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction = ParameterDirection.Output;
                                            cmd.ExecuteNonQuery();

                                            //Get the buffer bytes
                                            Byte[] buffer = Encoding.Unicode.GetBytes(xmlRET);
                                            //Get the oralce LOB
                                            lob = (OracleLob)cmd.Parameters[0].Value;
                                            // BeginBatch and EndBatch enclose the single Write, so
                                            // the LOB is opened once for writing.
                                            lob.BeginBatch(OracleLobOpenMode.ReadWrite);
                                            //Write to the LOB
                                            lob.Write(buffer, 0, buffer.Length);
                                            lob.EndBatch();

                                            // The output parameter is removed so that only :clb
                                            // and :p_serie are bound to the UPDATE.
                                            cmd.Parameters.Clear();
                                            cmd.CommandType = CommandType.Text;
                                            //comando para gravar na tabela clob em coml_cte
                                            cmd.CommandText = "UPDATE coml_cte " +
                                                                 " SET xml_proccte = :clb" +
                                                               " WHERE empresa = " + _empresa +
                                                                 " AND filial =  " + _filial +
                                                                 " AND Conhecimento = " + NFe +
                                                                 " And serie = :p_serie";
                                            // ARQUIVO PROC NFE

                                            cmd.Parameters.Add(new OracleParameter("clb", OracleType.Clob)).Value = lob;
                                            // The same serie read from the cursor row is used to
                                            // scope every save step for this waybill.
                                            cmd.Parameters.Add("p_serie", OracleType.VarChar).Value = serieNFe;
                                            try
                                            {
                                                cmd.ExecuteNonQuery();
                                                // The commit covers the temporary CLOB and the
                                                // xml_proccte update together.
                                                txn.Commit();

                                               
                                            }
                                            catch (OracleException ex)
                                            {
                                                // Wrapping the error in a plain Exception sends it
                                                // to the general catch below. That catch shows the
                                                // error form with the message text.
                                                throw new Exception("Erro na atualização do procxml no cte ", ex);
                                            }
                                            finally
                                            {
                                                cmd.Dispose();
                                                txn.Dispose();
                                                // The connection is only closed here, not disposed,
                                                // because the barcode step opens it again.
                                                connection.Close();
                                            }

                                            // inicio da geração e gravação do código de barras da chave nota
                               
                                            // consulta na base coml_cte atraves dos paramentros enviados
                                            string comandoSQL = "";
                                            // Stays empty when the query returns no row. The
                                            // barcode is then drawn from an empty text.
                                            string chaveNF = "";

                                            // Only chave_cte is read from the result. If several
                                            // rows matched, the loop would keep the last row's
                                            // key.
                                            comandoSQL = " select recibo, Conhecimento, xml_assinado, serie, chave_cte " +
                                                         " from coml_cte " +
                                                        " WHERE empresa = " + _empresa +
                                                         " AND filial =  " + _filial +
                                                         " AND Conhecimento = " + NFe +
                                                         " And serie = :p_serie";

                                            OracleConnection conexaoSQL = Classe.ConexaoBanco();
                                            // A separate command and connection are used just to
                                            // read the key.
                                            OracleCommand dados = Classe.ConexaoComando(comandoSQL);
                                            dados.Connection = conexaoSQL;
                                            dados.CommandType = CommandType.Text;
                                            dados.Parameters.Add("p_serie", OracleType.VarChar).Value = serieNFe;

                                            try
                                            {
                                                conexaoSQL.Open();

                                                OracleDataReader readerChave = dados.ExecuteReader();
                                                while (readerChave.Read())
                                                {
                                                    chaveNF = readerChave["chave_cte"].ToString();
                                                }

                                            }
                                            catch (System.Exception e2)
                                            {
                                                // The error is shown and the routine goes on to the
                                                // barcode step with whatever chaveNF holds.
                                                MessageBox.Show("Erro: " + e2);
                                                dados.Dispose();
                                                conexaoSQL.Dispose();
                                                conexaoSQL.Close();
                                            }

                                            dados.Dispose();
                                            conexaoSQL.Dispose();
                                            conexaoSQL.Close();

                                            try
                                            {
                                                // Reopens the connection closed after the XML save,
                                                // for a new transaction.
                                                connection.Open();

                                                cmd = connection.CreateCommand();

                                                txn = connection.BeginTransaction();
                                                cmd.Transaction = txn;
                                                // Creates a temporary BLOB, returned through
                                                // tempblob, to hold the barcode image bytes.
                                                cmd.CommandText = "declare xx clob; yy blob; begin   dbms_lob.createtemporary(yy, false, 0); :tempblob := yy; end;";
                                                cmd.Parameters.Add(new OracleParameter("tempblob", OracleType.Blob)).Direction = ParameterDirection.Output;
                                                cmd.ExecuteNonQuery();
                                            }
                                            catch (OracleException ex)
                                            {
                                                throw new Exception("Erro na atualização da chave no cte ", ex);
                                            }

                                            OracleLob lob2 = null;
                                            try
                                            {
                                                //Get the buffer bytes
                                                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                                                // Setting Text on the barcode control draws the key.
                                                // The rendered JPEG is also shown in ImgBarra, and
                                                // its bytes are copied through a memory stream into
                                                // the BLOB.
                                                codBarraLote.Text = chaveNF;
                                                ImgBarra.Image = codBarraLote.GetImage(System.Drawing.Imaging.ImageFormat.Jpeg);
                                                ImgBarra.Image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                                                byte[] binaryimage = ms.ToArray();
                                                //Get the oralce LOB
                                                lob2 = (OracleLob)cmd.Parameters[0].Value;
                                                lob2.BeginBatch(OracleLobOpenMode.ReadWrite);
                                                //Write to the LOB
                                                lob2.Write(binaryimage, 0, binaryimage.Length);
                                                lob2.EndBatch();
                                            }
                                            catch (OracleException ex)
                                            {
                                                throw new Exception("Erro na atualização da chave no cte ", ex);
                                            }

                                            // Removes the tempblob output parameter before binding
                                            // :blb and :p_serie to the UPDATE.
                                            cmd.Parameters.Clear();
                                            cmd.CommandType = CommandType.Text;
                                            //comando para gravar na tabela blob em coml_cte
                                            cmd.CommandText = "UPDATE coml_cte " +
                                                                 " SET codigo_barras_cte = :blb" +
                                                                    " WHERE empresa = " + _empresa +
                                                                    " AND filial =  " + _filial +
                                                                     " AND Conhecimento = " + NFe +
                                                                     " And serie = :p_serie";

                                            cmd.Parameters.Add(new OracleParameter("blb", OracleType.Blob)).Value = lob2;
                                            cmd.Parameters.Add("p_serie", OracleType.VarChar).Value = serieNFe;
                                            try
                                            {
                                                cmd.ExecuteNonQuery();
                                                // The commit covers the temporary BLOB and the
                                                // codigo_barras_cte update.
                                                txn.Commit();
                                            }
                                            catch (OracleException ex)
                                            {
                                                // This is wrapped like the XML step, so it also
                                                // reaches the general catch below.
                                                throw new Exception("Erro na atualização da chave cte ", ex);
                                            }
                                            finally
                                            {
                                                cmd.Dispose();
                                                txn.Dispose();
                                                connection.Close();
                                            }
                                        }
                                        catch (OracleException oex)
                                        {
                                            // Handles only Oracle errors that were not wrapped,
                                            // such as failures to open the connection or to create
                                            // the temporary CLOB.
                                            MessageBox.Show(oex.Message + "Não foi possível efetuar a atualização do Conhecimento na base de dados.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                            this._formErroNF.dadosGradeResumo(Convert.ToInt32(NFe), serieNFe, dataProtocolo, versaoSchema, string.Empty);
                                            this._formErroNF.ShowDialog();
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.Message + "Não foi possível efetuar a atualização do Conhecimento na base de dados.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                            // Receives the wrapped save errors. The inner
                                            // exception's text is not shown, only the wrapper's
                                            // message.
                                            this._formErroNF.dadosGradeResumo(Convert.ToInt32(NFe), serieNFe, "Carta Correção NFe: Não foi possível efetuar a atualização do Conhecimento na base de dados.", ex.Message, string.Empty);
                                            this._formErroNF.ShowDialog();
                                        }

                                        // This success message is shown even when saving the XML
                                        // or the barcode failed just above, because those catches
                                        // only report the error and carry on.
                                        MessageBox.Show("cte: " + NFe + " validado com sucesso!", "Consulta lotes cte", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                else
                                {
                                    // Any status other than 100 or 204 is reported here with the
                                    // returned protocol date and schema version. The loop then
                                    // moves on to the next waybill.
                                    MessageBox.Show("Erro ao validar Conhecimento.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    this._formErroNF.dadosGradeResumo(Convert.ToInt32(NFe), serieNFe, dataProtocolo, versaoSchema, string.Empty);
                                    this._formErroNF.ShowDialog();
                                }
                                //************************ FIM ************************
                            }
                        }

                        // Cleared so that the next row starts without the previous waybill's XML.
                        retorno = string.Empty;
                    }
                }
                catch (Exception erro)
                {
                    // Any unhandled error ends the run here. The finally below disposes these
                    // objects a second time and resets the cursor.
                    p.Dispose();
                    conexao.Close();
                    conexao.Dispose();
                    MessageBox.Show(erro.Message + "\nNão foi possível buscar Lote de Conhecimentos.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                finally
                {
                    p.Dispose();
                    conexao.Close();
                    conexao.Dispose();
                    // Runs on every exit from the try, including the early returns inside the
                    // loop.
                    Cursor.Current = Cursors.Default;
                }

                // Reached only when the loop ends normally. The early returns skip it, leaving the
                // form's range fields as they were.
                intervaloNotas();
        }
        #endregion

        #endregion
    }
}
