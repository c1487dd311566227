// Substituto do controle de código de barras (codBarraLote) do FormEnvioNF: gera o Code 128
// do seu Text (a chave de acesso); o desenho fica a cargo do ZXing.Net.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;

namespace BarcodeControl
{
    public class Barcode : Control
    {
        /// <summary>Imagem do Code 128 de Text no formato pedido; em branco se Text for vazio.</summary>
        public Image GetImage(ImageFormat format)
        {
            int largura = Width > 0 ? Width : 300;
            int altura = Height > 0 ? Height : 60;
            Bitmap bmp;
            if (string.IsNullOrEmpty(Text))
            {
                bmp = new Bitmap(largura, altura);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                }
            }
            else
            {
                BarcodeWriter writer = new BarcodeWriter
                {
                    Format = BarcodeFormat.CODE_128,
                    Options = new EncodingOptions { Width = largura, Height = altura, Margin = 2, PureBarcode = true }
                };
                bmp = writer.Write(Text);
            }
            MemoryStream ms = new MemoryStream();
            bmp.Save(ms, format);
            bmp.Dispose();
            ms.Position = 0;
            return Image.FromStream(ms);
        }
    }
}
