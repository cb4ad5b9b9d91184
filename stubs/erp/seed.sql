-- Stand-in ERP data: one small pharmacy company (see schema.sql). Organised by area like the
-- schema: append new areas at the end.

-- Users, profiles and their permissions -------------------------------------------------------

INSERT INTO SUB_UNIDADE (ID, NOME) VALUES (1, 'Farmácia Central'), (2, 'Posto do Talatona');

INSERT INTO UTILIZADOR_PERFIL (ID, NOME) VALUES
    (1, 'Administração'), (2, 'Gerência'), (3, 'Caixa'), (4, 'Chefe de caixa');

INSERT INTO UTILIZADOR (ID, LOGIN_NOME, LOGIN_SENHA, NOME, NIVEL_ID, PERFIL, SUBUNIDADE_ID, CAIXA_TIPO_ID, LOGIN_TIPO, UtilizaPOS) VALUES
    (1, 'admin', 'admin2024', 'Administrador do Sistema', 4, 1, 1, 0, 0, 1),
    (2, 'marta', 'gerente1', 'Marta Lopes', 3, 2, 1, 1, 0, 1),
    (3, 'ana', '1234', 'Ana Domingos', 1, 3, 1, 1, 0, 1),
    (4, 'paulo', 'chefe22', 'Paulo Sebastião', 2, 4, 1, 1, 0, 1),
    (5, 'joao', '4321', 'João Manuel', 1, 3, 2, 2, 0, 1),
    (6, 'luisa', 'chefe33', 'Luísa Neto', 2, 4, 2, 2, 0, 1),
    (7, 'rui', 'antigo', 'Rui Calado', 3, 2, 1, 1, 0, 0),
    (8, 'sync', 'servico', 'Serviço de sincronização', 4, 1, 1, 0, 1, 0);

INSERT INTO Navegador_Permissoes (UTILIZADOR_PERFIL, Chave, Permite) VALUES
    (1, 'DocTipo;FR;Criar', 1), (1, 'DocTipo;FT;Criar', 1), (1, 'DocTipo;FR;quantidade', 1),
    (1, 'DocTipo;FR;preco', 1), (1, 'DocTipo;FR;desconto', 1), (1, 'DocTipo;FR;iva', 1),
    (1, 'DocTipo;FR;RemoverLinhas', 1), (1, 'DocTipo;FR;SemStock', 1),
    (1, 'Artigos;view', 1), (1, 'Artigos;edit', 1),
    (1, 'Turnos;Abrir', 1), (1, 'Turnos;Fechar', 1), (1, 'Turnos;Movimentos', 1),
    (2, 'DocTipo;FR;Criar', 1), (2, 'DocTipo;FT;Criar', NULL), (2, 'DocTipo;FR;quantidade', 1),
    (2, 'DocTipo;FR;PrecoUnitario', 1), (2, 'DocTipo;FR;desconto', 1), (2, 'DocTipo;FR;taxa', 1),
    (2, 'DocTipo;FR;remover', 1), (2, 'DocTipo;FR;SemStock', 1),
    (2, 'Artigos;view', 1), (2, 'Turnos;Abrir', 1), (2, 'Turnos;Fechar', 1), (2, 'Turnos;Movimentos', 1),
    (2, 'RelatorioVendasDiarias', 1),
    (3, 'DocTipo;FR;Criar', 1), (3, 'DocTipo;FR;quantidade', 0), (3, 'DocTipo;FR;RestringirEntidadeManual', 1),
    (3, 'Turnos;Abrir', 1),
    (4, 'DocTipo;FR;Criar', 1), (4, 'DocTipo;FR;Quantidade ; extra', 1), (4, 'DocTipo;FR;RemoverLinhas', 1),
    (4, 'DocTipo;FR;SemStock', 1), (4, 'DocTipo;FR;RestringirSemStock', 1),
    (4, 'Turnos;Abrir', 1), (4, 'Turnos;Fechar', 1);

-- Sales documents -----------------------------------------------------------------------------

INSERT INTO FACTURAS_TIPO (ID, TIPO, DESCRICAO, TIPO_SAFT, VENDA, FINANCEIRO, LIQUIDACAO, CONTA_CORRENTE) VALUES
    (-102, 'FR', 'Factura/Recibo', 'FR', 1, 1, 1, 0),
    (-101, 'FT', 'Factura', 'FT', 1, 1, 0, 1),
    (-103, 'NC', 'Nota de Crédito', 'NC', 0, 1, 0, 1),
    (-104, 'RC', 'Recibo', 'RC', 0, 1, 1, 1);

INSERT INTO FORMAS_PAGAMENTO (ID, DESCRICAO, CODIGO_SAFT, UtilizaPOS) VALUES
    (1, 'Numerário', 'NU', 1), (2, 'Multicaixa', 'CD', 1), (3, 'Transferência bancária', 'TB', 1),
    (4, 'Cheque', 'CH', 0);

-- Catalogue -----------------------------------------------------------------------------------

INSERT INTO IVA (ID, DESCRICAO, TAXA, CODIGO_SAFT) VALUES
    (1, 'Isento (M11)', 0, 'ISE'), (2, 'Taxa reduzida', 5, 'RED'), (3, 'Taxa normal', 14, 'NOR');

INSERT INTO PRODUTOS (ID, Artigo, ItemSKU, NOME, NOME2, Referencias, CodigoBarrasStock, CodigoBarrasGrosso, CodigoBarrasRetalho, UNIDADE, IVA_ID, MOVIMENTA_STOCK, DESCONTINUADO) VALUES
    (1, 'A0001', 'MED-001', 'Paracetamol 500 mg comprimidos', 'Ben-u-ron', 'PAR500', '5601234000011', '15601234000018', NULL, 'CX', 1, 1, 0),
    (2, 'A0002', 'MED-002', 'Ibuprofeno 400 mg comprimidos', 'Brufen', 'IBU400', '5601234000028', NULL, NULL, 'CX', 1, 1, 0),
    (3, 'A0003', 'MED-003', 'Amoxicilina 500 mg cápsulas', 'Clamoxyl', 'AMX500', '5601234000035', NULL, NULL, 'CX', 1, 1, 0),
    (4, 'A0004', 'HIG-001', 'Álcool etílico 70% 250 ml', NULL, 'ALC70', '5601234000042', NULL, '2000000000046', 'UN', 3, 1, 0),
    (5, 'A0005', 'HIG-002', 'Protector solar FPS 50', 'Água termal', 'SOL50', '5601234000059', NULL, NULL, 'UN', 3, 1, 0),
    (6, 'A0006', 'NUT-001', 'Leite em pó infantil 400 g', NULL, 'LPI400', '5601234000066', NULL, NULL, 'UN', 2, 1, 0),
    (7, 'A0007', 'SRV-001', 'Medição da tensão arterial', NULL, 'TENSAO', NULL, NULL, NULL, 'UN', 3, 0, 0),
    (8, 'A0008', 'MED-900', 'Xarope antigo descontinuado', NULL, 'XAR900', '5601234000097', NULL, NULL, 'FR', 1, 1, 1),
    (9, 'A0009', 'MED-003B', '   ', NULL, 'SEMNOME', '5601234000103', NULL, NULL, 'UN', 1, 1, 0);

INSERT INTO PRODUTOS_SUBUNIDADE (PRODUTO_ID, SUB_UNIDADE_ID, PVP1, STOCK) VALUES
    (1, 1, 850, 120), (2, 1, 1250, 60), (3, 1, 3400, 25), (4, 1, 1140, 40), (5, 1, 9120, 8),
    (6, 1, 6300, 0), (7, 1, 500, 0), (8, 1, 700, 3), (9, 1, 100, 5),
    (1, 2, 900, 30), (2, 2, 1300, 10);

-- Fiscal documents ----------------------------------------------------------------------------

INSERT INTO EMPRESA (ID, NOME, NIF, MORADA, LOCALIDADE, TELEFONE) VALUES
    (1, 'Farmácia Central, Lda', '5417093310', 'Rua Rainha Ginga 120', 'Luanda', '+244 222 331 400');

UPDATE FACTURAS_TIPO SET DOCUMENTO_SAFT = 'SalesInvoices', MOVIMENTO_FINANCEIRO = 1, MOVIMENTO_STOCK = -1, STOCK = 1 WHERE ID IN (-102, -101);
UPDATE FACTURAS_TIPO SET DOCUMENTO_SAFT = 'SalesInvoices', MOVIMENTO_FINANCEIRO = -1, MOVIMENTO_STOCK = 1, STOCK = 1 WHERE ID = -103;
UPDATE FACTURAS_TIPO SET DOCUMENTO_SAFT = 'Payments', MOVIMENTO_FINANCEIRO = -1, PROCESSA_IVA = 0, DOCUMENTO_LIQUIDACAO = 1 WHERE ID = -104;

-- Numerators for the current year: the invoice/receipt numbers per shop, the others company-wide.
INSERT INTO FACTURAS_NUMERADOR (FACTURA_TIPO_ID, SUB_UNIDADE_ID, ANO, PREFIXO, DATA_INICIAL, DATA_FINAL, POR_SUBUNIDADE)
SELECT T.TIPO_ID, T.SUB_UNIDADE_ID, CAST(strftime('%Y', 'now', 'localtime') AS INTEGER),
       T.SERIE || strftime('%Y', 'now', 'localtime') || '/', date('now', 'localtime', 'start of year'),
       date('now', 'localtime', 'start of year', '+1 year', '-1 day'), T.SUB_UNIDADE_ID <> 0
  FROM (SELECT -102 AS TIPO_ID, 1 AS SUB_UNIDADE_ID, 'A' AS SERIE UNION ALL SELECT -102, 2, 'B'
        UNION ALL SELECT -101, 0, 'A' UNION ALL SELECT -103, 0, 'A' UNION ALL SELECT -104, 0, 'A') AS T;

-- Till operations -----------------------------------------------------------------------------

UPDATE UTILIZADOR SET LOGIN_ALIAS = 'ADOMINGOS' WHERE ID = 3;
UPDATE UTILIZADOR SET LOGIN_ALIAS = 'MLOPES' WHERE ID = 2;

-- Paracetamol also sells by the blister (half a box) and by the tablet (a twentieth).
UPDATE PRODUTOS SET UNIDADE2 = 'BL', FACTOR2 = 0.5, UNIDADE3 = 'CP', FACTOR3 = 0.05 WHERE ID = 1;
UPDATE PRODUTOS_SUBUNIDADE SET PVP2 = 450, PVP3 = 45 WHERE PRODUTO_ID = 1 AND SUB_UNIDADE_ID = 1;
UPDATE PRODUTOS_SUBUNIDADE SET PVP2 = 480 WHERE PRODUTO_ID = 1 AND SUB_UNIDADE_ID = 2;

INSERT INTO TERCEIROS (ID, CODIGO, NOME, NIF, TELEFONE, CLIENTE, INACTIVO) VALUES
    (1, 'C0001', 'Maria da Conceição Neto', '004512378LA041', '+244923456789', 1, 0),
    (2, 'C0002', 'Clínica Boa Saúde, Lda', '5410003344', '+244222310000', 1, 0),
    (3, 'C0003', 'José Eduardo Mbala', '001234567UE032', '+244912000111', 1, 0),
    (4, 'S0001', 'Seguradora Kwanza, SA', '5410000234', '+244222670000', 1, 0),
    (5, 'C0004', 'Manuel Antigo', '000000001LA000', NULL, 1, 1),
    (6, 'F0001', 'Distribuidora Farmacêutica do Cazenga', '5417000011', NULL, 0, 0);

INSERT INTO CAIXA_TIPO (ID, NOME, DESCRICAO, SUB_UNIDADE_ID, INACTIVO) VALUES
    (1, 'Caixa 1', 'Balcão de atendimento', 1, 0), (2, 'Caixa Talatona', 'Balcão do posto', 2, 0),
    (3, 'Caixa 2', 'Dermocosmética', 1, 0), (4, 'Caixa antiga', NULL, 1, 1);

-- The company's POS options; each workstation's own (devices, printers, addresses) are saved by it.
INSERT INTO POS_CONFIGURACAO (POSTO, CHAVE, VALOR) VALUES
    ('', 'DocumentoVenda', '-102'), ('', 'TipoCaixa', '1'), ('', 'PastaRelatorios', 'Relatorios'),
    ('', 'EncomendasOnline.Activo', '0'), ('', 'EncomendasOnline.Intervalo', '30'), ('', 'WhatsApp.Activo', '0');

INSERT INTO Navegador_Relatorios (Chave, Nome, Modulo, Ficheiro, FiltroSQL, Categoria, Ordem) VALUES
    ('RelatorioVendasDiarias', 'Vendas diárias', 'Vendas', NULL,
     'SELECT F.DATA AS Dia, Count(F.ID) AS Documentos, Sum(F.TOTAL) AS Total FROM FACTURAS AS F WHERE F.ANULADO=0 AND F.SUB_UNIDADE_ID={?SubUnidade} AND F.DATA>={?DataInicial} AND F.DATA<={?DataFinal} GROUP BY F.DATA ORDER BY F.DATA', 0, 1),
    ('MapaCaixa', 'Mapa de caixa', 'Caixa', 'MapaCaixa.rpt',
     '{FACTURAS.DATA} in {?DataInicial} to {?DataFinal} and {FACTURAS.CAIXA_TIPO_ID} = {?TipoCaixa}', 0, 2),
    ('RelatorioVendasArtigo', 'Vendas por artigo', 'Vendas', NULL,
     'SELECT L.ARTIGO AS Artigo, L.DESIGNACAO AS Designacao, Sum(L.QUANTIDADE) AS Quantidade, Sum(L.TOTAL) AS Total FROM FACTURAS_LINHAS AS L INNER JOIN FACTURAS AS F ON L.FACTURA_ID=F.ID WHERE F.ANULADO=0 AND L.REMOVIDA=0 AND F.SUB_UNIDADE_ID={?SubUnidade} AND F.DATA>={?DataInicial} AND F.DATA<={?DataFinal} GROUP BY L.ARTIGO, L.DESIGNACAO ORDER BY Sum(L.TOTAL) DESC', 1, 1),
    ('StockArmazem', 'Stock da loja', 'Stock', NULL,
     'SELECT P.ItemSKU AS Codigo, P.NOME AS Designacao, S.STOCK AS Stock FROM PRODUTOS AS P INNER JOIN PRODUTOS_SUBUNIDADE AS S ON S.PRODUTO_ID=P.ID WHERE S.SUB_UNIDADE_ID={?SubUnidade} AND P.MOVIMENTA_STOCK<>0 ORDER BY P.NOME', 2, 1);

INSERT INTO Navegador_Permissoes (UTILIZADOR_PERFIL, Chave, Permite) VALUES (3, 'StockArmazem', 1), (4, 'MapaCaixa', 1);

-- Back office ---------------------------------------------------------------------------------

UPDATE TERCEIROS SET CODIGO_POS = '500000001', ENTIDADE_PARCEIRA = 1 WHERE ID = 4;

-- What the dashboard does with an issued document: DocTipo;<type>;Reimprimir|WhatsApp|Anular, and
-- a credit note is created (DocTipo;NC;Criar).
INSERT INTO Navegador_Permissoes (UTILIZADOR_PERFIL, Chave, Permite) VALUES
    (1, 'DocTipo;FR;Reimprimir', 1), (1, 'DocTipo;FR;WhatsApp', 1), (1, 'DocTipo;FR;Anular', 1), (1, 'DocTipo;NC;Criar', 1),
    (2, 'DocTipo;FR;Reimprimir', 1), (2, 'DocTipo;FR;WhatsApp', 1);

-- The antibiotic's stock in the central shop is kept by lot; one older lot is used up.
INSERT INTO PRODUTOS_LOTES (PRODUTO_ID, SUB_UNIDADE_ID, LOTE, VALIDADE, STOCK) VALUES
    (3, 1, 'AMX-2407', '2027-06-30', 25), (3, 1, 'AMX-2311', '2025-11-30', 0);

-- Identifying the sale's customer at the till (DocTipo;<type>;cliente); a cashier asks a supervisor.
INSERT INTO Navegador_Permissoes (UTILIZADOR_PERFIL, Chave, Permite) VALUES
    (1, 'DocTipo;FR;cliente', 1), (2, 'DocTipo;FR;cliente', 1), (4, 'DocTipo;FR;cliente', 1);
