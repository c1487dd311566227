// Substitui o envio síncrono da biblioteca CTe_Util: assina o infCTe (XML-DSig) com o certificado do
// repositório "My" do usuário e o entrega ao Autorizador, que faz as vezes da SEFAZ.
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace CTe_Util
{
    public partial class CTeUtil
    {
        #region .: Envio síncrono :.
        /// <summary>
        /// Assina e envia um CT-e; devolve o CT-e processado (cteProc) quando autorizado, senão a resposta (retCTe).
        /// O proxy não é usado (não há rede) e a licença é recebida como veio.
        /// </summary>
        public string EnviaCTeSinc(string siglaWS, string versao, string nomeCertificado, string xml, ref string mensagemRetorno,
                                   ref string versaoSchema, ref int status, ref string dataProtocolo, ref string versaoApp,
                                   ref string protocolo, ref string dataAutorizacao, string proxy, string usuario, string senha,
                                   string licenca)
        {
            try
            {
                XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(xml);
                xml = Assina(doc, nomeCertificado);
            }
            catch (XmlException)
            {
                // XML mal formado segue como veio: quem o rejeita é o autorizador.
            }
            catch (Exception ex)
            {
                status = 999;
                mensagemRetorno = versaoSchema = "Erro ao assinar o CT-e: " + ex.Message;
                dataProtocolo = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
                versaoApp = protocolo = dataAutorizacao = "";
                return "";
            }

            Autorizador resposta = new Autorizador(xml);
            status = resposta.cStat;
            mensagemRetorno = resposta.xMotivo;
            versaoSchema = status == 100 ? versao : resposta.xMotivo;
            dataProtocolo = resposta.dhRecbto;
            versaoApp = Autorizador.VerAplic;
            protocolo = resposta.nProt;
            dataAutorizacao = resposta.dhAut;
            // Devolvido como o texto UTF-8 lido na página de código padrão: o formulário o decodifica de volta.
            return Encoding.Default.GetString(Encoding.UTF8.GetBytes(resposta.Retorno));
        }

        static string Assina(XmlDocument doc, string nomeCertificado)
        {
            X509Certificate2 certificado = null;
            X509Store repositorio = new X509Store("My", StoreLocation.CurrentUser);
            repositorio.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (X509Certificate2 c in repositorio.Certificates)
                {
                    if (c.Subject == nomeCertificado && c.HasPrivateKey) { certificado = c; break; }
                }
            }
            finally
            {
                repositorio.Close();
            }
            if (certificado == null)
            {
                throw new Exception("certificado \"" + nomeCertificado + "\" com chave privada não encontrado no repositório My do usuário.");
            }

            XmlElement infCTe = doc.GetElementsByTagName("infCTe", NS)[0] as XmlElement;
            if (infCTe == null) { throw new Exception("grupo infCTe não encontrado."); }

            SignedXml assinatura = new SignedXml(doc) { SigningKey = certificado.GetRSAPrivateKey() };
            assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            Reference referencia = new Reference("#" + infCTe.GetAttribute("Id")) { DigestMethod = SignedXml.XmlDsigSHA1Url };
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinatura.AddReference(referencia);
            assinatura.KeyInfo = new KeyInfo();
            assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinatura.ComputeSignature();
            doc.DocumentElement.AppendChild(doc.ImportNode(assinatura.GetXml(), true));
            return doc.OuterXml;
        }
        #endregion
    }
}
