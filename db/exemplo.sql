-- Dados de exemplo (carregar depois de schema.sql): a empresa 1 filial 1, em homologação, três
-- clientes e os Conhecimentos 1 e 2 da série 1, pendentes.

truncate sist_empresa, cte_clientes, coml_cte, cte_notas, cte_duplicatas;

insert into sist_empresa (empresa, filial, cnpj, ie, razao_social, nome_fantasia, logradouro, numero, complemento,
                          bairro, cod_municipio, municipio, cep, uf, cod_uf, fone, email, regime_apuracao,
                          tipo_ambiente, tipo_layout, pasta_nfe, sigla_ws, serie_cte)
values (1, 1, '11222333000181', '111222333444', 'TRANSPORTADORA BELVEBEX LTDA', 'BELVEBEX', 'RUA DAS FLORES', '100',
        'GALPAO 2', 'CENTRO', '3550308', 'SAO PAULO', '01001000', 'SP', 35, '1133334444', 'cte@belvebex.com.br', 3,
        2, 1, '/tmp/belvebex/xml/', 'SP', '1');

insert into cte_clientes (cliente, documento, ie, nome, nome_fantasia, fone, logradouro, numero, complemento, bairro,
                          cod_municipio, municipio, cep, uf, email)
values (1, '11444777000161', '244123456119', 'INDUSTRIA EXEMPLO LTDA', 'EXEMPLO', '1932325555', 'AVENIDA BRASIL',
        '2000', null, 'JARDIM AMERICA', '3509502', 'CAMPINAS', '13070000', 'SP', 'fiscal@exemplo.com.br'),
       (2, '45997418000153', '9012345678', 'COMERCIO MODELO LTDA', null, '4133336666', 'RUA XV DE NOVEMBRO', '500',
        'SALA 3', 'CENTRO', '4106902', 'CURITIBA', '80020310', 'PR', null),
       (3, '12345678909', null, 'JOSE DA SILVA', null, '11988887777', 'RUA AUGUSTA', '1500', 'APTO 42',
        'CONSOLACAO', '3550308', 'SAO PAULO', '01304001', 'SP', 'jose@exemplo.com.br');

-- 1: Campinas/SP -> Curitiba/PR, CST 00, tomador = remetente, com uma parcela.
-- 2: Campinas/SP -> São Paulo/SP, CST 20, tomador = destinatário (pessoa física).
insert into coml_cte (empresa, filial, conhecimento, serie, codigo_seguranca, emissao, cfop, natureza_operacao,
                      cod_mun_inicio, mun_inicio, uf_inicio, cod_mun_fim, mun_fim, uf_fim,
                      tomador, remetente, destinatario, toma, obs_contribuinte, obs_fiscal, obs_geral,
                      valor_prestacao, valor_receber, cst, base_icms, perc_icms, valor_icms, perc_reduc_icms,
                      valor_tributos, valor_carga, desc_produto_predom, peso_total_carga, rntrc,
                      fatura_numero, fatura_valor_orig, fatura_valor_desc, fatura_valor_liq)
values (1, 1, 1, '1', 12345678, '2026-12-10 10:30:00', 6353, 'PRESTACAO DE SERVICO DE TRANSPORTE',
        '3509502', 'CAMPINAS', 'SP', '4106902', 'CURITIBA', 'PR',
        1, 1, 2, 0, 'ENTREGAR EM HORARIO COMERCIAL', null, 'CARGA PALETIZADA. ',
        1500.00, 1500.00, '00', 1500.00, 12.00, 180.00, 0,
        180.00, 35000.00, 'PECAS AUTOMOTIVAS', 1250.5000, '12345678',
        '1', 1500.00, 0, 1500.00),
       (1, 1, 2, '1', 87654321, '2026-12-11 09:15:00', 5357, 'PRESTACAO DE SERVICO DE TRANSPORTE',
        '3509502', 'CAMPINAS', 'SP', '3550308', 'SAO PAULO', 'SP',
        3, 1, 3, 3, null, 'BASE DE CALCULO REDUZIDA', null,
        800.00, 800.00, '20', 533.36, 12.00, 64.00, 33.33,
        64.00, 4200.00, 'ELETRODOMESTICOS', 85.0000, '12345678',
        null, 0, 0, 0);

insert into cte_notas (empresa, filial, conhecimento, serie, chave)
values (1, 1, 1, '1', '35261211444777000161550010000012341123456784'),
       (1, 1, 2, '1', '35261211444777000161550010000012351876543215');

insert into cte_duplicatas (empresa, filial, conhecimento, serie, numero, data_vencimento, valor)
values (1, 1, 1, '1', '001', '2027-01-10', 1500.00);
