/*
 * Opens the envio form over freshly reloaded sample data and lets tests act on it as a user would.
 * Through reflection they type into private text fields, click private buttons and call the
 * private method that builds a CT-e's XML. A WinForms timer runs Fecha every 50 ms on the UI
 * thread, so the tick still fires while a click is blocked inside a modal dialog. Each tick
 * records the dialog's text or error rows and closes it. Parallel runs are switched off because
 * every test shares one database and one working folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OracleClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Belvebex;
using C1.Win.C1FlexGrid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavoVex.Tests
{
    /// <summary>
    /// O FormEnvioNF aberto como o Program.Main o abre, sobre os dados de db/exemplo.sql (com um
    /// código numérico novo, para a chave não repetir a de outra execução) e o ajuste do teste.
    /// Fecha cada MessageBox, InputBox e FormErroNF que um clique abre e guarda o que mostraram.
    /// </summary>
    public sealed class Tela : IDisposable
    {
        /// <summary>
        /// Every test uses this folder. The constructor creates it, makes it the current directory
        /// and stores Pasta + "xml/" as the company's pasta_nfe.
        /// </summary>
        public const string Pasta = "/tmp/belvebex-teste/";
        /// <summary>
        /// Points five levels above the folder that holds the test binaries, which is where
        /// db/exemplo.sql is read from.
        /// </summary>
        static readonly string Raiz = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../");
        /// <summary>
        /// Shared by all tests, so each new Tela draws a new security code between 10000000 and
        /// 99999998.
        /// </summary>
        static readonly Random Sorteio = new Random();

        /// <summary>
        /// Texts of the message boxes closed by Fecha, in the order they appeared.
        /// </summary>
        public readonly List<string> Mensagens = new List<string>();
        /// <summary>
        /// Rows of each FormErroNF closed by Fecha, each row as pipe-joined cells.
        /// </summary>
        public readonly List<string> Erros = new List<string>();
        /// <summary>
        /// The answer given to each message box. It stays Yes unless a test changes it before
        /// clicking.
        /// </summary>
        public DialogResult Resposta = DialogResult.Yes;
        /// <summary>
        /// Text typed into each text box of any other dialog, such as an input box, before the
        /// dialog is confirmed with OK.
        /// </summary>
        public string XmlInformado = "";
        public readonly FormEnvioNF Form;
        /// <summary>
        /// A WinForms timer, so Fecha runs on the UI thread, even while a modal dialog's message
        /// loop is running.
        /// </summary>
        readonly Timer _fechador = new Timer { Interval = 50 };

        /// <param name="ajuste">SQL do teste, com os valores em :p0, :p1...</param>
        public Tela(string ajuste = "", params object[] valores)
        {
            Directory.CreateDirectory(Pasta);
            Environment.CurrentDirectory = Pasta;
            int n = valores.Length;
            // One command runs the sample data, then the folder and the random code, then the
            // test's adjustment, so later statements override earlier ones. Test values take :p0
            // onward and the two extra values take the next numbers. For example, with one test
            // value the folder is :p1 and the code is :p2.
            Executa(File.ReadAllText(Raiz + "db/exemplo.sql") + "; update sist_empresa set pasta_nfe = :p" + n + ";" +
                    " update coml_cte set codigo_seguranca = :p" + (n + 1) + "; " + ajuste,
                    valores.Concat(new object[] { Pasta + "xml/", Sorteio.Next(10000000, 99999999) }).ToArray());
            // The timer starts before the form is created, so any dialog raised while the form
            // opens is closed too.
            _fechador.Tick += Fecha;
            _fechador.Start();
            // Show, unlike ShowDialog, returns at once, so the test can drive the form.
            Form = new FormEnvioNF(1, 1, "7", "belvebex");
            Form.Show();
        }

        /// <summary>Executa o SQL com os valores nos parâmetros :p0, :p1...</summary>
        public static void Executa(string sql, params object[] valores)
        {
            // Each call opens and closes its own connection, taken from the program's connection
            // class.
            OracleConnection conexao = new ClasseBelvebex.ClasseBelvebex { Sessao = "belvebex" }.ConexaoBanco();
            OracleCommand cmd = new OracleCommand(sql, conexao);
            for (int i = 0; i < valores.Length; i++)
            {
                // Ints go as Number and everything else as VarChar. Null becomes DBNull, so a
                // column can be set to SQL null.
                cmd.Parameters.Add("p" + i, valores[i] is int ? OracleType.Number : OracleType.VarChar).Value = valores[i] ?? DBNull.Value;
            }
            conexao.Open();
            cmd.ExecuteNonQuery();
            conexao.Close();
        }

        public static string Valor(string sql)
        {
            return new ClasseBelvebex.ClasseBelvebex { Sessao = "belvebex" }.DBRetornaValor(sql);
        }

        public T Campo<T>(string nome, object objeto = null)
        {
            // Reads a private instance field of objeto, or of the form when objeto is null. An
            // unknown name makes GetField return null, and the call then throws.
            return (T)(objeto ?? Form).GetType().GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(objeto ?? Form);
        }

        public C1FlexGrid Grade
        {
            get { return Campo<C1FlexGrid>("_gridResumo"); }
        }

        public void Texto(string campo, string valor)
        {
            Campo<TextBox>(campo).Text = valor;
        }

        public void Clica(string botao)
        {
            // PerformClick runs the handler synchronously. Any modal dialog it opens is closed by
            // the timer, and then the call returns.
            Campo<Button>(botao).PerformClick();
        }

        /// <summary>Gera e envia o lote do intervalo, como o botão Gerar CTe.</summary>
        public void GeraLote(string final)
        {
            Texto("txtNFfinal", final);
            Clica("btGerarNFeLote");
        }

        /// <summary>O XML que o enviaLote monta para o Conhecimento.</summary>
        public string Xml(int conhecimento)
        {
            // Invokes the form's private enviaLote with the conhecimento number and returns the
            // string it produces.
            return (string)typeof(FormEnvioNF).GetMethod("enviaLote", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, new object[] { conhecimento });
        }

        /// <summary>As linhas da grade como "c0|c1|...".</summary>
        public static List<string> Linhas(C1FlexGrid grade)
        {
            List<string> linhas = new List<string>();
            // Starts at row 1, leaving out row 0. A null cell adds nothing between its separators.
            for (int l = 1; l < grade.Rows.Count; l++)
            {
                string linha = "";
                for (int c = 0; c < grade.Cols.Count; c++)
                {
                    linha += (c > 0 ? "|" : "") + grade.GetData(l, c);
                }
                linhas.Add(linha);
            }
            return linhas;
        }

        void Fecha(object sender, EventArgs e)
        {
            // Loops over a copy, because closing a form changes Application.OpenForms.
            foreach (Form janela in new ArrayList(Application.OpenForms))
            {
                // The envio form itself and any hidden forms are left alone.
                if (janela == Form || !janela.Visible)
                {
                    continue;
                }
                if (janela is FormErroNF)
                {
                    // The error grid is read before the window closes.
                    Erros.AddRange(Linhas(Campo<C1FlexGrid>("_gridResumo", janela)));
                    janela.Close();
                }
                else if (janela.GetType().Name == "MessageBoxForm")
                {
                    // The message box keeps its text in the private msgbox_text field. Setting
                    // DialogResult ends its modal loop with that answer.
                    Mensagens.Add(Campo<string>("msgbox_text", janela));
                    janela.DialogResult = Resposta;
                }
                else
                {
                    // Any other visible dialog is treated as an input box, and only its direct
                    // child text boxes are filled.
                    foreach (Control controle in janela.Controls)
                    {
                        if (controle is TextBox)
                        {
                            controle.Text = XmlInformado;
                        }
                    }
                    janela.DialogResult = DialogResult.OK;
                }
            }
        }

        public void Dispose()
        {
            _fechador.Dispose();
            Form.Dispose();
        }
    }
}
