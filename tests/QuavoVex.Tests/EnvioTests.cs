/*
 * Drives the envio form from end to end by clicking its buttons through Tela, then checks what the
 * clicks left behind: messages captured from dialogs, rows in coml_cte, files written to disk and
 * the grid's contents. Each test builds a new Tela, which reloads the sample data with a random
 * security code, so no test sees rows changed by another. Grid checks count rows from 1, after the
 * header row, and pick check-box columns by index.
 */
using System.IO;
using System.Windows.Forms;
using C1.Win.C1FlexGrid;
using Xunit;

namespace QuavoVex.Tests
{
    /// <summary>
    /// Um teste por trabalho da tela, com os cliques do usuário.
    /// </summary>
    public class EnvioTests
    {
        [Fact]
        public void AbrirTelaTrazIntervaloPendente()
        {
            // The adjustment runs after the sample data and the random code, so marking
            // conhecimento 1 authorized leaves only 2 pending. Just opening the form, with no
            // click, shows 2 as both the start and the end of the range.
            using (Tela tela = new Tela("update coml_cte set cte_autorizada = 'S' where conhecimento = 1"))
            {
                Assert.Equal("2", tela.Campo<TextBox>("txtNFinicial").Text);
                Assert.Equal("2", tela.Campo<TextBox>("txtNFfinal").Text);
                Assert.Equal("1", tela.Campo<TextBox>("txtSerieLote").Text);
                // _notaFinal is a private field read directly, and it must hold the same 2 that
                // the text box shows.
                Assert.Equal(2, tela.Campo<int>("_notaFinal"));
            }
        }

        [Fact]
        public void GerarCTeEnviaEGravaOLote()
        {
            using (Tela tela = new Tela())
            {
                // Counts server sessions on the test database through PostgreSQL's
                // pg_stat_activity view. The count taken after the first lot is the baseline for
                // the second lot.
                string conexoes = "select count(*) from pg_stat_activity where datname = current_database()";
                tela.Clica("btGerarNFeLote");
                string conexoesDoLote = Tela.Valor(conexoes);

                Assert.Contains("cte: 1 validado com sucesso!", tela.Mensagens);
                Assert.Contains("cte: 2 validado com sucesso!", tela.Mensagens);
                // Both rows must be authorized, with a 44-character key, a protocol, a processed
                // XML that holds an nProt element, and a barcode.
                Assert.Equal("2", Tela.Valor("select count(*) from coml_cte where cte_autorizada = 'S' and protocolo like '1%' and length(chave_cte) = 44 " +
                                             "and xml_proccte like '%<nProt>%' and length(codigo_barras_cte) > 0"));
                Assert.Contains("<proPred>PECAS AUTOMOTIVAS</proPred>", Tela.Valor("select xml_proccte from coml_cte where conhecimento = 1"));
                // cte.xml is read from a fixed path, not from Pasta. It must hold the
                // ELETRODOMESTICOS cargo, which differs from conhecimento 1's.
                Assert.Contains("<proPred>ELETRODOMESTICOS</proPred>", File.ReadAllText(Path.Combine("c:\\belvebex\\", "cte.xml")));
                // Three rows means the header plus one row per conhecimento. Column 3 of row 1
                // holds conhecimento 1's stored key.
                Assert.Equal(3, tela.Grade.Rows.Count);
                Assert.Equal(Tela.Valor("select chave_cte from coml_cte where conhecimento = 1"), tela.Grade.GetData(1, 3));
                Assert.NotNull(tela.Campo<PictureBox>("ImgBarra").Image);

                // Um segundo lote igual não deixa conexões abertas a mais.
                Tela.Executa("update coml_cte set cte_autorizada = 'N', codigo_seguranca = codigo_seguranca + 1");
                // Resetting both rows to 'N' and adding 1 to every security code lets the same two
                // conhecimentos be sent again with new keys. New Lot rereads the range before the
                // second send.
                tela.Clica("btNovoLote");
                tela.Clica("btGerarNFeLote");
                Assert.Equal(conexoesDoLote, Tela.Valor(conexoes));
            }
        }

        [Fact]
        public void NovoLoteReleIntervaloEDesabilitaBotoes()
        {
            using (Tela tela = new Tela())
            {
                Tela.Executa("update coml_cte set cte_autorizada = 'S' where conhecimento = 1");
                // New Lot rereads the pending range from the table, so the outside update moves
                // the start to 2. Print and XML stay disabled.
                tela.Clica("btNovoLote");

                Assert.Equal("2", tela.Campo<TextBox>("txtNFinicial").Text);
                Assert.False(tela.Campo<Button>("btImprimir").Enabled);
                Assert.False(tela.Campo<Button>("btXMLDanfe").Enabled);
            }
        }

        [Fact]
        public void XmlGravaOArquivoDaLinhaMarcada()
        {
            using (Tela tela = new Tela())
            {
                // A lot ending at 1 leaves only conhecimento 1 in row 1, and checking column 4 of
                // that row selects it for the XML button.
                tela.Clica("btNovoLote");
                tela.GeraLote("1");
                tela.Grade.SetCellCheck(1, 4, CheckEnum.Checked);
                tela.Clica("btXMLDanfe");

                // The message names the folder that Tela stored as pasta_nfe. The file
                // 1_1-procCTe.xml in that folder must equal the XML saved in the table.
                Assert.Contains("Arquivo XML gerado na pasta " + Tela.Pasta + "xml/.", tela.Mensagens);
                Assert.Equal(Tela.Valor("select xml_proccte from coml_cte where conhecimento = 1"),
                             File.ReadAllText(Path.Combine(Tela.Pasta + "xml/\\", "1_1-procCTe.xml")));
            }
        }

        [Fact]
        public void ImprimirGeraODacteEMarcaImpressa()
        {
            using (Tela tela = new Tela())
            {
                string dacte = Path.Combine("C:\\Belvebex\\", "DaCTe.pdf");
                // Deleting the DACTE first keeps a file from an earlier run from passing the
                // check.
                File.Delete(dacte);
                tela.GeraLote("2");
                tela.Grade.SetCellCheck(1, 4, CheckEnum.Checked);
                tela.Grade.SetCellCheck(2, 4, CheckEnum.Checked);
                tela.Clica("btImprimir");

                // Every PDF file starts with the %PDF header. Both checked rows must then be
                // marked impressa.
                Assert.StartsWith("%PDF", File.ReadAllText(dacte));
                Assert.Equal("2", Tela.Valor("select count(*) from coml_cte where impressa = 'S'"));
            }
        }

        [Fact]
        public void GerarPdfChamaORelatorioPorLinhaMarcada()
        {
            using (Tela tela = new Tela())
            {
                Directory.CreateDirectory(Tela.Pasta + "xml/");
                // Old per-row files are removed, so the checks below only see files written by
                // this click.
                File.Delete(Tela.Pasta + "xml/1_1.pdf");
                File.Delete(Tela.Pasta + "xml/2_1.pdf");
                tela.GeraLote("2");
                // Row 1 is checked in column 6 and row 2 in column 9. Each row gets its own file,
                // named after its conhecimento.
                tela.Grade.SetCellCheck(1, 6, CheckEnum.Checked);
                tela.Grade.SetCellCheck(2, 9, CheckEnum.Checked);
                tela.Clica("btGerarPDFlote");

                // Both files are read as text. The first must carry the report parameter for
                // conhecimento 1, and the second must carry the report's file name.
                Assert.Contains("p_nota_fiscal=1", File.ReadAllText(Tela.Pasta + "xml/1_1.pdf"));
                Assert.Contains("rel_danfe_lote.rep", File.ReadAllText(Tela.Pasta + "xml/2_1.pdf"));
            }
        }

        [Fact]
        public void CTeRejeitadoApareceNaListaDeErros()
        {
            // The adjustment runs after the random code is set, so it replaces only conhecimento
            // 1's code. That conhecimento is refused, while 2 still goes through.
            using (Tela tela = new Tela("update coml_cte set codigo_seguranca = 123456789 where conhecimento = 1"))
            {
                tela.Clica("btGerarNFeLote");

                Assert.Contains("Erro ao validar Conhecimento.", tela.Mensagens);
                // Tela.Fecha captures the error form's rows as pipe-joined cells. The refused row
                // starts with the cells 1 and 1 and mentions Rejeição.
                Assert.Contains(tela.Erros, e => e.StartsWith("1|1|") && e.Contains("Rejeição"));
                Assert.Equal("N", Tela.Valor("select cte_autorizada from coml_cte where conhecimento = 1"));
                Assert.Equal("S", Tela.Valor("select cte_autorizada from coml_cte where conhecimento = 2"));
            }
        }
    }
}
