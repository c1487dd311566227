// Faz as vezes do web service de autorização de CT-e da SEFAZ, que não pode ser alcançado daqui:
// confere o XML, a chave de acesso e a assinatura, e lembra as chaves autorizadas em arquivos.
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Text.RegularExpressions;
using System.Xml;

namespace CTe_Util
{
    /// <summary>
    /// Unlike the SEFAZ service, it checks the signature only against the certificate the signature
    /// itself carries, with no check of that certificate's issuer chain or of the issuer's
    /// registration. It also keeps the authorized keys as files in the temporary folder.
    /// </summary>
    internal class Autorizador
    {
        internal const string VerAplic = "CTeLocal-4.00";
        static readonly string Pasta = Path.Combine(Path.GetTempPath(), "cte-autorizador");

        internal int cStat;
        internal string xMotivo, nProt = "", dhAut = "", Retorno;
        internal readonly string dhRecbto = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

        internal Autorizador(string xml)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("c", CTeUtil.NS);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            string chave = "", tpAmb = "", digVal = "";
            try
            {
                doc.LoadXml(xml);
                XmlElement infCTe = doc.SelectSingleNode("/c:CTe/c:infCTe", ns) as XmlElement;
                XmlElement sig = doc.SelectSingleNode("/c:CTe/ds:Signature", ns) as XmlElement;
                string id = infCTe == null ? "" : infCTe.GetAttribute("Id");
                chave = id.Length == 47 ? id.Substring(3) : "";
                tpAmb = Texto(doc, ns, "/c:CTe/c:infCTe/c:ide/c:tpAmb");
                digVal = Texto(doc, ns, "/c:CTe/ds:Signature/ds:SignedInfo/ds:Reference/ds:DigestValue");
                if (infCTe == null)
                {
                    Responde(225, "Rejeição: Falha no Schema XML do CT-e (grupo infCTe não encontrado)");
                }
                else if (!Regex.IsMatch(id, "^CTe[0-9]{44}$"))
                {
                    Responde(227, "Rejeição: Chave de Acesso do campo Id inválida (" + id + ")");
                }
                else if (CTeUtil.Dv(chave.Substring(0, 43)) != chave[43] - '0')
                {
                    Responde(236, "Rejeição: Chave de Acesso inválida (dígito verificador)");
                }
                else if (Texto(doc, ns, "/c:CTe/c:infCTe/c:ide/c:cDV") != chave.Substring(43))
                {
                    Responde(253, "Rejeição: Dígito verificador da chave de acesso difere do cDV informado");
                }
                else if (sig == null || !Confere(doc, sig, id))
                {
                    Responde(297, "Rejeição: Assinatura difere do calculado" + (sig == null ? " (CT-e sem assinatura)" : ""));
                }
                else if (File.Exists(Path.Combine(Pasta, chave)))
                {
                    string[] anterior = File.ReadAllText(Path.Combine(Pasta, chave)).Split(' ');
                    nProt = anterior[0];
                    dhAut = anterior[1];
                    Responde(204, "Rejeição: Duplicidade de CT-e [nProt:" + nProt + "][dhAut:" + dhAut + "]");
                }
                else
                {
                    Directory.CreateDirectory(Pasta);
                    nProt = "1" + chave.Substring(0, 2) + dhRecbto.Substring(2, 2)
                            + (Directory.GetFiles(Pasta).Length + 1).ToString("D10");
                    dhAut = dhRecbto;
                    File.WriteAllText(Path.Combine(Pasta, chave), nProt + " " + dhAut);
                    Responde(100, "Autorizado o uso do CT-e");
                }
            }
            catch (XmlException ex)
            {
                Responde(225, "Rejeição: Falha no Schema XML do CT-e (" + ex.Message + ")");
            }

            string protCTe = "<protCTe versao=\"4.00\"><infProt>" + CTeUtil.T("tpAmb", tpAmb) + CTeUtil.T("verAplic", VerAplic)
                             + CTeUtil.T("chCTe", chave) + CTeUtil.T("dhRecbto", dhRecbto) + CTeUtil.T("nProt", cStat == 100 ? nProt : "")
                             + CTeUtil.T("digVal", digVal) + CTeUtil.T("cStat", cStat.ToString()) + CTeUtil.T("xMotivo", xMotivo)
                             + "</infProt></protCTe>";
            // On success it returns a cteProc that joins the CT-e and its protocol, whereas the
            // SEFAZ service answers with a retCTe holding the protCTe and leaves building the
            // cteProc to the issuer.
            Retorno = cStat == 100
                      ? "<cteProc versao=\"4.00\" xmlns=\"" + CTeUtil.NS + "\">" + doc.DocumentElement.OuterXml + protCTe + "</cteProc>"
                      : "<retCTe versao=\"4.00\" xmlns=\"" + CTeUtil.NS + "\">" + protCTe + "</retCTe>";
        }

        void Responde(int status, string motivo)
        {
            cStat = status;
            xMotivo = motivo;
        }

        static string Texto(XmlDocument doc, XmlNamespaceManager ns, string caminho)
        {
            XmlNode no = doc.SelectSingleNode(caminho, ns);
            return no == null ? "" : no.InnerText;
        }

        /// <summary>A assinatura tem de cobrir o infCTe (referência "#Id") e conferir com o certificado que ela traz.</summary>
        static bool Confere(XmlDocument doc, XmlElement sig, string id)
        {
            try
            {
                SignedXml assinatura = new SignedXml(doc);
                assinatura.LoadXml(sig);
                return assinatura.SignedInfo.References.Count == 1
                       && ((Reference)assinatura.SignedInfo.References[0]).Uri == "#" + id
                       && assinatura.CheckSignature();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
