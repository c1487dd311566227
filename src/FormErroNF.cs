/*
 * Lists in a grid the Conhecimentos that could not be sent, one row per failure with number,
 * series, step and message. The caller builds it with a FormEnvioNF, stores company, branch, user
 * and session through paramentros, calls montaGradeResumo, then calls dadosGradeResumo once per
 * failure. montaGradeResumo must run first, since only it sets the four columns and their
 * captions.
 */
using System.Windows.Forms;
using C1.Win.C1FlexGrid;
using QuavoVex;

namespace Belvebex
{
    /// <summary>
    /// Lista os Conhecimentos que não puderam ser enviados, com a etapa e a mensagem do erro.
    /// </summary>
    public class FormErroNF : Form
    {
        #region .: Variáveis :.
        FormEnvioNF _formEnvioNF;
        int _empresa;
        int _filial;
        int _usuario;
        string _sessao;
        C1FlexGrid _gridResumo;
        #endregion

        public FormErroNF(FormEnvioNF formEnvioNF)
        {
            _formEnvioNF = formEnvioNF;
            InitializeComponent();
        }

        #region InitializeComponent
        void InitializeComponent()
        {
            this._gridResumo = new C1FlexGrid();
            this.SuspendLayout();
            this._gridResumo.Dock = DockStyle.Fill;
            this._gridResumo.Name = "_gridResumo";
            this.ClientSize = new System.Drawing.Size(640, 300);
            this.Controls.Add(this._gridResumo);
            this.Name = "FormErroNF";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Conhecimentos com erro";
            this.ResumeLayout(false);
        }
        #endregion

        #region .: Métodos :.
        public void paramentros(int empresa, int filial, int usuario, string sessao)
        {
            _empresa = empresa;
            _filial = filial;
            _usuario = usuario;
            _sessao = sessao;
        }

        /// <summary>
        /// Esvazia a lista, deixando só o cabeçalho.
        /// </summary>
        public void montaGradeResumo()
        {
            // Count 1 drops every data row and keeps only the header row.
            _gridResumo.Rows.Count = 1;
            _gridResumo.Cols.Count = 4;
            _gridResumo.Cols[0].Caption = "Conhecimento";
            _gridResumo.Cols[1].Caption = "Série";
            _gridResumo.Cols[2].Caption = "Etapa";
            _gridResumo.Cols[3].Caption = "Mensagem";
            _gridResumo.Cols[3].Width = 360;
        }

        public void dadosGradeResumo(int conhecimento, string serie, string etapa, string mensagem, string complemento)
        {
            // The tab-separated parts fill columns 0 to 3 in order; for example, 123, "1",
            // "Envio", "Falha" becomes the row 123 | 1 | Envio | Falha.
            _gridResumo.AddItem(conhecimento + "\t" + serie + "\t" + etapa + "\t" + mensagem);
        }
        #endregion
    }
}
