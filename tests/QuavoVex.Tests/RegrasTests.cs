/*
 * Checks the form's business rules one at a time, each on a new Tela whose adjustment SQL changes
 * a single column of the sample data. The first group clicks Generate, then reads back the dialog
 * messages, the error rows and coml_cte to see whether a lot went out. The second group calls
 * Tela.Xml to get the XML the form builds for one conhecimento. It then looks for the group or
 * value the adjusted column should produce. The theory data pairs each input with its expected
 * message or tag.
 */
using System.Linq;
using System.Windows.Forms;
using Belvebex;
using C1.Win.C1FlexGrid;
using Xunit;

namespace QuavoVex.Tests
{
    /// <summary>
    /// As regras de que os trabalhos dependem: consistências do lote, grupos do XML, chave,
    /// certificado e retornos do envio.
    /// </summary>
    public class RegrasTests
    {
        #region Gerar CTe
        [Theory]
        [InlineData("", "Informe o número do Conhecimento Final.")]
        [InlineData("0", "O número do Conhecimento Final não pode ser menor que o número do Conhecimento Inicial.")]
        [InlineData("3", "O intervalo informado excede o número de Conhecimentos permitidos por Lote.")]
        public void IntervaloInvalidoNaoEnvia(string final, string mensagem)
        {
            using (Tela tela = new Tela())
            {
                // An empty final, a final below the start, and a range larger than one lot allows
                // each stop the send before any key is generated.
                tela.GeraLote(final);

                // Comparing the whole list proves that no other dialog appeared.
                Assert.Equal(new[] { mensagem }, tela.Mensagens);
                Assert.Equal("0", Tela.Valor("select count(*) from coml_cte where chave_cte is not null"));
            }
        }

        [Fact]
        public void NaoNoAmbienteDeTestesNaoEnvia()
        {
            using (Tela tela = new Tela())
            {
                // Resposta answers every message box from here on, so the test-environment
                // question gets No and the send stops there.
                tela.Resposta = DialogResult.No;
                tela.Clica("btGerarNFeLote");

                // Assert.Single fails if the question shows up twice or not at all.
                Assert.Single(tela.Mensagens, m => m.Contains("ambiente de TESTES"));
                Assert.Equal("0", Tela.Valor("select count(*) from coml_cte where chave_cte is not null"));
            }
        }

        [Fact]
        public void SemCertificadoNaoEnvia()
        {
            // Pointing the company at a CNPJ with no certificate found blocks the whole lot before
            // any row is authorized.
            using (Tela tela = new Tela("update sist_empresa set cnpj = '99888777000166'"))
            {
                tela.Clica("btGerarNFeLote");

                Assert.Contains("Não foi possível realizar o envio do Lote por falta de um Certificado válido!", tela.Mensagens);
                Assert.Equal("0", Tela.Valor("select count(*) from coml_cte where cte_autorizada = 'S'"));
            }
        }

        [Fact]
        public void DuplicidadeGravaOXmlInformado()
        {
            using (Tela tela = new Tela())
            {
                // The first lot authorizes conhecimento 1. Resetting it to 'N' and clearing its
                // XML, while keeping the same code, makes the second send repeat a key that was
                // already used.
                tela.GeraLote("1");
                Tela.Executa("update coml_cte set cte_autorizada = 'N', xml_proccte = null where conhecimento = 1");
                // The second send opens an input dialog. Tela.Fecha types this text into it and
                // confirms, and that exact text is what gets stored as the processed XML.
                tela.XmlInformado = "<cteProc>informado</cteProc>";
                tela.Clica("btNovoLote");
                tela.GeraLote("1");

                Assert.Equal("<cteProc>informado</cteProc>", Tela.Valor("select xml_proccte from coml_cte where conhecimento = 1"));
                Assert.Equal("S", Tela.Valor("select cte_autorizada from coml_cte where conhecimento = 1"));
            }
        }

        [Fact]
        public void ErroNaChaveVaiParaAListaDeErros()
        {
            // An empty company CNPJ makes key generation fail for conhecimento 1.
            using (Tela tela = new Tela("update sist_empresa set cnpj = ''"))
            {
                tela.GeraLote("1");

                // The error form is read through the envio form's private field instead of
                // Tela.Erros.
                FormErroNF erros = tela.Campo<FormErroNF>("_formErroNF");
                // Its single row starts with the conhecimento cells and the step that failed, and
                // the main grid keeps only its header row.
                Assert.StartsWith("1|1|Gerando chave cte DLL: |", Tela.Linhas(tela.Campo<C1FlexGrid>("_gridResumo", erros)).Single());
                Assert.Equal(1, tela.Grade.Rows.Count);
            }
        }
        #endregion

        #region XML do CT-e
        [Theory]
        [InlineData("20", "<ICMS20><CST>20</CST><pRedBC>33.33</pRedBC>")]
        [InlineData("41", "<ICMS45><CST>41</CST>")]
        [InlineData("60", "<ICMS60><CST>60</CST><vBCSTRet>533.36</vBCSTRet>")]
        [InlineData("90", "<ICMS90><CST>90</CST><pRedBC>33.33</pRedBC>")]
        [InlineData("99", "<ICMSSN>")]
        public void GrupoDoIcmsPeloCst(string cst, string grupo)
        {
            // Every row gets the given CST. The group must open right after <ICMS>: CST 41 falls
            // under ICMS45, and 99 gives ICMSSN.
            using (Tela tela = new Tela("update coml_cte set cst = :p0", cst))
            {
                Assert.Contains("<ICMS>" + grupo, tela.Xml(2));
            }
        }

        [Theory]
        [InlineData(50, "PR", true)]
        [InlineData(0, "PR", false)]
        [InlineData(50, "SP", false)]
        public void IcmsDaUfDeDestinoSoEntreUfs(int valor, string ufFim, bool temGrupo)
        {
            // Both columns are set on every row. ICMSUFFim appears only with a nonzero value and
            // PR as the final UF. A zero value or SP leaves it out.
            using (Tela tela = new Tela("update coml_cte set valor_icms_uf_dest = :p0, uf_fim = :p1", valor, ufFim))
            {
                Assert.Equal(temGrupo, tela.Xml(1).Contains("<ICMSUFFim>"));
            }
        }

        [Fact]
        public void CpfOuCnpjPorParticipante()
        {
            using (Tela tela = new Tela())
            {
                // In conhecimento 2 the sender carries a CNPJ. The recipient and the tomador,
                // given as toma 3, carry the same CPF.
                string xml = tela.Xml(2);

                Assert.Contains("<rem><CNPJ>11444777000161</CNPJ>", xml);
                Assert.Contains("<dest><CPF>12345678909</CPF>", xml);
                Assert.Contains("<toma4><toma>3</toma><CPF>12345678909</CPF>", xml);
            }
        }

        [Fact]
        public void ObservacoesCortadasEm160()
        {
            string texto = new string('A', 200);
            // One :p0 puts the same 200-character text into both observation columns.
            using (Tela tela = new Tela("update coml_cte set obs_contribuinte = :p0, obs_fiscal = :p0", texto))
            {
                string xml = tela.Xml(1);

                // xObs keeps all 200 characters after its fixed prefix. ObsCont and ObsFisco keep
                // 200 - 40 = 160. Since every character is the same, this checks the length, not
                // which end is cut.
                Assert.Contains("<xObs>CARGA PALETIZADA. " + texto + "</xObs>", xml);
                Assert.Contains("<ObsCont xCampo=\"Observações\"><xTexto>" + texto.Substring(40) + "</xTexto>", xml);
                Assert.Contains("<ObsFisco xCampo=\"ObsFisco\"><xTexto>" + texto.Substring(40) + "</xTexto>", xml);
            }
        }

        [Theory]
        [InlineData(1, "1")]
        [InlineData(3, "3")]
        public void CrtPeloRegimeDeApuracao(int regime, string crt)
        {
            // regime_apuracao 1 gives CRT 1 and 3 gives CRT 3, as the last tag of the emitter
            // group.
            using (Tela tela = new Tela("update sist_empresa set regime_apuracao = :p0", regime))
            {
                Assert.Contains("<CRT>" + crt + "</CRT></emit>", tela.Xml(1));
            }
        }

        [Theory]
        [InlineData("244123456119", "1")]
        [InlineData("ISENTO", "2")]
        [InlineData(null, "9")]
        public void IndicadorDaIeDoTomador(string ie, string indicador)
        {
            // A numeric IE gives indIEToma 1, and ISENTO gives 2. A null IE, which Tela.Executa
            // sends as DBNull, gives 9.
            using (Tela tela = new Tela("update cte_clientes set ie = :p0 where cliente = 1", ie))
            {
                Assert.Contains("<indIEToma>" + indicador + "</indIEToma>", tela.Xml(1));
            }
        }

        [Fact]
        public void ComplementoSubstituiOBlocoNormal()
        {
            string chave = "35261211222333000181570010000000091123456783";
            // Setting ref_cte turns the CT-e into a complement. The referenced key goes into
            // infCteComp, and the infCTeNorm block is left out.
            using (Tela tela = new Tela("update coml_cte set ref_cte = :p0", chave))
            {
                string xml = tela.Xml(1);

                Assert.Contains("<infCteComp><chCTe>" + chave + "</chCTe></infCteComp>", xml);
                Assert.DoesNotContain("<infCTeNorm>", xml);
            }
        }

        [Fact]
        public void DigitoDaChaveDeAcesso()
        {
            // A fixed code replaces the random one, so the key can be predicted. Building
            // conhecimento 1's XML also stores its key, and the expected value includes the last
            // digit the test is named after.
            using (Tela tela = new Tela("update coml_cte set codigo_seguranca = 12345678"))
            {
                tela.Xml(1);

                Assert.Equal("35261211222333000181570010000000011123456785", Tela.Valor("select chave_cte from coml_cte where conhecimento = 1"));
            }
        }
        #endregion
    }
}
