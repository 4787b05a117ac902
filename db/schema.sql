-- CTMS_Trans_timer's tables. MariaDB stands in for Oracle: the tables are made in the default mode
-- (in Oracle mode DATE becomes DATETIME, and TRANS_DATE+5 would add five seconds) ...
SET sql_mode='';

CREATE TABLE IFM_JOB_TRANS (
  TRANS_ID VARCHAR(50) PRIMARY KEY,
  TRANS_DATE DATE,
  GROUP_NAME VARCHAR(100),
  DRIVER VARCHAR(50),
  APP_USER_ID VARCHAR(50),
  APP_WAIXIE_ID VARCHAR(50),
  STATUS VARCHAR(20) DEFAULT '未发送',
  B_APP INT,
  B_WAIXIE INT,
  CREATE_BY VARCHAR(50)
);

CREATE TABLE IFM_PRE_LIST (
  CAR_ID VARCHAR(50) PRIMARY KEY,
  TRANS_ID VARCHAR(50),
  VIN VARCHAR(50)
);

-- The SQL that SendWeiXinOne fills with {transID} and {cgid} and sends to the driver's mini-program.
CREATE TABLE GRID_APP (
  INTER_TYPE VARCHAR(20) PRIMARY KEY,
  INTER_SQL VARCHAR(1000)
);
INSERT INTO GRID_APP VALUES
('APP_TRANS', 'SELECT TRANS_ID,TRANS_DATE,DRIVER,APP_USER_ID,''{cgid}'' AS CREATE_GROUP_ID FROM IFM_JOB_TRANS WHERE TRANS_ID=''{transID}'''),
('APP_VIN', 'SELECT CAR_ID,TRANS_ID,VIN FROM IFM_PRE_LIST WHERE TRANS_ID=''{transID}''');

-- GmGroupId and DriverGroupId (CTMS.Common.GmConfig); empty until the company joins the platform.
CREATE TABLE GM_CONFIG (
  CONFIG_NAME VARCHAR(50) PRIMARY KEY,
  CONFIG_VALUE VARCHAR(100)
);

-- ... and the server speaks Oracle SQL (bare SYSDATE).
SET GLOBAL sql_mode='ORACLE';
