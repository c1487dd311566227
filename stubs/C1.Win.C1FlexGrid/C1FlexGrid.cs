// Substituto do C1FlexGrid (ComponentOne), que nenhum registro fornece: grade simples com a
// linha 0 de cabeçalho, AddItem/GetData e caixas de seleção que o usuário marca com o mouse.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace C1.Win.C1FlexGrid
{
    /// <summary>
    /// ComponentOne's CheckEnum also has the tri-state values TSChecked, TSUnchecked and TSGrayed;
    /// this stub has only None, Checked and Unchecked.
    /// </summary>
    public enum CheckEnum { None, Checked, Unchecked }

    #region Coluna e coleções
    public class Column
    {
        private readonly C1FlexGrid _grid;
        private string _caption = "";
        private int _width = 80;
        private Type _dataType = typeof(object);

        internal Column(C1FlexGrid grid)
        {
            _grid = grid;
        }

        public string Caption
        {
            get { return _caption; }
            set { _caption = value ?? ""; _grid.Invalidate(); }
        }

        public int Width
        {
            get { return _width; }
            set { _width = value; _grid.Invalidate(); }
        }

        /// <summary>typeof(bool) faz da coluna uma coluna de caixas de seleção.</summary>
        public Type DataType
        {
            get { return _dataType; }
            set { _dataType = value; _grid.MarcaColuna(this); }
        }
    }

    public class RowCollection
    {
        private readonly C1FlexGrid _grid;

        internal RowCollection(C1FlexGrid grid)
        {
            _grid = grid;
        }

        /// <summary>Inclui a linha 0 (cabeçalho).</summary>
        public int Count
        {
            get { return _grid._linhas.Count; }
            set { _grid.AjustaLinhas(value); }
        }
    }

    public class ColumnCollection
    {
        private readonly C1FlexGrid _grid;

        internal ColumnCollection(C1FlexGrid grid)
        {
            _grid = grid;
        }

        public int Count
        {
            get { return _grid._colunas.Count; }
            set { _grid.AjustaColunas(value); }
        }

        public Column this[int index]
        {
            get { return _grid._colunas[index]; }
        }
    }

    internal class Celula
    {
        public object Dado = "";
        public CheckEnum Check;
    }
    #endregion

    /// <summary>
    /// The stub starts with 10 columns and none of them fixed, so column 0 holds data like any
    /// other; in ComponentOne's grid, column 0 is a fixed header column by default.
    /// </summary>
    public class C1FlexGrid : Control
    {
        internal readonly List<Celula[]> _linhas = new List<Celula[]>();
        internal readonly List<Column> _colunas = new List<Column>();
        private readonly VScrollBar _barra = new VScrollBar();

        /// <summary>
        /// Rows here exposes only Count, with no indexer or row objects, unlike ComponentOne's
        /// RowCollection.
        /// </summary>
        public RowCollection Rows { get; }
        public ColumnCollection Cols { get; }

        public C1FlexGrid()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = SystemColors.Window;
            Rows = new RowCollection(this);
            Cols = new ColumnCollection(this);
            _barra.Dock = DockStyle.Right;
            _barra.Visible = false;
            _barra.ValueChanged += delegate { Invalidate(); };
            Controls.Add(_barra);
            AjustaColunas(10);
            AjustaLinhas(1);
        }

        #region Métodos públicos
        /// <summary>Acrescenta uma linha; o texto separado por tabulações vai às colunas 0, 1, 2...</summary>
        public void AddItem(string item)
        {
            Celula[] linha = NovaLinha(_linhas.Count);
            string[] partes = (item ?? "").Split('\t');
            for (int c = 0; c < partes.Length && c < linha.Length; c++)
            {
                linha[c].Dado = partes[c];
            }
            _linhas.Add(linha);
            Atualiza();
        }

        public object GetData(int row, int col)
        {
            return row == 0 ? _colunas[col].Caption : _linhas[row][col].Dado;
        }

        public CheckEnum GetCellCheck(int row, int col)
        {
            return _linhas[row][col].Check;
        }

        public void SetCellCheck(int row, int col, CheckEnum check)
        {
            _linhas[row][col].Check = check;
            Invalidate();
        }
        #endregion

        #region Estrutura
        private Celula[] NovaLinha(int indice)
        {
            Celula[] linha = new Celula[_colunas.Count];
            for (int c = 0; c < linha.Length; c++)
            {
                linha[c] = NovaCelula(indice, c);
            }
            return linha;
        }

        private Celula NovaCelula(int linha, int coluna)
        {
            Celula cel = new Celula();
            if (linha > 0 && _colunas[coluna].DataType == typeof(bool))
            {
                cel.Check = CheckEnum.Unchecked;
            }
            return cel;
        }

        internal void AjustaLinhas(int quantidade)
        {
            if (quantidade < 0)
            {
                quantidade = 0;
            }
            if (_linhas.Count > quantidade)
            {
                _linhas.RemoveRange(quantidade, _linhas.Count - quantidade);
            }
            while (_linhas.Count < quantidade)
            {
                _linhas.Add(NovaLinha(_linhas.Count));
            }
            Atualiza();
        }

        internal void AjustaColunas(int quantidade)
        {
            if (quantidade < 0)
            {
                quantidade = 0;
            }
            if (_colunas.Count > quantidade)
            {
                _colunas.RemoveRange(quantidade, _colunas.Count - quantidade);
            }
            while (_colunas.Count < quantidade)
            {
                _colunas.Add(new Column(this));
            }
            for (int r = 0; r < _linhas.Count; r++)
            {
                Celula[] linha = _linhas[r];
                int antes = linha.Length;
                Array.Resize(ref linha, quantidade);
                for (int c = antes; c < quantidade; c++)
                {
                    linha[c] = NovaCelula(r, c);
                }
                _linhas[r] = linha;
            }
            Atualiza();
        }

        internal void MarcaColuna(Column coluna)
        {
            int c = _colunas.IndexOf(coluna);
            for (int r = 1; r < _linhas.Count; r++)
            {
                _linhas[r][c].Check = coluna.DataType == typeof(bool) ? CheckEnum.Unchecked : CheckEnum.None;
            }
            Invalidate();
        }
        #endregion

        #region Desenho, rolagem e mouse
        private int AlturaLinha
        {
            get { return Math.Max(Font.Height + 4, 18); }
        }

        private int Topo
        {
            get { return _barra.Visible ? _barra.Value : 1; }
        }

        private void Atualiza()
        {
            int visiveis = Math.Max(ClientSize.Height / AlturaLinha - 1, 1);
            int dados = _linhas.Count - 1;
            _barra.Visible = dados > visiveis;
            if (_barra.Visible)
            {
                _barra.Minimum = 1;
                _barra.Maximum = dados;
                _barra.LargeChange = visiveis;
                _barra.Value = Math.Min(_barra.Value, dados - visiveis + 1);
            }
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Atualiza();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (_barra.Visible)
            {
                int valor = _barra.Value - Math.Sign(e.Delta) * 3;
                _barra.Value = Math.Max(_barra.Minimum, Math.Min(valor, _barra.Maximum - _barra.LargeChange + 1));
            }
        }

        /// <summary>
        /// A click can only toggle a check box; this stub has no cell editing, whereas
        /// ComponentOne's grid lets the user edit cells by default.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            int r = e.Y / AlturaLinha;
            if (e.Button != MouseButtons.Left || r == 0)
            {
                return;
            }
            r += Topo - 1;
            int x = 0;
            for (int c = 0; c < _colunas.Count && r < _linhas.Count; c++)
            {
                x += _colunas[c].Width;
                if (e.X < x)
                {
                    Celula cel = _linhas[r][c];
                    if (cel.Check != CheckEnum.None)
                    {
                        cel.Check = cel.Check == CheckEnum.Checked ? CheckEnum.Unchecked : CheckEnum.Checked;
                        Invalidate();
                    }
                    return;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int alt = AlturaLinha;
            int y = 0;
            for (int r = 0; r < _linhas.Count && y < Height; r = r == 0 ? Topo : r + 1)
            {
                int x = 0;
                for (int c = 0; c < _colunas.Count; c++)
                {
                    Rectangle ret = new Rectangle(x, y, _colunas[c].Width, alt);
                    Rectangle texto = ret;
                    string valor;
                    if (r == 0)
                    {
                        g.FillRectangle(SystemBrushes.Control, ret);
                        valor = _colunas[c].Caption;
                    }
                    else
                    {
                        valor = Convert.ToString(_linhas[r][c].Dado);
                        CheckEnum check = _linhas[r][c].Check;
                        if (check != CheckEnum.None)
                        {
                            ControlPaint.DrawCheckBox(g, new Rectangle(x + 3, y + (alt - 13) / 2, 13, 13),
                                check == CheckEnum.Checked ? ButtonState.Checked : ButtonState.Normal);
                            texto = new Rectangle(x + 18, y, ret.Width - 18, alt);
                        }
                    }
                    TextRenderer.DrawText(g, valor, Font, texto, ForeColor, TextFormatFlags.VerticalCenter |
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                    g.DrawRectangle(SystemPens.ControlDark, ret.X, ret.Y, ret.Width - 1, ret.Height - 1);
                    x += _colunas[c].Width;
                }
                y += alt;
            }
            g.DrawRectangle(SystemPens.ControlDark, 0, 0, Width - 1, Height - 1);
            base.OnPaint(e);
        }
        #endregion
    }
}
