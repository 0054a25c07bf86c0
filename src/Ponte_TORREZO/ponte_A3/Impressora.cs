/*
 * Prints retail receipts, fiscal NFC-e coupons and labels on one of three printer families, chosen
 * by text in the model string. Models containing "elgin" go to the Elgin object, models containing
 * "zdesigner" go to the Zebra object, and any other value is taken as a numeric model code for
 * static MP2032 calls. The usual order of calls is carregaConfiguracao to read port and model,
 * configura to open the printer, one of the imprime methods, then EncerraImpressao to cut and
 * close. The layout methods build fixed-width text (mostly 48 columns) from JSON or NFC-e XML and
 * send it through ImprimeTexto, which maps font and style flags onto the chosen printer. Several
 * methods catch errors and store the message in Message_error rather than throwing.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using Newtonsoft.Json.Linq;


namespace Ponte_A3
{
    /// <summary>
    /// Every output method reads modelo on each call, so Modelo must be set (by carregaConfiguracao
    /// or directly) before configura or any print method runs, or ToLower throws on null.
    /// </summary>
    class Impressora
    {
        /// <summary>
        /// Holds either a vendor substring ("elgin", "zdesigner") or a numeric model code that
        /// configura converts with Convert.ToInt32.
        /// </summary>
        private string modelo;
        /// <summary>
        /// Used only by MP2032.IniciaPorta; the Elgin and Zebra paths receive modelo instead of
        /// this address.
        /// </summary>
        private string uri_conexao;
        /// <summary>
        /// Last failure text. None of these methods reset it, so after a successful call it can
        /// still hold a message from an earlier failure.
        /// </summary>
        private string message_error;
        /// <summary>
        /// One Elgin and one Zebra instance per Impressora; both are created even when the model
        /// uses neither of them.
        /// </summary>
        private Elgin elgin = new Elgin();
        private Zebra zebra = new Zebra();

        public string Modelo { get => modelo; set => modelo = value; }
        public string Uri_conexao { get => uri_conexao; set => uri_conexao = value; }
        public string Message_error { get => message_error; set => message_error = value; }

        /// <summary>
        /// Opens the printer chosen by modelo and returns true only when that backend reports
        /// success. For a model such as "7", ConfiguraModeloImpressora(7) and then
        /// IniciaPorta(Uri_conexao) must both return 1. A non-numeric model without a vendor
        /// substring makes Convert.ToInt32 throw, and this method does not catch that. A failed
        /// Elgin or Zebra start returns false without setting Message_error.
        /// </summary>
        public bool configura()
        {
            // Matching is case-insensitive through ToLower, so "ELGIN i9" and "elgin i9" take the
            // same branch.
            if (!Modelo.ToLower().Contains("elgin") && !modelo.ToLower().Contains("zdesigner"))
            {
                if (MP2032.ConfiguraModeloImpressora(Convert.ToInt32(Modelo)).Equals(1))
                {
                    if (MP2032.IniciaPorta(Uri_conexao).Equals(1))
                    {
                        return true;
                    }
                    else
                    {
                        Message_error = "Falha ao conectar na impressora, verifique o endreço digitado";
                    }
                }
                else
                {
                    Message_error = "Falha ao configurar impressora, verifique o modelo selecionado";
                }
            }
            else if (modelo.ToLower().Contains("elgin"))
            {
                if (elgin.initializePrinter(modelo))
                {
                    return true;
                }
            }else
            {
                if (zebra.initializePrinter(modelo))
                {
                    return true;
                }                                
            }
            
            return false;
        }

        /// <summary>
        /// Loads port and model from &lt;caminho_app&gt;/config/config.xml, reading the porta and
        /// modelo children of the first impressora element. Returns true only when both are read. A
        /// missing file sets a fixed message, and any XML or lookup error is caught and its message
        /// stored.
        /// </summary>
        public bool carregaConfiguracao(string caminho_app)
        {
            string app_path = Path.GetFullPath(caminho_app);

            string caminho = app_path + "/config/config.xml";

            if (File.Exists(caminho))
            {
                try
                {
                    XmlDocument xml = new XmlDocument();

                    xml.Load(caminho);

                    // Item(0) returns null when there is no impressora element; the node["porta"]
                    // access below then throws, and the catch turns that into Message_error.
                    XmlNode node = xml.GetElementsByTagName("impressora").Item(0);

                    Uri_conexao = node["porta"].InnerText;

                    Modelo = node["modelo"].InnerText;

                    return true;
                }
                catch (Exception ex)
                {
                    Message_error = ex.Message;
                }
            }
            else
            {
                Message_error = "Não foi realizada configuração da ponte para impressão";
            }

            return false;
        }

        /// <summary>
        /// Prints a PDV closing report from dados["xml"]: company header, date, and the sales,
        /// receipts, transfers and balance found under valores. Nothing here is caught, so a
        /// missing key or a non-numeric value throws to the caller after earlier lines have already
        /// printed.
        /// </summary>
        public void imprimeFechamentoPdv(JObject dados)
        {
            string cabecalho = dados["xml"]["group"]["razao_social"].Value<string>() + "\r\n";
            cabecalho += "CNPJ: " + dados["xml"]["group"]["cnpj"].Value<string>();
            cabecalho += "     I.E.: " + dados["xml"]["group"]["inscricao_est"].Value<string>() + "\r\n";
            ImprimeTexto(cabecalho);
            imprimeSeparador();
            ImprimeTexto("DATA: " + dados["xml"]["data"].Value<string>() + "\r\n\n\n");
            // The literal spaces centre the title within 48 columns on the MP2032 path; on the
            // Elgin path ImprimeTexto trims them and centring comes from alinhamento 1.
            ImprimeTexto("                CUPOM NAO FISCAL                \r\n\n\n",
                "2", false, false, false, false, 1);
            ImprimeTexto("                 FECHAMENTO PDV                 \r\n\n",
                "2", false, false, false, false, 1);
            // Each amount is read as float and shown by formataMoeda, so symbol and separators
            // follow the current culture.
            string fechamento = "VENDAS DINHEIRO: " + formataMoeda(dados["xml"]["valores"]["vendas"]["dinheiro"].Value<float>()) + "\r\n";
            fechamento += "VENDAS CARTÃO: " + formataMoeda(dados["xml"]["valores"]["vendas"]["cartao"].Value<float>()) + "\r\n";
            fechamento += "VENDAS CREDIÁRIO: " + formataMoeda(dados["xml"]["valores"]["vendas"]["crediario"].Value<float>()) + "\r\n";
            fechamento += "RECEBIMENTO CREDIÁRIO DINHEIRO: " + formataMoeda(dados["xml"]["valores"]["recebimento"]["dinheiro"].Value<float>()) + "\r\n";
            fechamento += "RECEBIMENTO CREDIÁRIO CARTÃO: " + formataMoeda(dados["xml"]["valores"]["recebimento"]["cartao"].Value<float>()) + "\r\n";
            fechamento += "TRANSFERÊNCIAS CRÉDITO: " + formataMoeda(dados["xml"]["valores"]["transferencias"]["credito"].Value<float>()) + "\r\n";
            fechamento += "TRANSFERÊNCIAS DÉBITO: " + formataMoeda(dados["xml"]["valores"]["transferencias"]["debito"].Value<float>()) + "\n\n";
            fechamento += "SALDO CAIXA: " + formataMoeda(dados["xml"]["valores"]["saldo"].Value<float>()) + "\n\n\n\n\n";
            // The whole block of totals is sent in one bold, left-aligned call; the trailing blank
            // lines leave room above the signature line.
            ImprimeTexto(fechamento,"2", false, false, false,true,0);
            // 48 underscores form the signature line, matching the separator width.
            ImprimeTexto("________________________________________________\r\n", 
                "2", false, false, false, false, 1);
            ImprimeTexto("                ASSINATURA DO OPERADOR                \r\n\n",
                "2", false, false, false, false, 1);
        }

        /// <summary>
        /// Prints a DANFE NFC-e from the XML string in dados["xml"]. The sections are emitter
        /// header, totals, item table, value summary, payments, access key, QR code, optional
        /// consumer block and SEFAZ protocol. Any exception stops printing at that point and stores
        /// its message, and lines already sent stay printed.
        /// </summary>
        public void imprimeNFCe(JObject dados)
        {
            try
            {
                XmlDocument xml = new XmlDocument();

                xml.LoadXml(dados["xml"].Value<string>());

                XmlNode emit = xml.GetElementsByTagName("emit").Item(0);

                string nome = emit["xNome"].InnerText;

                string cabecalho = "";

                //Emitente
                cabecalho = nome + "\r\n";
                string cnpj = emit["CNPJ"].InnerText;
                string ie = emit["IE"].InnerText;
                cabecalho += "CNPJ: " + formataCNPJ(cnpj) + "  I.E.: " + ie + "\r\n";

                XmlNode enderEmit = xml.GetElementsByTagName("enderEmit").Item(0);

                string logradouro = enderEmit["xLgr"].InnerText;
                string number = enderEmit["nro"].InnerText;
                string complemento = "";
                // xCpl and fone are optional and are checked for null. The other address elements
                // are read directly, and a missing one throws and is caught below.
                if (enderEmit["xCpl"] != null)
                {
                    complemento = enderEmit["xCpl"].InnerText;
                }
                    
                string bairro = enderEmit["xBairro"].InnerText;
                string cep = enderEmit["CEP"].InnerText;
                string cidade = enderEmit["xMun"].InnerText;
                string uf = enderEmit["UF"].InnerText;
                string fone = "";
                if(enderEmit["fone"] != null)
                {
                    fone = enderEmit["fone"].InnerText;
                }
                
                cabecalho += logradouro + ", " + number + "\r\n";
                if (!complemento.Equals(""))
                {
                    cabecalho += complemento + "\r\n";
                }
                cabecalho += bairro + ", " + cidade + ", " + uf + "\r\n";
                // formataCEP and formataFone turn digit strings into masks; an empty phone yields
                // an empty string, so only the CEP appears.
                cabecalho += "CEP: " + formataCEP(cep) + "  " + formataFone(fone) + "\r\n\r\n";

                ImprimeTexto(cabecalho);

                //Morfologia NFCe

                ImprimeTexto("    DANFE NFC-E Nota Fiscal Eletrônica para Consumidor Final\r\n", "1", false, false, false, false, 1);
                ImprimeTexto("      NFC-e não permite aproveitamento de crédito de ICMS\r\n", "1", false, false, false, false, 1);

                //Nota
                string nota_numero = xml.GetElementsByTagName("nNF").Item(0).FirstChild.Value;
                // FirstChild.Value reads the text node of the element, which is the same text
                // InnerText would give for a plain value.
                string serie = xml.GetElementsByTagName("serie").Item(0).FirstChild.Value;
                string emissao = xml.GetElementsByTagName("dhEmi").Item(0).FirstChild.Value;
                
                
                // The series is zero-padded to three digits, so "1" prints as "001".
                cabecalho = "  NFCe nº " + nota_numero + "   Série: " + serie.PadLeft(3,'0') + "   " + formataData(emissao) + "  \r\n\n";
                cabecalho += "QTDADE TOTAL DE ITENS                        " + xml.GetElementsByTagName("det").Count + "\r\n";
                // The decimal point is turned into a comma because float.Parse uses the current
                // culture; with a comma-decimal culture "25.90" becomes "25,90" and parses as
                // 25.9.
                string vlrNota = xml.GetElementsByTagName("vNF").Item(0).FirstChild.Value.Replace(".", ",");
                string valor = formataMoeda(float.Parse(vlrNota));
                // Right-aligns the amount at column 48: if valor is 8 characters, the label is
                // padded to 40 and the line is 48 wide.
                cabecalho += "VALOR TOTAL".PadRight(48 - valor.Length, ' ');
                cabecalho += valor + "\r\n";

                // ICMSTot is kept because vProd and vDesc are read from the same node in the value
                // summary below.
                XmlNode ICMSTot = xml.GetElementsByTagName("ICMSTot").Item(0);

                string tributos = ICMSTot["vTotTrib"].InnerText.Replace(".", ",");
                string vTributos = formataMoeda(float.Parse(tributos));
                cabecalho += "Informação dos Tributos Incidentes".PadRight(48 - vTributos.Length, ' ');
                cabecalho += vTributos + "\r\n";
                cabecalho += "(Lei Federal 12.741 / 2012)\r\n\n";

                ImprimeTexto(cabecalho);

                //Itens
                ImprimeTexto("#     CÓDIGO              DESCRIÇÃO\r\n","1",false,false,false,false,0);
                // The column header is right-aligned by padding to 63 characters and printed in
                // font "1", which is the font the item lines use.
                ImprimeTexto("QUANT. UN.     VL.UNIT.     VL.TOTAL".PadLeft(63, ' ') + "\r\n", "1", false, false, false, false, 1);
                imprimeSeparador();

                // Each det element becomes one line via imprimeProduto; all lines are joined and
                // sent in a single call.
                XmlNodeList prods = xml.GetElementsByTagName("det");
                string itens = "";

                foreach (XmlNode prod in prods)
                {
                    itens += imprimeProduto(prod) + "\r\n";
                }
                
                ImprimeTexto(itens + "\r\n", "1");

                //Valores

                string vlrProd = ICMSTot["vProd"].InnerText;
                // The same point-to-comma conversion as vNF, for the same culture-dependent parse.
                string vProd = formataMoeda(float.Parse(vlrProd.Replace(".", ",")));

                string vlrDesconto = ICMSTot["vDesc"].InnerText;
                string vDesconto = formataMoeda(float.Parse(vlrDesconto.Replace(".", ",")));

                int len = 48 - vProd.Length;
                ImprimeTexto("VALOR PRODUTOS/SERVIÇOS".PadRight(len, ' ') + vProd + "\r\n");
                len = 48 - vDesconto.Length;
                ImprimeTexto("DESCONTOS".PadRight(len, ' ') + vDesconto + "\r\n");
                // Reuses valor computed from vNF, so the total printed here and in the header
                // always match.
                len = 48 - valor.Length;
                ImprimeTexto("VALOR TOTAL".PadRight(len, ' ') + valor + "\r\n");

                //Pagamentos

                XmlNodeList pagamentos = xml.GetElementsByTagName("detPag");

                // imprimePagamentos prints all detPag entries as one block, including card brand
                // lines where present.
                imprimePagamentos(pagamentos);

                //Chave de Acesso

                XmlAttributeCollection atributos = xml.GetElementsByTagName("infNFe").Item(0).Attributes;

                ImprimeTexto("                  Chave de Acesso\r\n", "2", false, false, false, false, 1);
                // The first attribute of infNFe is taken as the access key and every "NFe"
                // substring is removed from it before printing.
                ImprimeTexto("   " + atributos[0].Value.Replace("NFe","") + "\r\n","2",false,false,false,false,1);
                
                //QrCode

                XmlNode inf_supl = xml.GetElementsByTagName("infNFeSupl").Item(0);

                // The qrCode text inside infNFeSupl is printed as-is by imprimeQR.
                string qrcode = inf_supl["qrCode"].InnerText;
                
                // On the Elgin path imprimeQR closes the printer before printing the code.
                imprimeQR(qrcode);            

                ImprimeTexto("\r\n");

                //Dados do Consumidor.

                if (xml.GetElementsByTagName("dest").Count > 0)
                {
                    // enderDest may be absent, in which case Item(0) is null and
                    // imprimeDadosConsumidor leaves the address fields empty.
                    XmlNode dest = xml.GetElementsByTagName("dest").Item(0);
                    XmlNode ender_dest = xml.GetElementsByTagName("enderDest").Item(0);
                    imprimeDadosConsumidor(dest, ender_dest);
                }

                //Dados de autorização na SEFAZ
                string protocolo = xml.GetElementsByTagName("protNFe").Item(0)["infProt"]["nProt"].InnerText;
                string emissao_sefaz = xml.GetElementsByTagName("protNFe").Item(0)["infProt"]["dhRecbto"].InnerText;
                string authNfce = "Prot. Autorização: " + protocolo + " - " + formataData(emissao_sefaz);
                // Centres within 62 columns: for a 50-character line, (62 - 50) / 2 + 50 = 56,
                // giving 6 leading spaces.
                ImprimeTexto(authNfce.PadLeft((62 - authNfce.Length) / 2 + authNfce.Length, ' ') + "\r\n\n",
                    "1", false, false, false, false, 1);
                // The two consumer-agency lines are added only when the key text contains "NFe33".
                if (atributos[0].Value.Contains("NFe33"))
                {
                    ImprimeTexto("   PROCON-RJ TEL: 151 End: Av. Rio Branco, 25-5º andar, Centro/RJ\r\n", 
                        "1", false, false, false, false, 1);
                    ImprimeTexto("   CODECON TEL: 0800 282 7060 End: R. da Alfândega, 8 - Centro/RJ\r\n", 
                        "1", false, false, false, false, 1);
                }
            }
            catch (Exception ex)
            {
                Message_error = ex.Message;
            }   
        }

        /// <summary>
        /// Prints a non-fiscal request slip from JSON under dados["xml"]: group header, note
        /// number, item lines from imprimeProdutoRequisicao, totals, payments with summed change,
        /// and optional CPF and name. All errors inside are caught into Message_error.
        /// </summary>
        public void imprimeRequisicao(JObject dados)
        {
            try {

                //Emitente
                string cabecalho = dados["xml"]["group"]["razao_social"].Value<string>() + "\r\n";
                cabecalho += "CNPJ: " + dados["xml"]["group"]["cnpj"].Value<string>();
                cabecalho += "  I.E.:" + dados["xml"]["group"]["inscricao_est"].Value<string>() + "\r\n";
                cabecalho += dados["xml"]["group"]["endereco"].Value<string>() + "\r\n";
                cabecalho += dados["xml"]["group"]["bairro"].Value<string>() + ", " + dados["xml"]["group"]["cidade"].Value<string>()
                    + ", " + dados["xml"]["group"]["uf"].Value<string>() + "\r\n";
                cabecalho += dados["xml"]["group"]["cep"].Value<string>() + " - " + dados["xml"]["group"]["telefone"].Value<string>() + "\r\n\n\n";

                ImprimeTexto(cabecalho);
                // Printed bold and centred; on the MP2032 path the padding to 33 characters places
                // the text.
                ImprimeTexto("SEM VALOR FISCAL".PadLeft(33, ' ') + "\r\n\n", "2", false, false, false, true, 1);

                //Nota
                ImprimeTexto("Nº: " + dados["xml"]["nota"]["Nfce"]["nro"].Value<string>() + "\r\n");

                imprimeSeparador();

                //Itens
                JArray itens = (JArray)dados["xml"]["nota"]["NfceProduto"];
                // Pads the label by the item count, not by its digit width: with 5 items the label
                // is padded to 43 characters and "5" follows.
                ImprimeTexto("TOTAL DE ITENS".PadRight(48 - itens.Count) + itens.Count + "\r\n", "2",false,false,false,false,1);
                string strItens = "";
                for(int i = 0; i < itens.Count; i++)
                {
                    strItens += imprimeProdutoRequisicao((JObject)itens[i]) + "\r\n";
                }
                ImprimeTexto(strItens + "\r\n", "1");

                //imprime Valores
                float vProd = dados["xml"]["nota"]["Nfce"]["ICMSTot_vProd"].Value<float>();
                string vlrProd = formataMoeda(vProd);
                strItens = "VALOR TOTAL".PadRight(48 - vlrProd.Length,' ') + vlrProd + "\r\n";
                string vldesc = formataMoeda(dados["xml"]["nota"]["Nfce"]["ICMSTot_vDesc"].Value<float>());
                strItens += "DESCONTOS".PadRight(48 - vldesc.Length, ' ') + vldesc + "\r\n";
                string vlrAdic = formataMoeda(dados["xml"]["nota"]["Nfce"]["ICMSTot_vOutro"].Value<float>());
                strItens += "ACRESCIMOS".PadRight(48-vlrAdic.Length,' ') + vlrAdic + "\r\n";

                ImprimeTexto(strItens, "2", false, false, false, false, 1);

                //imprime pagamentos.
                strItens = "PAGAMENTOS".PadRight(43, ' ') + "VALOR\r\n";
                JArray pagamentos = (JArray)dados["xml"]["nota"]["NfcePagamento"];
                float troco = 0;
                for (int i = 0; i < pagamentos.Count; i++)
                {
                    JObject pagamento = (JObject)pagamentos[i];
                    string vPag = formataMoeda(pagamento["vPag"].Value<float>());
                    string strTipo = "";
                    // A bare "5" is shown as CREDIÁRIO. Other codes go to tipoPagamento, which
                    // only knows two-digit codes and returns an empty label otherwise.
                    if (pagamento["tPag"].Value<string>().Equals("5"))
                    {
                        strTipo = "CREDIÁRIO";
                    }
                    else
                    {
                        strTipo = tipoPagamento(pagamento["tPag"].Value<string>());
                    }
                    
                    strItens += strTipo.PadRight(48 - vPag.Length,' ') + vPag + "\r\n";
                    // Change is summed only from positive troco values across all payments and
                    // printed once as a single TROCO line.
                    float vlrTroco = pagamento["troco"].Value<float>();
                    if (vlrTroco > 0)
                    {
                        troco += vlrTroco;
                    }
                }

                if (troco > 0)
                {                
                    string vTroco = formataMoeda(troco);
                    strItens += "TROCO".PadRight(48 - vTroco.Length, ' ') + vTroco + "\r\n";
                }

                // Value<string> gives null for a JSON null, so both null and empty string skip the
                // CPF line.
                if(dados["xml"]["nota"]["Nfce"]["dest_CPF"].Value<string>() != "" && dados["xml"]["nota"]["Nfce"]["dest_CPF"].Value<string>() != null)
                {
                    string cpf = dados["xml"]["nota"]["Nfce"]["dest_CPF"].Value<string>();
                    strItens += "CPF".PadRight(48 - cpf.Length, ' ') + cpf + "\r\n";
                }

                if (dados["xml"]["nota"]["Nfce"]["dest_xNome"].Value<string>() != "" && dados["xml"]["nota"]["Nfce"]["dest_xNome"].Value<string>() !=null)
                {
                    string nome = dados["xml"]["nota"]["Nfce"]["dest_xNome"].Value<string>();
                    strItens += "NOME".PadRight(48 - nome.Length, ' ') + nome + "\r\n";
                }

                ImprimeTexto(strItens + "\r\n", "2", false, false, false, false, 0);
            }
            catch (Exception ex){
                Message_error = ex.Message;
            }
        }

        /// <summary>
        /// Prints a cash transfer slip. tipo 1 (sangria) shows bancos.de as the PDV and bancos.para
        /// as the destination; tipo 2 (reforço) swaps them. Any other tipo leaves title, PDV and
        /// destination empty, and a non-numeric tipo throws. Nothing here is caught.
        /// </summary>
        public void imprimeTransferencia(JObject dados)
        {
            string cabecalho = dados["xml"]["group"]["razao_social"].Value<string>() + "\r\n";
            cabecalho += "CNPJ: " + dados["xml"]["group"]["cnpj"].Value<string>();
            cabecalho += "     I.E.: " + dados["xml"]["group"]["inscricao_est"].Value<string>() + "\r\n";
            ImprimeTexto(cabecalho);
            imprimeSeparador();
            ImprimeTexto("DATA: " + formataData(dados["xml"]["data"].Value<string>()) + "\r\n\n\n");
            ImprimeTexto("CUPOM NAO FISCAL".PadLeft(32, ' ') + "\r\n\n\n", "2", false, false, false, true, 1);
            string tipo = "";
            string pdv = "";
            string pdv_d = "";
            switch (Convert.ToInt32(dados["xml"]["tipo"].Value<string>()))
            {
                case 1:
                    tipo = "SANGRIA DE PDV";
                    pdv = dados["xml"]["bancos"]["de"].Value<string>();
                    pdv_d = dados["xml"]["bancos"]["para"].Value<string>();
                    break;
                case 2:
                    tipo = "REFORÇO DE PDV";
                    pdv = dados["xml"]["bancos"]["para"].Value<string>();
                    pdv_d = dados["xml"]["bancos"]["de"].Value<string>();
                    break;
            }
            // Centres in 48 columns: "SANGRIA DE PDV" has 14 characters, so (48 - 14) / 2 + 14 =
            // 31 and 17 spaces lead.
            int len = (48 - tipo.Length) / 2 + tipo.Length;
            cabecalho = tipo.PadLeft(len,' ') + "\r\n\n";
            cabecalho += "PDV: " + pdv + "   OPERADOR: " + dados["xml"]["operador"].Value<string>() + "\r\n";
            // total is printed as the raw JSON string, not through formataMoeda.
            cabecalho += "OPERAÇÂO: " + tipo + " NO VALOR DE " + dados["xml"]["total"].Value<string>() + " PARA " + pdv_d + "\r\n";
            cabecalho += "DINHEIRO: " + dados["xml"]["total"].Value<string>() + "\r\n";
            cabecalho += "TOTAL: " + dados["xml"]["total"].Value<string>() + "\r\n\n\n\n\n";
            ImprimeTexto(cabecalho);
            ImprimeTexto("________________________________________________\r\n",
                "2", false, false, false, false, 1);
            ImprimeTexto("ASSINATURA DO OPERADOR".PadLeft(35, ' ') + "\r\n\n",
                "2", false, false, false, false, 1);
        }

        /// <summary>
        /// Prints a QR code. Every model without "elgin", zdesigner included, goes to MP2032: a
        /// barcode setup call, then the QR call with the text. Elgin models close the printer and
        /// then call printQrcode with the model.
        /// </summary>
        private void imprimeQR(string texto)
        {
            if (!modelo.ToLower().Contains("elgin"))
            {
                MP2032.ConfiguraCodigoBarras(162, 2, 1, 0, 150);
                MP2032.ImprimeCodigoQRCODE(1, 5, 0, 11, 1, texto);
            }
            else
            {
                elgin.closePrinter();
                elgin.printQrcode(texto, modelo);
            }
        }

        /// <summary>
        /// 48 hyphens in font "2", centred; this is the line width the receipt layouts pad to.
        /// </summary>
        private void imprimeSeparador()
        {
            ImprimeTexto("------------------------------------------------\r\n",
                "2", false, false, false, false, 1);
        }

        /// <summary>
        /// Uses the "C" format of the current culture, so the currency symbol, decimal separator
        /// and length of the result depend on the machine's settings.
        /// </summary>
        private string formataMoeda(float valor)
        {
            return string.Format("{0:C}", valor);
        }
        /// <summary>
        /// Empty input returns empty; otherwise the digits are parsed as ulong and masked. For
        /// example, "01234567000189" becomes 1234567000189 and prints as "01.234.567/0001-89",
        /// since the 14 zero placeholders restore the leading zero. Non-digit text throws.
        /// </summary>
        private string formataCNPJ(string cnpj)
        {
            if (cnpj.Equals(""))
            {
                return "";
            }
            ulong c = Convert.ToUInt64(cnpj);
            return String.Format(@"{0:00\.000\.000\/0000\-00}", c);
        }

        /// <summary>
        /// A 10-digit number uses the 4+4 mask, so "1133334444" gives "(11) 3333-4444". Every other
        /// length uses the 5+4 mask, so "11987654321" gives "(11) 98765-4321". Empty input returns
        /// empty.
        /// </summary>
        private string formataFone(string fone)
        {
            if (fone.Equals(""))
            {
                return "";
            }
            ulong c = Convert.ToUInt64(fone);
            if (fone.Length.Equals(10))
            {
                return String.Format(@"{0:\(00\) 0000\-0000}", c);
            }
            return String.Format(@"{0:\(00\) 00000\-0000}", c);
        }

        /// <summary>
        /// "12345678" prints as "12345-678"; a CEP with a leading zero keeps it because of the
        /// eight zero placeholders.
        /// </summary>
        private string formataCEP(string cep)
        {
            if (cep.Equals(""))
            {
                return "";
            }
            ulong c = Convert.ToUInt64(cep);
            return String.Format(@"{0:00000\-000}", c);
        }

        /// <summary>
        /// Parses the date text, including ISO timestamps with offset as in dhEmi, and prints it in
        /// the current culture's general date/long time pattern. Unparseable text throws.
        /// </summary>
        private string formataData(string data)
        {
            return String.Format("{0:G}",Convert.ToDateTime(data));
        }

        /// <summary>
        /// Maps two-digit NFC-e payment codes to labels; any unlisted code, including single-digit
        /// ones, returns an empty string.
        /// </summary>
        private string tipoPagamento(string tPag)
        {
            switch (tPag)
            {
                case "01":
                    return "Dinheiro";
                case "02":
                    return "Cheque";
                case "03":
                    return "Cartão de Crédito";
                case "04":
                    return "Cartão de Debito";
                case "05":
                    return "Crédito Loja";
                case "10":
                    return "Vale Alimentação";
                case "11":
                    return "Vale Refeição";
                case "12":
                    return "Vale Presente";
                case "13":
                    return "Vale Combustivel";
                case "15":
                    return "Boleto Bancário";
                case "90":
                    return "Sem pagamento";
                case "99":
                    return "Outros";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Maps two-digit card brand codes to names; unknown codes yield an empty string, leaving
        /// only the CNPJ on that line.
        /// </summary>
        private string bandeiraCartao(string bandeira)
        {
            switch (bandeira)
            {
                case "01":
                    return "VISA";

                case "02":
                    return "MASTERCARD";
                case "03":
                    return "AMERICAM EXPRESS";
                case "04":
                    return "SOROCRED";
                case "05":
                    return "DINERS CLUB";
                case "06":
                    return "ELO";
                case "07":
                    return "HIPERCARD";
                case "08":
                    return "AURA";
                case "09":
                    return "CABAL";
                case "99":
                    return "OUTROS";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Builds one item line from a det node. The first attribute is the item number and the
        /// first child supplies code, description, quantity and values. The first part is fixed at
        /// 4 + 19 + 1 + 36 = 60 characters. Quantity starts 31 spaces later, unit value 16
        /// characters after the start of quantity, and line value 10 after the start of unit value.
        /// For quantity "1,00" and unit value "12,50", that gives 31 spaces, "1,00", 12 spaces,
        /// "12,50" and 5 spaces.
        /// </summary>
        private string imprimeProduto(XmlNode prod)
        {
            string id = prod.Attributes[0].InnerText;

            string codigo = prod.ChildNodes[0]["cProd"].InnerText;
            if(codigo.Length > 19)
            {
                codigo = codigo.Substring(0, 19);
            }

            string desc = prod.ChildNodes[0]["xProd"].InnerText;
            if(desc.Length > 36)
            {
                desc = desc.Substring(0, 36);
            }
            string qtdade = prod.ChildNodes[0]["qCom"].InnerText;
            // Drops the last two characters before swapping the point, so "1.0000" becomes "1,00";
            // this assumes at least two decimal digits in qCom and vUnCom.
            qtdade = qtdade.Substring(0, qtdade.Length - 2).Replace(".", ",");
            string vlrUnit = prod.ChildNodes[0]["vUnCom"].InnerText;
            vlrUnit = vlrUnit.Substring(0, vlrUnit.Length - 2).Replace(".", ",");
            string vlrProd = prod.ChildNodes[0]["vProd"].InnerText;
            vlrProd = vlrProd.Replace(".", ",");

            string item = "";

            item = id.PadRight(4,' ') + codigo.PadRight(19, ' ') + " " + desc.PadRight(36, ' ') +
                qtdade.PadLeft(31 + qtdade.Length, ' ') + vlrUnit.PadLeft(16 - qtdade.Length + vlrUnit.Length, ' ') +
                vlrProd.PadLeft(10 - vlrUnit.Length + vlrProd.Length, ' ');

            return item;
        }

        /// <summary>
        /// Builds one PAGAMENTOS block: each detPag gives a label and an amount right-aligned at
        /// column 48. When a card element exists, a line with brand name and formatted CNPJ
        /// follows, then a blank line. The whole block is printed at once.
        /// </summary>
        public void imprimePagamentos(XmlNodeList pag)
        {
            string pagamento = "PAGAMENTOS\r\n";
            foreach (XmlNode p in pag)
            {
               string tipo = tipoPagamento(p["tPag"].InnerText);
                string vlrPag = formataMoeda(float.Parse(p["vPag"].InnerText.Replace(".", ",")));
                int len = 48 - vlrPag.Length;
                pagamento += tipo.PadRight(len, ' ') + vlrPag + "\r\n";
                
                if (p["card"] != null)
                {
                    string bandeira = bandeiraCartao(p["card"]["tBand"].InnerText);
                    string cnpj_cred = formataCNPJ(p["card"]["CNPJ"].InnerText);
                    len = 48 - cnpj_cred.Length;
                    pagamento += bandeira.PadRight(len, ' ') + cnpj_cred + "\r\n\n";
                }
            }
            
            ImprimeTexto(pagamento);
        }
        
        /// <summary>
        /// Prints the consumer block centred on about 50 columns. A CNPJ is preferred over a CPF,
        /// and idEstrangeiro is appended to whichever was found. When ender_dest is null all
        /// address fields stay empty, and the CEP and phone formatters return empty strings for
        /// them.
        /// </summary>
        public void imprimeDadosConsumidor(XmlNode dest, XmlNode ender_dest)
        {
            string consumidor = "CONSUMIDOR".PadLeft(30, ' ') + "\r\n";
            string doc_dest = "";
            if (dest["CNPJ"] != null)
            {
                doc_dest += dest["CNPJ"].InnerText;
            }else if(dest["CPF"] != null)
            {
                doc_dest += dest["CPF"].InnerText;
            }
            if (dest["idEstrangeiro"] != null)
            {
                doc_dest += dest["idEstrangeiro"].InnerText;
            }
            string nome_dest = "";
            if(dest["xNome"] != null)
            {
                nome_dest = dest["xNome"].InnerText;
            }        
                
            string telefone = "";
            string logradouro = "";
            string number = "";
            string complemento = "";
            string bairro = "";
            string cep = "";
            string cidade = "";
            string uf = "";

            if (ender_dest != null)
            {
                if (ender_dest["fone"] != null)
                {
                    telefone = ender_dest["fone"].InnerText;
                }
                logradouro = ender_dest["xLgr"].InnerText;
                number = ender_dest["nro"].InnerText;
                if (ender_dest["xCpl"] != null)
                {
                    complemento = ender_dest["xCpl"].InnerText;
                }
                bairro = ender_dest["xBairro"].InnerText;
                cep = ender_dest["CEP"].InnerText;
                cidade = ender_dest["xMun"].InnerText;
                uf = ender_dest["UF"].InnerText;
            }

            // The label is 24 characters; for an 11-digit CPF, (26 - 11) / 2 + 24 = 31, so 7
            // spaces lead.
            int len = (26 - doc_dest.Length)/2 + 24;
            consumidor += "CNPJ/CPF/ID Estrangeiro:".PadLeft(len, ' ') + doc_dest + "\r\n";
            len = (50 - nome_dest.Length) / 2 + nome_dest.Length;
            consumidor += nome_dest.PadLeft(len, ' ') + "\r\n\n";
            // The " - " separator is always added, even when complemento is empty.
            string endereco = logradouro + ", " + number + " - " + complemento;
            len = (50 - endereco.Length) / 2 + endereco.Length;
            consumidor += endereco.PadLeft(len, ' ') + "\r\n";
            string cep_bairro = bairro + " - " + formataCEP(cep);
            len = (50 - cep_bairro.Length) / 2 + cep_bairro.Length;
            consumidor += cep_bairro.PadLeft(len, ' ') + "\r\n";
            string cidade_uf = cidade + " - " + uf + " Fone/Fax: " + formataFone(telefone);
            len = (50 - cidade_uf.Length) / 2 + cidade_uf.Length;
            consumidor += cidade_uf.PadLeft(len, ' ') + "\r\n\n";

            ImprimeTexto(consumidor);
        }
        /// <summary>
        /// Builds one request item line. The value loses its last two characters after the
        /// point-to-comma swap, so "10.5000" becomes "10,50" and 10.5. troca "1" negates it.
        /// Quantity "2.0000" becomes "2,00", so the total is 10.5 × 2 = 21. Code and description
        /// are cut to 8 and 30 characters, so each is followed by at least one space in its 9- and
        /// 31-wide column.
        /// </summary>
        private string imprimeProdutoRequisicao(JObject produto)
        {
            string valor = produto["prod_vProd"].Value<string>().Replace(".", ",");
            float vlr = float.Parse(valor.Substring(0, valor.Length - 2));
            if (produto["troca"].Value<string>().Equals("1"))
            {
                vlr *= -1;
            }
                
            string codigo = produto["Produto"]["codproduto"].Value<string>();
            if(codigo.Length > 8)
            {
                codigo = codigo.Substring(0, 8);
            }

            string desc = produto["Produto"]["descricao"].Value<string>();
            if (desc.Length > 30)
            {
                desc = desc.Substring(0, 30);
            }
            
            string qtd = produto["prod_qCom"].Value<string>().Replace(".",",");
            qtd = qtd.Substring(0,qtd.Length - 2);
            string unid = produto["Produto"]["unidcomercial"].Value<string>();
            // Both numbers are printed with float.ToString in the current culture, not as
            // currency, and PadRight only widens them, so longer values push later columns right.
            valor = vlr.ToString();
            string total = (vlr * float.Parse(qtd)).ToString();
             
            string item = codigo.PadRight(9, ' ') + desc.PadRight(31,' ')+qtd.PadRight(8,' ') + 
                unid.PadRight(5,' ') + valor.PadRight(8,' ') + total.PadRight(8,' ');

            return item;
        }
        /// <summary>
        /// Sends one piece of text with style options to the selected printer. On the MP2032 path
        /// the font number and flags are passed as 0/1 and alinhamento is not used. On the Elgin
        /// path the mode is reset to normal, font B is chosen for "1" and font A otherwise,
        /// underline, double width and emphasis are added, and justification is set; italico is not
        /// used there.
        /// </summary>
        private void ImprimeTexto(string texto, 
            string TipoLetra = "2", 
            bool italico = false,  
            bool sublinhado = false, 
            bool expandido = false, 
            bool negrito = false, 
            int alinhamento = 0)
        {
            if (!modelo.ToLower().Contains("elgin"))
            {
                MP2032.FormataTX(texto, Convert.ToInt32(TipoLetra),
                    (italico ? 1 : 0),
                    (sublinhado ? 1 : 0),
                    (expandido ? 1 : 0),
                    (negrito ? 1 : 0));
            }
            else
            {
                elgin.normalModeText(modelo);
                switch (TipoLetra)
                {
                    case "1":
                        elgin.charFontBText(modelo);
                        break;
                    default:
                        elgin.charFontAText(modelo);
                        break;
                }
                if (sublinhado)
                {
                    elgin.UnderlineModeText(modelo);
                }
                if (expandido)
                {
                    elgin.DoubleWidthText(modelo);
                }
                if (negrito)
                {
                    elgin.emphasizedModeText(modelo);
                }
                switch (alinhamento)
                {
                    case 1:
                        elgin.SelectJustification(modelo, 49);
                        break;
                    case 2:
                        elgin.SelectJustification(modelo, 50);
                        break;
                    default:
                        elgin.SelectJustification(modelo, 0);
                        break;
                }                
                // Trim(' ') removes the leading spaces that callers add for centring or right
                // alignment, so on Elgin printers placement depends on alinhamento alone.
                elgin.printText(modelo,texto.Trim(' '));
            }
        }

        /// <summary>
        /// Prints Zebra labels only when the group id equals one fixed value; for any other id
        /// nothing happens. Each label's cliente, endereco and bairro are replaced in the caller's
        /// JObject by the hex bytes of their Encoding.Default form, lower case, joined by
        /// underscores and prefixed with "_": "AB" becomes "_41_42".
        /// </summary>
        public void imprimeEtiqueta(JObject data)
        {
            if (data["xml"]["group"]["id"].Value<int>().Equals(45127))
            {
                JArray etq = (JArray)data["xml"]["etiquetas"];
                try
                {
                    for (int i = 0; i < etq.Count; i++)
                    {
                        JObject et = (JObject)etq[i];
                        et["cliente"] = "_" + BitConverter.ToString(Encoding.Default.GetBytes(et["cliente"].Value<string>())).Replace('-', '_').ToLower();
                        et["endereco"] = "_" + BitConverter.ToString(Encoding.Default.GetBytes(et["endereco"].Value<string>())).Replace('-', '_').ToLower();
                        et["bairro"] = "_" + BitConverter.ToString(Encoding.Default.GetBytes(et["bairro"].Value<string>())).Replace('-', '_').ToLower();
                        zebra.printLabel(modelo, et);
                    }
                }
                catch (Exception ex)
                {
                    // ToString keeps the exception type and stack trace, unlike the other
                    // handlers, which store only Message.
                    Message_error = ex.ToString();
                }
            }
        }

        /// <summary>
        /// Ends a print job using the same three-way choice as configura: MP2032 cuts and closes
        /// the port, Elgin feeds three lines, cuts and closes, and Zebra only closes.
        /// </summary>
        public void EncerraImpressao()
        {
            if (!modelo.ToLower().Contains("elgin") && !modelo.ToLower().Contains("zdesigner"))
            {
                MP2032.AcionaGuilhotina(1);
                MP2032.FechaPorta();
            }
            else if (modelo.ToLower().Contains("elgin"))
            {
                elgin.lineFeed(modelo, 3);
                elgin.CutPaper(modelo);
                elgin.closePrinter();           
            }else
            {                
                zebra.closePrinter();
            }
        }
    }
}
