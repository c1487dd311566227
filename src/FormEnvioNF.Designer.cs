namespace QuavoVex
{
    partial class FormEnvioNF
    {
        #region Windows Form Designer generated code
        private System.Windows.Forms.Label lblNFinicial;
        private System.Windows.Forms.Label lblNFfinal;
        private System.Windows.Forms.Label lblSerieLote;
        private System.Windows.Forms.TextBox txtNFinicial;
        private System.Windows.Forms.TextBox txtNFfinal;
        private System.Windows.Forms.TextBox txtSerieLote;
        private C1.Win.C1FlexGrid.C1FlexGrid _gridResumo;
        private System.Windows.Forms.Button btGerarNFeLote;
        private System.Windows.Forms.Button btNovoLote;
        private System.Windows.Forms.Button btXMLDanfe;
        private System.Windows.Forms.Button btImprimir;
        private System.Windows.Forms.Button btGerarPDFlote;
        private System.Windows.Forms.PictureBox FiguraLogoCliente;
        private System.Windows.Forms.PictureBox ImgBarra;
        private BarcodeControl.Barcode codBarraLote;

        private void InitializeComponent()
        {
            this.lblNFinicial = new System.Windows.Forms.Label();
            this.lblNFfinal = new System.Windows.Forms.Label();
            this.lblSerieLote = new System.Windows.Forms.Label();
            this.txtNFinicial = new System.Windows.Forms.TextBox();
            this.txtNFfinal = new System.Windows.Forms.TextBox();
            this.txtSerieLote = new System.Windows.Forms.TextBox();
            this._gridResumo = new C1.Win.C1FlexGrid.C1FlexGrid();
            this.btGerarNFeLote = new System.Windows.Forms.Button();
            this.btNovoLote = new System.Windows.Forms.Button();
            this.btXMLDanfe = new System.Windows.Forms.Button();
            this.btImprimir = new System.Windows.Forms.Button();
            this.btGerarPDFlote = new System.Windows.Forms.Button();
            this.FiguraLogoCliente = new System.Windows.Forms.PictureBox();
            this.ImgBarra = new System.Windows.Forms.PictureBox();
            this.codBarraLote = new BarcodeControl.Barcode();
            this.SuspendLayout();
            // 
            // lblNFinicial
            // 
            this.lblNFinicial.Location = new System.Drawing.Point(12, 15);
            this.lblNFinicial.Name = "lblNFinicial";
            this.lblNFinicial.Size = new System.Drawing.Size(120, 20);
            this.lblNFinicial.Text = "Conhecimento Inicial";
            // 
            // txtNFinicial
            // 
            this.txtNFinicial.Location = new System.Drawing.Point(135, 12);
            this.txtNFinicial.Name = "txtNFinicial";
            this.txtNFinicial.Size = new System.Drawing.Size(80, 20);
            // 
            // lblNFfinal
            // 
            this.lblNFfinal.Location = new System.Drawing.Point(230, 15);
            this.lblNFfinal.Name = "lblNFfinal";
            this.lblNFfinal.Size = new System.Drawing.Size(110, 20);
            this.lblNFfinal.Text = "Conhecimento Final";
            // 
            // txtNFfinal
            // 
            this.txtNFfinal.Location = new System.Drawing.Point(345, 12);
            this.txtNFfinal.Name = "txtNFfinal";
            this.txtNFfinal.Size = new System.Drawing.Size(80, 20);
            // 
            // lblSerieLote
            // 
            this.lblSerieLote.Location = new System.Drawing.Point(440, 15);
            this.lblSerieLote.Name = "lblSerieLote";
            this.lblSerieLote.Size = new System.Drawing.Size(40, 20);
            this.lblSerieLote.Text = "Série";
            // 
            // txtSerieLote
            // 
            this.txtSerieLote.Location = new System.Drawing.Point(485, 12);
            this.txtSerieLote.Name = "txtSerieLote";
            this.txtSerieLote.ReadOnly = true;
            this.txtSerieLote.Size = new System.Drawing.Size(40, 20);
            // 
            // _gridResumo
            // 
            this._gridResumo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._gridResumo.Location = new System.Drawing.Point(12, 45);
            this._gridResumo.Name = "_gridResumo";
            this._gridResumo.Size = new System.Drawing.Size(976, 300);
            // 
            // btGerarNFeLote
            // 
            this.btGerarNFeLote.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btGerarNFeLote.Location = new System.Drawing.Point(12, 355);
            this.btGerarNFeLote.Name = "btGerarNFeLote";
            this.btGerarNFeLote.Size = new System.Drawing.Size(100, 28);
            this.btGerarNFeLote.Text = "Gerar CTe";
            this.btGerarNFeLote.Click += new System.EventHandler(this.btGerarNFeLote_Click);
            // 
            // btNovoLote
            // 
            this.btNovoLote.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btNovoLote.Location = new System.Drawing.Point(118, 355);
            this.btNovoLote.Name = "btNovoLote";
            this.btNovoLote.Size = new System.Drawing.Size(100, 28);
            this.btNovoLote.Text = "Novo Lote";
            this.btNovoLote.Click += new System.EventHandler(this.btNovoLote_Click);
            // 
            // btXMLDanfe
            // 
            this.btXMLDanfe.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btXMLDanfe.Location = new System.Drawing.Point(224, 355);
            this.btXMLDanfe.Name = "btXMLDanfe";
            this.btXMLDanfe.Size = new System.Drawing.Size(100, 28);
            this.btXMLDanfe.Text = "XML";
            this.btXMLDanfe.Click += new System.EventHandler(this.btXMLDanfe_Click);
            // 
            // btImprimir
            // 
            this.btImprimir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btImprimir.Location = new System.Drawing.Point(330, 355);
            this.btImprimir.Name = "btImprimir";
            this.btImprimir.Size = new System.Drawing.Size(100, 28);
            this.btImprimir.Text = "Imprimir";
            this.btImprimir.Click += new System.EventHandler(this.btImprimir_Click);
            // 
            // btGerarPDFlote
            // 
            this.btGerarPDFlote.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btGerarPDFlote.Location = new System.Drawing.Point(436, 355);
            this.btGerarPDFlote.Name = "btGerarPDFlote";
            this.btGerarPDFlote.Size = new System.Drawing.Size(100, 28);
            this.btGerarPDFlote.Text = "Gerar PDF";
            this.btGerarPDFlote.Click += new System.EventHandler(this.btGerarPDFlote_Click);
            // 
            // FiguraLogoCliente
            // 
            this.FiguraLogoCliente.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.FiguraLogoCliente.Location = new System.Drawing.Point(888, 5);
            this.FiguraLogoCliente.Name = "FiguraLogoCliente";
            this.FiguraLogoCliente.Size = new System.Drawing.Size(100, 35);
            this.FiguraLogoCliente.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            // 
            // ImgBarra
            // 
            this.ImgBarra.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ImgBarra.Location = new System.Drawing.Point(768, 351);
            this.ImgBarra.Name = "ImgBarra";
            this.ImgBarra.Size = new System.Drawing.Size(220, 36);
            this.ImgBarra.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            // 
            // codBarraLote
            // 
            this.codBarraLote.Location = new System.Drawing.Point(768, 351);
            this.codBarraLote.Name = "codBarraLote";
            this.codBarraLote.Size = new System.Drawing.Size(220, 36);
            this.codBarraLote.Visible = false;
            // 
            // FormEnvioNF
            // 
            this.ClientSize = new System.Drawing.Size(1000, 395);
            this.Controls.Add(this.lblNFinicial);
            this.Controls.Add(this.txtNFinicial);
            this.Controls.Add(this.lblNFfinal);
            this.Controls.Add(this.txtNFfinal);
            this.Controls.Add(this.lblSerieLote);
            this.Controls.Add(this.txtSerieLote);
            this.Controls.Add(this._gridResumo);
            this.Controls.Add(this.btGerarNFeLote);
            this.Controls.Add(this.btNovoLote);
            this.Controls.Add(this.btXMLDanfe);
            this.Controls.Add(this.btImprimir);
            this.Controls.Add(this.btGerarPDFlote);
            this.Controls.Add(this.FiguraLogoCliente);
            this.Controls.Add(this.ImgBarra);
            this.Controls.Add(this.codBarraLote);
            this.Name = "FormEnvioNF";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Envio de CT-e";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
