// Substitui a biblioteca externa CTe_Util (montagem do XML do CT-e 4.00, chave de acesso, envio e DACTE),
// que não pode ser obtida aqui. Este arquivo: grupos do XML e chave de acesso.
using System;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;

namespace CTe_Util
{
    public partial class CTeUtil
    {
        internal const string NS = "http://www.portalfiscal.inf.br/cte";
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        static readonly Random Sorteio = new Random();

        #region .: Auxiliares :.
        /// <summary>Tag de texto; vazia fica de fora.</summary>
        internal static string T(string tag, string v)
        {
            v = (v ?? "").Trim();
            return v.Length == 0 ? "" : "<" + tag + ">" + SecurityElement.Escape(v) + "</" + tag + ">";
        }

        /// <summary>Tag decimal obrigatória, com ponto.</summary>
        static string N(string tag, double v, string f = "0.00")
        {
            return "<" + tag + ">" + v.ToString(f, IC) + "</" + tag + ">";
        }

        /// <summary>Tag decimal opcional: zero fica de fora.</summary>
        static string O(string tag, double v)
        {
            return v == 0 ? "" : N(tag, v);
        }

        static string Dt(string tag, DateTime v)
        {
            return v == DateTime.MinValue ? "" : "<" + tag + ">" + v.ToString("yyyy-MM-dd", IC) + "</" + tag + ">";
        }

        /// <summary>Grupo que envolve o conteúdo; sem conteúdo, fica de fora.</summary>
        static string G(string tag, string conteudo)
        {
            return conteudo.Length == 0 ? "" : "<" + tag + ">" + conteudo + "</" + tag + ">";
        }

        static string Ender(string tag, string xLgr, string nro, string xCpl, string xBairro, string cMun, string xMun,
                            string CEP, string UF, string cPais, string xPais, string fone)
        {
            return G(tag, T("xLgr", xLgr) + T("nro", nro) + T("xCpl", xCpl) + T("xBairro", xBairro) + T("cMun", cMun) + T("xMun", xMun)
                          + T("CEP", CEP) + T("UF", UF) + T("cPais", cPais) + T("xPais", xPais) + T("fone", fone));
        }

        static string Parte(string tag, string inicio, string CNPJ, string CPF, string IE, string xNome, string xFant, string fone,
                            string ISUF, string ender, string xLgr, string nro, string xCpl, string xBairro, string cMun, string xMun,
                            string CEP, string UF, string cPais, string xPais, string email)
        {
            return "<" + tag + ">" + inicio + T("CNPJ", CNPJ) + T("CPF", CPF) + T("IE", IE) + T("xNome", xNome) + T("xFant", xFant)
                   + T("fone", fone) + T("ISUF", ISUF) + Ender(ender, xLgr, nro, xCpl, xBairro, cMun, xMun, CEP, UF, cPais, xPais, "")
                   + T("email", email) + "</" + tag + ">";
        }

        static string Imp(string icms, double vTotTrib, string infAdFisco, string ICMSUFFim)
        {
            return "<imp><ICMS>" + icms + "</ICMS>" + O("vTotTrib", vTotTrib) + T("infAdFisco", infAdFisco) + ICMSUFFim + "</imp>";
        }

        /// <summary>Dígito verificador módulo 11, pesos 2 a 9 da direita para a esquerda.</summary>
        internal static int Dv(string numero)
        {
            int soma = 0;
            for (int i = numero.Length - 1, peso = 2; i >= 0; i--, peso = peso == 9 ? 2 : peso + 1)
            {
                soma += (numero[i] - '0') * peso;
            }
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }
        #endregion

        #region .: Chave de acesso :.
        public long CriaChaveCTeNovo(string cUF, string ano, string mes, string cnpj, string modelo, string serie, string numero,
                                     string tpEmis, string codigoSeguranca, out string mensagem, out string codigoNumerico,
                                     out string dv, out string chave)
        {
            mensagem = codigoNumerico = dv = chave = "";
            if ((codigoSeguranca ?? "").Trim().Length == 0)
            {
                lock (Sorteio) { codigoSeguranca = Sorteio.Next(100000000).ToString("D8"); }
            }
            string[] valores = { cUF, ano, mes, cnpj, modelo, serie, numero, tpEmis, codigoSeguranca };
            string[] nomes = { "código da UF", "ano", "mês", "CNPJ", "modelo", "série", "número", "tipo de emissão", "código numérico" };
            int[] tamanhos = { 2, 2, 2, 14, 2, 3, 9, 1, 8 };
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < valores.Length; i++)
            {
                string v = (valores[i] ?? "").Trim();
                if (v.Length == 0)
                {
                    mensagem = "Chave do CT-e: campo " + nomes[i] + " não informado.";
                    return 1;
                }
                if (!v.All(c => c >= '0' && c <= '9'))
                {
                    mensagem = "Chave do CT-e: campo " + nomes[i] + " não numérico (" + v + ").";
                    return 2;
                }
                if (i == 1 && v.Length > 2) { v = v.Substring(v.Length - 2); }
                v = v.PadLeft(tamanhos[i], '0');
                if (i == 8) { codigoNumerico = v; }
                sb.Append(v);
            }
            dv = Dv(sb.ToString()).ToString();
            chave = sb + dv;
            return 0;
        }
        #endregion

        #region .: Identificação, complemento e partes :.
        public string identificador300(int cUF, int cCT, string CFOP, string natOp, int mod, int serie, int nCT, string dhEmi,
                                       int tpImp, int tpEmis, int cDV, int tpAmb, int tpCTe, int procEmi, string verProc,
                                       string indGlobalizado, string cMunEnv, string xMunEnv, string UFEnv, string modal, int tpServ,
                                       string cMunIni, string xMunIni, string UFIni, string cMunFim, string xMunFim, string UFFim,
                                       int retira, string xDetRetira, int indIEToma, string toma, string dhCont, string xJust)
        {
            toma = (toma ?? "").Trim();
            return "<ide>" + T("cUF", cUF.ToString("D2")) + T("cCT", cCT.ToString("D8")) + T("CFOP", CFOP) + T("natOp", natOp)
                   + T("mod", mod.ToString()) + T("serie", serie.ToString()) + T("nCT", nCT.ToString()) + T("dhEmi", dhEmi)
                   + T("tpImp", tpImp.ToString()) + T("tpEmis", tpEmis.ToString()) + T("cDV", cDV.ToString()) + T("tpAmb", tpAmb.ToString())
                   + T("tpCTe", tpCTe.ToString()) + T("procEmi", procEmi.ToString()) + T("verProc", verProc)
                   + T("indGlobalizado", indGlobalizado) + T("cMunEnv", cMunEnv) + T("xMunEnv", xMunEnv) + T("UFEnv", UFEnv)
                   + T("modal", (modal ?? "").Trim().PadLeft(2, '0')) + T("tpServ", tpServ.ToString()) + T("cMunIni", cMunIni)
                   + T("xMunIni", xMunIni) + T("UFIni", UFIni) + T("cMunFim", cMunFim) + T("xMunFim", xMunFim) + T("UFFim", UFFim)
                   + T("retira", retira.ToString()) + T("xDetRetira", xDetRetira) + T("indIEToma", indIEToma.ToString())
                   + (toma.StartsWith("<") ? toma : G("toma3", T("toma", toma))) + T("dhCont", dhCont) + T("xJust", xJust) + "</ide>";
        }

        public string obsCont(string xCampo, string xTexto)
        {
            return T("xTexto", xTexto).Length == 0 ? "" : "<ObsCont xCampo=\"" + SecurityElement.Escape(xCampo) + "\">" + T("xTexto", xTexto) + "</ObsCont>";
        }

        public string obsFisco(string xCampo, string xTexto)
        {
            return T("xTexto", xTexto).Length == 0 ? "" : "<ObsFisco xCampo=\"" + SecurityElement.Escape(xCampo) + "\">" + T("xTexto", xTexto) + "</ObsFisco>";
        }

        public string compl(string xCaracAd, string xCaracSer, string xEmi, string fluxo, string Entrega, string origCalc,
                            string destCalc, string xObs, string ObsCont, string ObsFisco)
        {
            return G("compl", T("xCaracAd", xCaracAd) + T("xCaracSer", xCaracSer) + T("xEmi", xEmi) + fluxo + Entrega
                              + T("origCalc", origCalc) + T("destCalc", destCalc) + T("xObs", xObs) + ObsCont + ObsFisco);
        }

        public string emitenteCRT(string CNPJ, string IE, string IEST, string xNome, string xFant, string xLgr, string nro, string xCpl,
                                  string xBairro, string cMun, string xMun, string CEP, string UF, string fone, string CRT)
        {
            return "<emit>" + T("CNPJ", CNPJ) + T("IE", IE) + T("IEST", IEST) + T("xNome", xNome) + T("xFant", xFant)
                   + Ender("enderEmit", xLgr, nro, xCpl, xBairro, cMun, xMun, CEP, UF, "", "", fone) + T("CRT", CRT) + "</emit>";
        }

        public string tomador300(int toma, string CNPJ, string CPF, string IE, string xNome, string xFant, string fone, string xLgr,
                                 string nro, string xCpl, string xBairro, string cMun, string xMun, string CEP, string UF,
                                 string cPais, string xPais, string email)
        {
            return Parte("toma4", T("toma", toma.ToString()), CNPJ, CPF, IE, xNome, xFant, fone, "", "enderToma",
                         xLgr, nro, xCpl, xBairro, cMun, xMun, CEP, UF, cPais, xPais, email);
        }

        public string remetente300(string CNPJ, string CPF, string IE, string xNome, string xFant, string fone, string xLgr, string nro,
                                   string xCpl, string xBairro, string cMun, string xMun, string CEP, string UF, string cPais,
                                   string xPais, string email)
        {
            return Parte("rem", "", CNPJ, CPF, IE, xNome, xFant, fone, "", "enderReme",
                         xLgr, nro, xCpl, xBairro, cMun, xMun, CEP, UF, cPais, xPais, email);
        }

        public string expedidor300(string CNPJ, string CPF, string IE, string xNome, string fone, string xLgr, string nro, string xCpl,
                                   string xBairro, string cMun, string xMun, string CEP, string UF, string cPais, string xPais,
                                   string email)
        {
            return Parte("exped", "", CNPJ, CPF, IE, xNome, "", fone, "", "enderExped",
                         xLgr, nro, xCpl, xBairro, cMun, xMun, CEP, UF, cPais, xPais, email);
        }

        public string recebedor300(string CNPJ, string CPF, string IE, string xNome, string fone, string xLgr, string nro, string xCpl,
                                   string xBairro, string cMun, string xMun, string CEP, string UF, string cPais, string xPais,
                                   string email)
        {
            return Parte("receb", "", CNPJ, CPF, IE, xNome, "", fone, "", "enderReceb",
                         xLgr, nro, xCpl, xBairro, cMun, xMun, CEP, UF, cPais, xPais, email);
        }

        public string destinatario300(string CNPJ, string CPF, string IE, string xNome, string fone, string ISUF, string xLgr,
                                      string nro, string xCpl, string xBairro, string cMun, string xMun, string CEP, string UF,
                                      string cPais, string xPais, string email)
        {
            return Parte("dest", "", CNPJ, CPF, IE, xNome, "", fone, ISUF, "enderDest",
                         xLgr, nro, xCpl, xBairro, cMun, xMun, CEP, UF, cPais, xPais, email);
        }
        #endregion

        #region .: Valores e impostos :.
        public string vPrest(double vTPrest, double vRec, string Comp)
        {
            return "<vPrest>" + N("vTPrest", vTPrest) + N("vRec", vRec) + Comp + "</vPrest>";
        }

        public string ICMSUFFim(double vBCUFFim, double pFCPUFFim, double pICMSUFFim, double pICMSInter, double pICMSInterPart,
                                double vFCPUFFim, double vICMSUFFim, double vICMSUFIni)
        {
            return "<ICMSUFFim>" + N("vBCUFFim", vBCUFFim) + N("pFCPUFFim", pFCPUFFim) + N("pICMSUFFim", pICMSUFFim)
                   + N("pICMSInter", pICMSInter) + O("pICMSInterPart", pICMSInterPart) + N("vFCPUFFim", vFCPUFFim)
                   + N("vICMSUFFim", vICMSUFFim) + N("vICMSUFIni", vICMSUFIni) + "</ICMSUFFim>";
        }

        public string ImpICMS00_NT2015003(string CST, double vBC, double pICMS, double vICMS, double vTotTrib, string infAdFisco, string ICMSUFFim)
        {
            return Imp("<ICMS00>" + T("CST", CST) + N("vBC", vBC) + N("pICMS", pICMS) + N("vICMS", vICMS) + "</ICMS00>",
                       vTotTrib, infAdFisco, ICMSUFFim);
        }

        public string ImpICMS20_NT2015003(string CST, double pRedBC, double vBC, double pICMS, double vICMS, double vTotTrib,
                                          string infAdFisco, string ICMSUFFim)
        {
            return Imp("<ICMS20>" + T("CST", CST) + N("pRedBC", pRedBC) + N("vBC", vBC) + N("pICMS", pICMS) + N("vICMS", vICMS) + "</ICMS20>",
                       vTotTrib, infAdFisco, ICMSUFFim);
        }

        public string ImpICMS45_NT2015003(string CST, double vTotTrib, string infAdFisco, string ICMSUFFim)
        {
            return Imp("<ICMS45>" + T("CST", CST) + "</ICMS45>", vTotTrib, infAdFisco, ICMSUFFim);
        }

        public string ImpICMS60_NT2015003(string CST, double vBCSTRet, double pICMSSTRet, double vICMSSTRet, double vCred,
                                          double vTotTrib, string infAdFisco, string ICMSUFFim)
        {
            return Imp("<ICMS60>" + T("CST", CST) + N("vBCSTRet", vBCSTRet) + N("vICMSSTRet", vICMSSTRet) + N("pICMSSTRet", pICMSSTRet)
                       + O("vCred", vCred) + "</ICMS60>", vTotTrib, infAdFisco, ICMSUFFim);
        }

        public string ImpICMS90_NT2015003(string CST, double pRedBC, double vBC, double pICMS, double vICMS, double vCred,
                                          double vTotTrib, string infAdFisco, string ICMSUFFim)
        {
            return Imp("<ICMS90>" + T("CST", CST) + O("pRedBC", pRedBC) + N("vBC", vBC) + N("pICMS", pICMS) + N("vICMS", vICMS)
                       + O("vCred", vCred) + "</ICMS90>", vTotTrib, infAdFisco, ICMSUFFim);
        }

        public string ImpICMSSN300(double vTotTrib, string infAdFisco, string ICMSUFFim)
        {
            return Imp("<ICMSSN><CST>90</CST><indSN>1</indSN></ICMSSN>", vTotTrib, infAdFisco, ICMSUFFim);
        }
        #endregion

        #region .: CT-e normal :.
        public string infQ(string cUnid, string tpMed, double qCarga)
        {
            return "<infQ>" + T("cUnid", cUnid) + T("tpMed", tpMed) + N("qCarga", qCarga, "0.0000") + "</infQ>";
        }

        public string infCarga300(double vCarga, string proPred, string xOutCat, string infQ, double vCargaAverb)
        {
            return "<infCarga>" + O("vCarga", vCarga) + T("proPred", proPred) + T("xOutCat", xOutCat) + infQ
                   + O("vCargaAverb", vCargaAverb) + "</infCarga>";
        }

        public string infNFe_2G(string chave, string PIN, DateTime dPrev, string infUnid)
        {
            return "<infNFe>" + T("chave", chave) + T("PIN", PIN) + Dt("dPrev", dPrev) + infUnid + "</infNFe>";
        }

        public string seg(int respSeg, string xSeg, string nApol, string nAver, double vCarga)
        {
            return "<seg>" + T("respSeg", respSeg.ToString()) + T("xSeg", xSeg) + T("nApol", nApol) + T("nAver", nAver)
                   + O("vCarga", vCarga) + "</seg>";
        }

        public string rod300(string versaoModal, string RNTRC, string docAnterior)
        {
            return "<infModal versaoModal=\"" + SecurityElement.Escape(versaoModal) + "\"><rodo>" + T("RNTRC", RNTRC) + docAnterior
                   + "</rodo></infModal>";
        }

        public string dup(string nDup, DateTime dVenc, double vDup)
        {
            return "<dup>" + T("nDup", nDup) + Dt("dVenc", dVenc) + O("vDup", vDup) + "</dup>";
        }

        public string cobr(string nFat, double vOrig, double vDesc, double vLiq, string dup)
        {
            return G("cobr", G("fat", T("nFat", nFat) + O("vOrig", vOrig) + O("vDesc", vDesc) + O("vLiq", vLiq)) + dup);
        }

        public string infCTeNorm300(string infCarga, string infDoc, string infNFe, string infModal, string infUnidCargaVazia,
                                    string cobr, string infQ, string dadosSuplementaresNovo, string dadosSuplementares)
        {
            if (infQ.Length > 0) { infCarga = infCarga.Replace("</infCarga>", infQ + "</infCarga>"); }
            return "<infCTeNorm>" + infCarga + G("infDoc", infDoc + infNFe) + infModal + infUnidCargaVazia + cobr + "</infCTeNorm>";
        }

        public string infCteComp300(string chCTe)
        {
            return "<infCteComp>" + T("chCTe", chCTe) + "</infCteComp>";
        }
        #endregion

        #region .: Documento :.
        public string infCTeSupl(string url, string chave, int tpAmb, string nomeCertificado, ref string signatureValue,
                                 ref int retorno, ref string retornoChave)
        {
            retorno = 0;
            return "<infCTeSupl>" + T("qrCodCTe", url + "?chCTe=" + chave + "&tpAmb=" + tpAmb) + "</infCTeSupl>";
        }

        public string CTe_v3a(string versao, string chave, string ide, string compl, string emit, string rem, string exped,
                              string receb, string dest, string vPrest, string imp, string infCTeNorm, string infGTVe,
                              string infRespTec, string infCTeSupl)
        {
            return "<CTe xmlns=\"" + NS + "\"><infCTe versao=\"" + SecurityElement.Escape(versao) + "\" Id=\"CTe" + chave + "\">"
                   + ide + compl + emit + rem + exped + receb + dest + vPrest + imp + infCTeNorm + infGTVe + infRespTec
                   + "</infCTe>" + infCTeSupl + "</CTe>";
        }
        #endregion
    }
}
