-- Stand-in for the company's Access ERP database (the real one can't be had here): the tables and
-- saved queries (as views) that the program's SQL names, with the columns it reads or writes, in
-- the ERP's own naming. Access types map to SQLite's: Yes/No -> BIT (1/0), Currency/Double ->
-- DOUBLE, Date/Time -> DATETIME, Text -> VARCHAR. Organised by area: append new areas at the end.

-- Users, profiles and their permissions -------------------------------------------------------

-- The company's shops (sub-units); each keeps its own prices and stock (the warehouse).
CREATE TABLE SUB_UNIDADE (
    ID INTEGER PRIMARY KEY,
    NOME VARCHAR(100) NOT NULL
);

CREATE TABLE UTILIZADOR_PERFIL (
    ID INTEGER PRIMARY KEY,
    NOME VARCHAR(100) NOT NULL
);

-- LOGIN_TIPO 0 is a person who signs in; NIVEL_ID 1 operator .. 4 administrator. LOGIN_SENHA holds
-- the password as the ERP stores it.
CREATE TABLE UTILIZADOR (
    ID INTEGER PRIMARY KEY,
    LOGIN_NOME VARCHAR(50) NOT NULL COLLATE NOCASE,
    LOGIN_SENHA VARCHAR(50),
    NOME VARCHAR(100),
    NIVEL_ID INTEGER NOT NULL DEFAULT 1,
    PERFIL INTEGER REFERENCES UTILIZADOR_PERFIL(ID),
    SUBUNIDADE_ID INTEGER,
    CAIXA_TIPO_ID INTEGER NOT NULL DEFAULT 0,
    LOGIN_TIPO INTEGER NOT NULL DEFAULT 0,
    UtilizaPOS BIT NOT NULL DEFAULT 0
);

-- Keys such as "DocTipo;FR;desconto" (an action on a document type), "Artigos;edit",
-- "Turnos;Abrir" or a report's key; Permite 0 denies, 1 or empty grants.
CREATE TABLE Navegador_Permissoes (
    ID INTEGER PRIMARY KEY,
    UTILIZADOR_PERFIL INTEGER NOT NULL REFERENCES UTILIZADOR_PERFIL(ID),
    Chave VARCHAR(255) NOT NULL,
    Permite BIT
);

-- Sales documents -----------------------------------------------------------------------------

-- VENDA marks the types a till may issue; TIPO is the abbreviation that permissions name.
CREATE TABLE FACTURAS_TIPO (
    ID INTEGER PRIMARY KEY,
    TIPO VARCHAR(10) NOT NULL,
    DESCRICAO VARCHAR(100) NOT NULL,
    TIPO_SAFT VARCHAR(5),
    VENDA BIT NOT NULL DEFAULT 0,
    FINANCEIRO BIT NOT NULL DEFAULT 0,
    LIQUIDACAO BIT NOT NULL DEFAULT 0,
    CONTA_CORRENTE BIT NOT NULL DEFAULT 0
);

CREATE TABLE FORMAS_PAGAMENTO (
    ID INTEGER PRIMARY KEY,
    DESCRICAO VARCHAR(100) NOT NULL,
    CODIGO_SAFT VARCHAR(5),
    UtilizaPOS BIT NOT NULL DEFAULT 1
);

-- Catalogue -----------------------------------------------------------------------------------

CREATE TABLE IVA (
    ID INTEGER PRIMARY KEY,
    DESCRICAO VARCHAR(100) NOT NULL,
    TAXA DOUBLE NOT NULL,
    CODIGO_SAFT VARCHAR(5)
);

-- Artigo is the older article key, ItemSKU the internal code.
CREATE TABLE PRODUTOS (
    ID INTEGER PRIMARY KEY,
    Artigo VARCHAR(50),
    ItemSKU VARCHAR(50),
    NOME VARCHAR(200),
    NOME2 VARCHAR(200),
    Referencias VARCHAR(100),
    CodigoBarrasStock VARCHAR(50),
    CodigoBarrasGrosso VARCHAR(50),
    CodigoBarrasRetalho VARCHAR(50),
    UNIDADE VARCHAR(10) NOT NULL DEFAULT 'UN',
    IVA_ID INTEGER REFERENCES IVA(ID),
    MOVIMENTA_STOCK BIT NOT NULL DEFAULT 1,
    DESCONTINUADO BIT NOT NULL DEFAULT 0
);

-- Price with VAT (PVP1) and stock of a product in one sub-unit.
CREATE TABLE PRODUTOS_SUBUNIDADE (
    PRODUTO_ID INTEGER NOT NULL REFERENCES PRODUTOS(ID),
    SUB_UNIDADE_ID INTEGER NOT NULL REFERENCES SUB_UNIDADE(ID),
    PVP1 DOUBLE NOT NULL DEFAULT 0,
    STOCK DOUBLE NOT NULL DEFAULT 0,
    PRIMARY KEY (PRODUTO_ID, SUB_UNIDADE_ID)
);

-- The ERP's saved query of articles with their price, VAT and stock per sub-unit.
CREATE VIEW lstArtigosPrecos AS
SELECT P.ID, P.Artigo, P.ItemSKU, P.NOME AS DESIGNACAO, S.SUB_UNIDADE_ID, P.DESCONTINUADO,
       P.UNIDADE, P.MOVIMENTA_STOCK, S.PVP1, S.STOCK, P.IVA_ID, I.TAXA AS TAXA_IVA
  FROM PRODUTOS AS P
  INNER JOIN PRODUTOS_SUBUNIDADE AS S ON S.PRODUTO_ID = P.ID
  LEFT JOIN IVA AS I ON I.ID = P.IVA_ID;
