// Substitui a impressão do DACTE da biblioteca CTe_Util: grava em PDF (PDFsharp) os dados do CT-e processado.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace CTe_Util
{
    public partial class CTeUtil
    {
        #region .: DACTE :.
        /// <summary>
        /// Grava o DACTE em [PASTA=...][ARQUIVO=...] de campoClasHtm, com o rodapé [RODAPE=...];
        /// status fica "" quando deu certo, senão diz o que houve.
        /// </summary>
        public void geraPdfDACTE(string xmlProcCTe, string logo, string canhoto, string fatura, string campoClasHtm, out string status)
        {
            status = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlProcCTe);
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("c", NS);
                Func<string, string> V = caminho =>
                {
                    XmlNode no = doc.SelectSingleNode("//c:" + caminho.Replace("/", "/c:"), ns);
                    return no == null ? "" : no.InnerText;
                };
                XmlNode id = doc.SelectSingleNode("//c:infCTe/@Id", ns);
                if (id == null)
                {
                    status = "XML do CT-e processado sem o grupo infCTe.";
                    return;
                }
                string chave = id.Value.Substring(3);

                string pasta = Campo(campoClasHtm, "PASTA") ?? "";
                string arquivo = Campo(campoClasHtm, "ARQUIVO") ?? "CTe" + chave + ".pdf";
                if (pasta.Length > 0) { Directory.CreateDirectory(pasta); }

                CultureInfo br = new CultureInfo("pt-BR");
                Func<string, string> R = v => v.Length == 0 ? "" : double.Parse(v, IC).ToString("N2", br);
                Func<string, string> P = g => (V(g + "/xNome") + "  " + V(g + "/CNPJ") + V(g + "/CPF")
                                               + (V(g + "/IE").Length > 0 ? "  IE " + V(g + "/IE") : "")).Trim();
                Func<string, string> E = g =>
                {
                    XmlNode e = doc.SelectSingleNode("//c:" + g + "/*[starts-with(local-name(), 'ender')]", ns);
                    if (e == null) { return ""; }
                    Func<string, string> C = n => e[n, NS] == null ? "" : e[n, NS].InnerText;
                    return C("xLgr") + ", " + C("nro") + " " + C("xCpl") + " - " + C("xBairro") + " - " + C("xMun") + "/" + C("UF")
                           + (C("CEP").Length > 0 ? " - CEP " + C("CEP") : "");
                };
                string[] papeis = { "rem", "exped", "receb", "dest" };
                string toma = V("toma4/xNome").Length > 0 ? "toma4" : papeis[Math.Min(3, Math.Max(0, int.Parse("0" + V("toma3/toma"))))];

                List<string[]> linhas = new List<string[]>();
                Action<string, string> L = (rotulo, valor) => { if (valor.Trim().Length > 0) { linhas.Add(new[] { rotulo, valor }); } };
                Action<string> S = titulo => linhas.Add(new[] { titulo, null });

                S("DACTE - Documento Auxiliar do Conhecimento de Transporte Eletrônico");
                L("Modelo / Série / Número", V("ide/mod") + " / " + V("ide/serie") + " / " + V("ide/nCT"));
                L("Emissão", V("ide/dhEmi"));
                L("Chave de acesso", Regex.Replace(chave, ".{4}(?!$)", "$0 "));
                L("Protocolo de autorização", V("protCTe/infProt/nProt").Length > 0
                    ? V("protCTe/infProt/nProt") + "  " + V("protCTe/infProt/dhRecbto") : "CT-e sem protocolo de autorização");
                L("CFOP - Natureza", V("ide/CFOP") + " - " + V("ide/natOp"));
                L("Ambiente", V("ide/tpAmb") == "2" ? "Homologação - sem valor fiscal" : "Produção");
                S("Emitente");
                L("Nome / CNPJ", P("emit"));
                L("Endereço", E("emit"));
                L("Fone", V("enderEmit/fone"));
                foreach (string[] parte in new[] { new[] { "rem", "Remetente" }, new[] { "exped", "Expedidor" },
                                                   new[] { "receb", "Recebedor" }, new[] { "dest", "Destinatário" },
                                                   new[] { toma, "Tomador do serviço" } })
                {
                    if (P(parte[0]).Length == 0) { continue; }
                    S(parte[1]);
                    L("Nome / Documento", P(parte[0]));
                    L("Endereço", E(parte[0]));
                }
                S("Percurso");
                L("Início da prestação", V("ide/xMunIni") + " - " + V("ide/UFIni"));
                L("Término da prestação", V("ide/xMunFim") + " - " + V("ide/UFFim"));
                S("Valores da prestação");
                L("Valor total da prestação", R(V("vPrest/vTPrest")));
                L("Valor a receber", R(V("vPrest/vRec")));
                L("ICMS - CST", V("ICMS/*/CST"));
                L("Base de cálculo", R(V("ICMS/*/vBC")));
                L("Alíquota ICMS (%)", R(V("ICMS/*/pICMS")));
                L("Valor do ICMS", R(V("ICMS/*/vICMS")));
                L("Tributos aprox.", R(V("imp/vTotTrib")));
                S("Carga e documentos");
                L("Produto predominante", V("infCarga/proPred"));
                L("Valor da carga", R(V("infCarga/vCarga")));
                L("Quantidade", V("infQ/qCarga") + " " + V("infQ/tpMed"));
                foreach (XmlNode n in doc.SelectNodes("//c:infNFe/c:chave", ns)) { L("NF-e", n.InnerText); }
                L("RNTRC", V("rodo/RNTRC"));
                if (Regex.IsMatch(campoClasHtm, @"\[COM FATURA\]"))
                {
                    L("Fatura", V("fat/nFat") + (V("fat/vLiq").Length > 0 ? "  líquido " + R(V("fat/vLiq")) : ""));
                    foreach (XmlNode d in doc.SelectNodes("//c:dup", ns))
                    {
                        L("Duplicata", string.Join("  ", d.ChildNodes.Cast<XmlNode>().Select(c => c.LocalName == "vDup" ? R(c.InnerText) : c.InnerText)));
                    }
                }
                S("Observações");
                L("", V("compl/xObs"));
                foreach (XmlNode o in doc.SelectNodes("//c:ObsCont | //c:ObsFisco", ns)) { L(((XmlElement)o).GetAttribute("xCampo"), o.InnerText); }

                Desenha(Path.Combine(pasta, arquivo), linhas, logo, Campo(campoClasHtm, "RODAPE") ?? "");
            }
            catch (Exception ex)
            {
                status = "Erro ao gerar o DACTE: " + ex.Message;
            }
        }

        static string Campo(string campos, string nome)
        {
            Match m = Regex.Match(campos ?? "", @"\[" + nome + @"=([^\]]*)\]");
            return m.Success ? m.Groups[1].Value : null;
        }

        static void Desenha(string caminho, List<string[]> linhas, string logo, string rodape)
        {
            if (GlobalFontSettings.FontResolver == null) { GlobalFontSettings.FontResolver = new Fontes(); }
            XFont fonte = new XFont("Arial", 9), negrito = new XFont("Arial", 9, XFontStyleEx.Bold);
            PdfDocument pdf = new PdfDocument();
            XGraphics g = null;
            double y = 900;
            Action nova = () =>
            {
                g = XGraphics.FromPdfPage(pdf.AddPage());
                g.DrawString(rodape, fonte, XBrushes.Gray, 36, 820);
                y = 40;
            };
            nova();
            if (File.Exists(logo))
            {
                try { g.DrawImage(XImage.FromFile(logo), 460, 20, 100, 50); }
                catch (Exception) { }
            }
            foreach (string[] l in linhas)
            {
                bool titulo = l[1] == null;
                List<string> partes = new List<string>();
                string resto = titulo ? l[0] : l[1];
                while (resto.Length > 80)
                {
                    int corte = resto.LastIndexOf(' ', 80);
                    corte = corte < 20 ? 80 : corte;
                    partes.Add(resto.Substring(0, corte));
                    resto = resto.Substring(corte).TrimStart();
                }
                partes.Add(resto);
                if (y + (titulo ? 22 : 12) * partes.Count > 800) { nova(); }
                if (titulo)
                {
                    y += 8;
                    g.DrawRectangle(XPens.Black, XBrushes.LightGray, 36, y - 10, 523, 14);
                    g.DrawString(l[0], negrito, XBrushes.Black, 40, y);
                    y += 14;
                    continue;
                }
                g.DrawString(l[0], negrito, XBrushes.Black, 40, y);
                foreach (string p in partes)
                {
                    g.DrawString(p, fonte, XBrushes.Black, 180, y);
                    y += 12;
                }
            }
            pdf.Save(caminho);
        }

        /// <summary>Fontes TrueType do sistema (DejaVu no Linux, Arial no Windows) para o PDFsharp.</summary>
        class Fontes : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familia, bool negrito, bool italico)
            {
                return new FontResolverInfo(negrito ? "B" : "R");
            }

            public byte[] GetFont(string face)
            {
                bool b = face == "B";
                foreach (string f in new[] { "/usr/share/fonts/truetype/dejavu/DejaVuSans" + (b ? "-Bold" : "") + ".ttf",
                                             Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), b ? "arialbd.ttf" : "arial.ttf") })
                {
                    if (File.Exists(f)) { return File.ReadAllBytes(f); }
                }
                throw new FileNotFoundException("Fonte TrueType não encontrada para o DACTE.");
            }
        }
        #endregion
    }
}
