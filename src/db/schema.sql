-- Esquema de la base de datos de la libreria (MariaDB / MySQL).
-- cpe_cabecera guarda los comprobantes (01, 03, 07, 08), las ordenes de baja (COD_IDEN_CB 'C',
-- con el tipo, serie y correlativo del documento que anulan) y los resumenes diarios
-- (COD_IDEN_RD 'RC'); los documentos de un resumen apuntan a el por NUM_CPE_RESUMEN.
-- Estados: COD_ESTD_SUNAT 101 pendiente, 102 aceptado, 103 aceptado con observaciones,
-- 104 rechazado, 105 anulado; EST_PROCESO 01 finalizado, 02 pendiente, 03 enviado,
-- 05 para resumen.

CREATE TABLE IF NOT EXISTS cpe_cabecera (
    NUM_CPE                 INT AUTO_INCREMENT PRIMARY KEY,
    COD_CLIENTE_EMIS        VARCHAR(20) NOT NULL,
    NUM_RUC_EMIS            VARCHAR(11),
    COD_TIP_CPE             VARCHAR(2),
    TXT_SERIE               VARCHAR(4),
    TXT_CORRELATIVO         VARCHAR(8),
    FEC_EMIS                DATE,
    MNT_TOT                 DECIMAL(14,2) NOT NULL DEFAULT 0,
    TXT_RESOLUCION          VARCHAR(20),
    COD_IDEN_CB             VARCHAR(1),
    COD_IDEN_RD             VARCHAR(2),
    COD_ESTD_SUNAT          VARCHAR(3) NOT NULL DEFAULT '101',
    EST_PROCESO             VARCHAR(2) NOT NULL DEFAULT '02',
    TXT_RESP                VARCHAR(1),
    COD_RPTA_ENV_SUNAT      VARCHAR(20),
    COD_ERROR_SUNAT         VARCHAR(20),
    TICKET_ID_RECEP_SUNAT   VARCHAR(60),
    FEC_RECEP_DOC_SUNAT     VARCHAR(25),
    HOR_RECEP_DOC_SUNAT     VARCHAR(10),
    FEC_GENE_DOC_SUNAT      VARCHAR(25),
    HOR_GENE_DOC_SUNAT      VARCHAR(10),
    FEC_ENV_RESUM           DATETIME,
    FEC_TCKT_SUNAT          DATETIME,
    FLAG_NUM_INT            INT NOT NULL DEFAULT 0,
    FLAG_ENVIO_RESUMEN      VARCHAR(1) NOT NULL DEFAULT '0',
    FLAG_ENVIO_ANUL         VARCHAR(1),
    NUM_CPE_RESUMEN         INT,
    TXT_CORRELATIVO_RESUMEN VARCHAR(5),
    FEC_EMIS_BOL_AFECTADAS  DATE,
    TXT_CORRELATIVO_BAJA    VARCHAR(5),
    FEC_GENER_BAJA          DATE,
    TXT_COD_COM_BAJA        VARCHAR(30),
    KEY IX_CPE_DOCUMENTO (COD_CLIENTE_EMIS, COD_TIP_CPE, TXT_SERIE, TXT_CORRELATIVO),
    KEY IX_CPE_RESUMEN (NUM_CPE_RESUMEN)
);

CREATE TABLE IF NOT EXISTS cpe_guia_remision (
    NUM_CPE                 INT AUTO_INCREMENT PRIMARY KEY,
    COD_CLIENTE_EMIS        VARCHAR(20) NOT NULL,
    NUM_RUC_REM             VARCHAR(11),
    COD_TIP_CPE             VARCHAR(2) NOT NULL DEFAULT '09',
    TXT_SERIE               VARCHAR(4),
    TXT_CORRELATIVO         VARCHAR(8),
    FEC_EMIS                DATE,
    COD_ESTD_SUNAT          VARCHAR(3) NOT NULL DEFAULT '101',
    EST_PROCESO             VARCHAR(2) NOT NULL DEFAULT '02',
    TXT_RESP                VARCHAR(1),
    COD_RPTA_ENV_SUNAT      VARCHAR(20),
    COD_ERROR_SUNAT         VARCHAR(20),
    TICKET_ID_RECEP_SUNAT   VARCHAR(60),
    FEC_RECEP_DOC_SUNAT     VARCHAR(25),
    HOR_RECEP_DOC_SUNAT     VARCHAR(10),
    FEC_GENE_DOC_SUNAT      VARCHAR(25),
    HOR_GENE_DOC_SUNAT      VARCHAR(10)
);

CREATE TABLE IF NOT EXISTS cpe_retencion (
    NUM_CPE                 INT AUTO_INCREMENT PRIMARY KEY,
    COD_CLIENTE_EMIS        VARCHAR(20) NOT NULL,
    NUM_RUC_EMIS            VARCHAR(11),
    COD_TIP_CPE             VARCHAR(2) NOT NULL DEFAULT '20',
    TXT_SERIE               VARCHAR(4),
    TXT_CORRELATIVO         VARCHAR(8),
    FEC_EMIS                DATE,
    COD_ESTD_SUNAT          VARCHAR(3) NOT NULL DEFAULT '101',
    EST_PROCESO             VARCHAR(2) NOT NULL DEFAULT '02',
    TXT_RESP                VARCHAR(1),
    COD_RPTA_ENV_SUNAT      VARCHAR(20),
    COD_ERROR_SUNAT         VARCHAR(20),
    TICKET_ID_RECEP_SUNAT   VARCHAR(60),
    FEC_RECEP_DOC_SUNAT     VARCHAR(25),
    HOR_RECEP_DOC_SUNAT     VARCHAR(25),
    FEC_GENE_DOC_SUNAT      VARCHAR(25),
    HOR_GENE_DOC_SUNAT      VARCHAR(25),
    FLAG_NUM_INT            INT NOT NULL DEFAULT 0
);

-- Parametros generales; RUTA_XML_PDF es la carpeta raiz donde se guardan XML, PDF y CDR.
CREATE TABLE IF NOT EXISTS tbl_parametros (
    COD_PARAMETRO           VARCHAR(40) PRIMARY KEY,
    TXT_VALOR               VARCHAR(500) NOT NULL
);
