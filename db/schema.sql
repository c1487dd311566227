-- Banco do FormEnvioNF no PostgreSQL: as tabelas que ele lê e grava e, no schema pkgnfe, uma
-- função por procedure do pacote PKGNFE do Oracle (as linhas da função são as do cursor).
-- Pode ser carregado de novo: apaga e recria tudo.

set client_min_messages = warning;

drop schema if exists pkgnfe cascade;
drop table if exists sist_empresa, coml_cte, cte_clientes, cte_notas, cte_duplicatas cascade;

-- to_char(numero) do Oracle, com um só argumento.
create or replace function to_char(numeric) returns text
language sql immutable as $$ select $1::text $$;

-- Emitente e parâmetros de CT-e de cada empresa e filial.
create table sist_empresa (
    empresa          numeric not null,
    filial           numeric not null,
    cnpj             varchar not null,
    ie               varchar not null,
    razao_social     varchar not null,
    nome_fantasia    varchar,
    logradouro       varchar not null,
    numero           varchar not null,
    complemento      varchar,
    bairro           varchar not null,
    cod_municipio    varchar not null,   -- IBGE, 7 dígitos
    municipio        varchar not null,
    cep              varchar,
    uf               varchar not null,
    cod_uf           numeric not null,   -- IBGE da UF (35 = SP)
    fone             varchar,
    email            varchar,
    regime_apuracao  numeric not null default 1,  -- 1 = Simples Nacional
    tipo_ambiente    numeric not null default 2,  -- 1 produção, 2 homologação
    tipo_layout      numeric not null default 1,  -- 1 ou 2
    pasta_nfe        varchar not null,            -- pasta dos XML, terminada em '/'
    sigla_ws         varchar not null default '',
    proxy            varchar not null default '',
    proxy_usuario    varchar not null default '',
    proxy_senha      varchar not null default '',
    licenca_bibl_cte varchar not null default '',
    serie_cte        varchar not null default '1',
    primary key (empresa, filial)
);

-- Tomadores, remetentes, expedidores, recebedores e destinatários.
create table cte_clientes (
    cliente       numeric primary key,
    documento     varchar not null,   -- CNPJ (14 dígitos) ou CPF (11)
    ie            varchar,            -- vazio: não contribuinte; 'ISENTO'
    nome          varchar not null,
    nome_fantasia varchar,
    fone          varchar,
    logradouro    varchar not null,
    numero        varchar not null,
    complemento   varchar,
    bairro        varchar not null,
    cod_municipio varchar not null,
    municipio     varchar not null,
    cep           varchar,
    uf            varchar not null,
    cod_pais      varchar not null default '1058',
    pais          varchar not null default 'BRASIL',
    email         varchar
);

-- Conhecimento de transporte (CT-e modelo 57, modal rodoviário).
create table coml_cte (
    empresa              numeric not null,
    filial               numeric not null,
    conhecimento         numeric not null,
    serie                varchar not null,
    modelo               numeric not null default 57,
    codigo_seguranca     numeric not null,            -- código numérico da chave (8 dígitos)
    emissao              timestamp not null,
    cfop                 numeric not null,
    natureza_operacao    varchar not null,
    tipo_impressao       numeric not null default 1,  -- tpImp
    tipo_emissao         numeric not null default 1,  -- tpEmis
    tipo_cte             numeric not null default 0,  -- tpCTe
    modal                varchar not null default '01',
    tipo_servico         numeric not null default 0,  -- tpServ
    cod_mun_inicio       varchar not null,
    mun_inicio           varchar not null,
    uf_inicio            varchar not null,
    cod_mun_fim          varchar not null,
    mun_fim              varchar not null,
    uf_fim               varchar not null,
    retira               numeric not null default 1,
    detalhe_retira       varchar,
    tomador              numeric,                     -- cte_clientes.cliente
    remetente            numeric,
    expedidor            numeric,
    recebedor            numeric,
    destinatario         numeric,
    toma                 numeric not null default 0,  -- 0 remetente ... 3 destinatário, 4 outros
    obs_contribuinte     varchar,
    obs_fiscal           varchar,
    obs_geral            varchar,
    valor_prestacao      numeric(15,2) not null default 0,
    valor_receber        numeric(15,2) not null default 0,
    cst                  varchar not null default '00',
    base_icms            numeric(15,2) not null default 0,
    perc_icms            numeric(7,2) not null default 0,
    valor_icms           numeric(15,2) not null default 0,
    cred_icms            numeric(15,2) not null default 0,
    perc_reduc_icms      numeric(7,2) not null default 0,
    valor_tributos       numeric(15,2) not null default 0,
    base_icms_uf_dest    numeric(15,2) not null default 0,
    perc_fcp_uf_dest     numeric(7,2) not null default 0,
    perc_icms_uf_dest    numeric(7,2) not null default 0,
    perc_icms_inter      numeric(7,2) not null default 0,
    perc_icms_inter_part numeric(7,2) not null default 0,
    valor_fcp_uf_dest    numeric(15,2) not null default 0,
    valor_icms_uf_dest   numeric(15,2) not null default 0,
    valor_icms_uf_remet  numeric(15,2) not null default 0,
    valor_carga          numeric(15,2) not null default 0,
    desc_produto_predom  varchar not null default '',
    unidade_carga        varchar not null default '01',   -- cUnid: 01 = KG
    id_unidade_carga     varchar not null default 'PESO BRUTO',
    peso_total_carga     numeric(15,4) not null default 0,
    seguro_respons       numeric not null default 0,
    seguro_seguradora    varchar,
    seguro_apolice       varchar,
    seguro_averbacao     varchar,
    rntrc                varchar not null default '',
    fatura_numero        varchar,
    fatura_valor_orig    numeric(15,2) not null default 0,
    fatura_valor_desc    numeric(15,2) not null default 0,
    fatura_valor_liq     numeric(15,2) not null default 0,
    ref_cte              varchar,                     -- chave do CT-e complementado
    situacao             numeric not null default 0,  -- 0 = normal
    impressa             varchar(1) not null default 'N',
    chave_cte            varchar,
    protocolo            varchar,
    numero_protocolo     varchar,
    data_protocolo       varchar,
    cte_autorizada       varchar(1) not null default 'N',
    recibo               varchar,
    xml_assinado         text,
    xml_proccte          text,
    codigo_barras_cte    bytea,
    primary key (empresa, filial, conhecimento, serie)
);

-- Chaves das NF-e transportadas.
create table cte_notas (
    empresa      numeric not null,
    filial       numeric not null,
    conhecimento numeric not null,
    serie        varchar not null,
    chave        varchar(44) not null,
    suframa      varchar,
    primary key (empresa, filial, conhecimento, serie, chave)
);

-- Parcelas da fatura.
create table cte_duplicatas (
    empresa         numeric not null,
    filial          numeric not null,
    conhecimento    numeric not null,
    serie           varchar not null,
    numero          varchar not null,
    data_vencimento date not null,
    valor           numeric(15,2) not null,
    primary key (empresa, filial, conhecimento, serie, numero)
);

create schema pkgnfe;

-- Conhecimentos do intervalo e da série ainda não autorizados.
create function pkgnfe.nfe_notas_intervalo_cte(p_empresa numeric, p_filial numeric, p_conhecimento_inicial numeric,
                                               p_conhecimento_final numeric, p_serie text, p_lote numeric)
returns table (conhecimento numeric, serie varchar, emissao timestamp)
language sql stable as $$
    select c.conhecimento, c.serie, c.emissao
      from coml_cte c
     where c.empresa = p_empresa and c.filial = p_filial and c.serie = p_serie
       and c.conhecimento between p_conhecimento_inicial and p_conhecimento_final
       and c.situacao = 0 and c.cte_autorizada <> 'S'
     order by c.conhecimento
$$;

-- Partes da chave de acesso.
create function pkgnfe.cte_chave(p_empresa numeric, p_filial numeric, p_conhecimento numeric, p_serie text)
returns table (cuf text, ano text, mes text, cnpj text, modelo text, serie text, numero text, tpemis text,
               codigoseguranca text)
language sql stable as $$
    select e.cod_uf::text, to_char(c.emissao, 'YY'), to_char(c.emissao, 'MM'), e.cnpj::text, c.modelo::text,
           c.serie::text, c.conhecimento::text, c.tipo_emissao::text, c.codigo_seguranca::text
      from coml_cte c
      join sist_empresa e on e.empresa = c.empresa and e.filial = c.filial
     where c.empresa = p_empresa and c.filial = p_filial and c.conhecimento = p_conhecimento and c.serie = p_serie
$$;

-- Dados do CT-e, com os nomes que o FormEnvioNF lê do cursor.
create view pkgnfe.v_cte as
select c.empresa, c.filial, c.conhecimento,
       e.cod_uf as cuf, c.cfop, c.natureza_operacao as natop, 0 as forpag, c.modelo as mod, c.serie,
       c.conhecimento as nct, c.emissao as dhemi,
       to_char(c.emissao, 'YYYY-MM-DD"T"HH24:MI:SS') || '-03:00' as dhemi_300,
       c.tipo_impressao as tpimp, c.tipo_emissao as tpemis, c.tipo_cte as tpcte, 0 as procemi,
       'BELVEBEX 4.00'::text as verproc,
       e.cod_municipio as cmunenv, e.municipio as xmunenv, e.uf as ufenv, c.modal, c.tipo_servico as tpserv,
       c.cod_mun_inicio as cmunini, c.mun_inicio as xmunini, c.uf_inicio as ufini,
       c.cod_mun_fim as cmunfim, c.mun_fim as xmunfim, c.uf_fim as uffim,
       c.retira, coalesce(c.detalhe_retira, '') as xdetretira,
       e.cnpj, e.ie, e.razao_social as xnome, coalesce(e.nome_fantasia, '') as xfant_opc, e.logradouro as xlgr,
       e.numero as nro, coalesce(e.complemento, '') as xcpl_opc, e.bairro as xbairro, e.cod_municipio as cmun,
       e.municipio as xmun, coalesce(e.cep, '') as cep_opc, e.uf, coalesce(e.fone, '') as fone_opc,
       coalesce(e.email, '') as email_opc,
       c.toma, coalesce(c.obs_contribuinte, '') as obs_contribuinte, coalesce(c.obs_fiscal, '') as obs_fiscal,
       coalesce(c.obs_geral, '') as obs_geral,
       coalesce(c.tomador::text, '') as tomador, coalesce(c.remetente::text, '') as remetente,
       coalesce(c.expedidor::text, '') as expedidor, coalesce(c.recebedor::text, '') as recebedor,
       coalesce(c.destinatario::text, '') as destinatario,
       c.valor_prestacao, c.valor_receber,
       c.cst, c.base_icms, c.perc_icms, c.valor_icms, c.cred_icms, c.perc_reduc_icms, c.valor_tributos,
       c.base_icms_uf_dest, c.perc_fcp_uf_dest, c.perc_icms_uf_dest, c.perc_icms_inter, c.perc_icms_inter_part,
       c.valor_fcp_uf_dest, c.valor_icms_uf_dest, c.valor_icms_uf_remet,
       c.valor_carga, c.desc_produto_predom, c.unidade_carga, c.id_unidade_carga, c.peso_total_carga,
       c.seguro_respons, coalesce(c.seguro_seguradora, '') as seguro_seguradora,
       coalesce(c.seguro_apolice, '') as seguro_apolice, coalesce(c.seguro_averbacao, '') as seguro_averbacao,
       c.rntrc, coalesce(c.fatura_numero, '') as fatura_numero,
       c.fatura_valor_orig, c.fatura_valor_desc, c.fatura_valor_liq,
       coalesce(c.ref_cte, '') as refcte_opc
  from coml_cte c
  join sist_empresa e on e.empresa = c.empresa and e.filial = c.filial;

create function pkgnfe.cte(p_empresa numeric, p_filial numeric, p_conhecimento numeric, p_serie text)
returns setof pkgnfe.v_cte
language sql stable as $$
    select * from pkgnfe.v_cte
     where empresa = p_empresa and filial = p_filial and conhecimento = p_conhecimento and serie = p_serie
$$;

-- Um participante: o documento vai em CNPJ e em CPF (o FormEnvioNF fica com um pelo tamanho).
create view pkgnfe.v_cte_cliente as
select cliente, documento as cnpj, documento as cpf, coalesce(ie, '') as ie, nome as xnome,
       coalesce(nome_fantasia, '') as xfant_opc, coalesce(fone, '') as fone_opc, logradouro as xlgr, numero as nro,
       coalesce(complemento, '') as xcpl_opc, bairro as xbairro, cod_municipio as cmun, municipio as xmun,
       coalesce(cep, '') as cep_opc, uf, cod_pais as cpais_opc, pais as xpais_opc, coalesce(email, '') as email_opc
  from cte_clientes;

create function pkgnfe.cte_cliente(p_empresa numeric, p_filial numeric, p_conhecimento numeric, p_serie text,
                                   p_cliente numeric)
returns setof pkgnfe.v_cte_cliente
language sql stable as $$
    select * from pkgnfe.v_cte_cliente where cliente = p_cliente
$$;

create function pkgnfe.cte_notas(p_empresa numeric, p_filial numeric, p_conhecimento numeric, p_serie text)
returns table (chave varchar, suframa varchar)
language sql stable as $$
    select n.chave, coalesce(n.suframa, '')
      from cte_notas n
     where n.empresa = p_empresa and n.filial = p_filial and n.conhecimento = p_conhecimento and n.serie = p_serie
     order by n.chave
$$;

create function pkgnfe.cte_duplicatas(p_empresa numeric, p_filial numeric, p_conhecimento numeric, p_serie text)
returns table (numero varchar, data_vencimento date, valor numeric)
language sql stable as $$
    select d.numero, d.data_vencimento, d.valor
      from cte_duplicatas d
     where d.empresa = p_empresa and d.filial = p_filial and d.conhecimento = p_conhecimento and d.serie = p_serie
     order by d.data_vencimento, d.numero
$$;
