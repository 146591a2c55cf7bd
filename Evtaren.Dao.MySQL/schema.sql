-- version: 1
CREATE TABLE IF NOT EXISTS sysconfig (
  name VARCHAR(64) NOT NULL PRIMARY KEY,
  value TEXT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS permissions (
  PermissionName VARCHAR(32) NOT NULL PRIMARY KEY,
  Level INT NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS accounts (
  AccountID VARCHAR(32) NOT NULL PRIMARY KEY,
  Guid VARCHAR(36) NOT NULL,
  Password VARCHAR(64) NOT NULL,
  IsActive TINYINT(1) NOT NULL DEFAULT 1,
  IsLocked TINYINT(1) NOT NULL DEFAULT 0,
  IsInitial TINYINT(1) NOT NULL DEFAULT 1,
  ErrorCount INT NOT NULL DEFAULT 0,
  Updator VARCHAR(32) NULL,
  UpdateTime DATETIME NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS userinfo (
  Guid VARCHAR(36) NOT NULL PRIMARY KEY,
  AccountID VARCHAR(32) NOT NULL UNIQUE,
  UserName VARCHAR(64) NULL,
  JurisdictionLevel INT NULL,
  Gender VARCHAR(8) NULL,
  Birthday DATE NULL,
  HeadPath VARCHAR(255) NULL,
  Professional VARCHAR(64) NULL,
  Department VARCHAR(64) NULL,
  Cell_Phone VARCHAR(32) NULL,
  Workload INT NULL,
  CheckTime DATETIME NULL,
  GoodAt VARCHAR(255) NULL,
  Detail TEXT NULL,
  Creator VARCHAR(32) NULL,
  CreateTime DATETIME NULL,
  Updator VARCHAR(32) NULL,
  UpdateTime DATETIME NULL,
  Remarks VARCHAR(255) NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS checkparts (
  guid VARCHAR(64) NOT NULL PRIMARY KEY,
  partname VARCHAR(64) NOT NULL,
  custome1 VARCHAR(64) NULL,
  isactive INT NOT NULL DEFAULT 1,
  nodrawoutline INT NOT NULL DEFAULT 0
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS machinetype (
  machinetype VARCHAR(64) NOT NULL PRIMARY KEY,
  erasermask TEXT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS checks (
  guid VARCHAR(36) NOT NULL PRIMARY KEY,
  checkid VARCHAR(32) NOT NULL,
  checkno INT NULL,
  checkpart VARCHAR(64) NULL,
  imagepath VARCHAR(255) NULL,
  imagename VARCHAR(255) NULL,
  ischecked INT NULL,
  doctorid VARCHAR(32) NULL,
  doctorname VARCHAR(64) NULL,
  machinetype VARCHAR(64) NULL,
  check_rate VARCHAR(32) NULL,
  creator VARCHAR(32) NULL,
  creatorhos VARCHAR(128) NULL,
  createtime DATETIME NULL,
  updator VARCHAR(32) NULL,
  updatorhos VARCHAR(128) NULL,
  updatetime DATETIME NULL,
  isactive TINYINT(1) NOT NULL DEFAULT 1,
  nodrawoutline INT NOT NULL DEFAULT 0,
  datasource INT NOT NULL DEFAULT 0,
  serverguid VARCHAR(64) NULL,
  diseaseresult TEXT NULL,
  customeno VARCHAR(64) NULL,
  isupload INT NULL,
  doctor_diag TEXT NULL,
  KEY ix_checks_checkid (checkid)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS results (
  guid VARCHAR(36) NOT NULL PRIMARY KEY,
  resultid VARCHAR(32) NOT NULL,
  resultno INT NULL,
  checkid VARCHAR(32) NULL,
  checkguid VARCHAR(36) NOT NULL,
  imagetype INT NULL,
  imagepath VARCHAR(255) NULL,
  imagename VARCHAR(255) NULL,
  imagefingerprint VARCHAR(255) NULL,
  imagefingerno INT NULL,
  imagesourcepath VARCHAR(255) NULL,
  ischecked INT NULL,
  isupload INT NULL,
  creator VARCHAR(32) NULL,
  creatorhos VARCHAR(128) NULL,
  createtime DATETIME NULL,
  updator VARCHAR(32) NULL,
  updatorhos VARCHAR(128) NULL,
  updatetime DATETIME NULL,
  isactive TINYINT(1) NOT NULL DEFAULT 1,
  contentjson LONGTEXT NULL,
  eraserpoints TEXT NULL,
  KEY ix_results_checkguid (checkguid),
  KEY ix_results_fingerprint (imagefingerprint)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS operationlog (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  UserName VARCHAR(64) NULL,
  Controller VARCHAR(64) NULL,
  Action VARCHAR(128) NULL,
  Method VARCHAR(16) NULL,
  Message VARCHAR(255) NULL,
  Response LONGTEXT NULL,
  Exception TEXT NULL,
  Level VARCHAR(32) NULL,
  CreateTime DATETIME NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS uploadrequest (
  checkguid VARCHAR(36) NOT NULL PRIMARY KEY,
  doctype VARCHAR(2) NOT NULL,
  role INT NOT NULL,
  accountid VARCHAR(32) NULL,
  requestjson LONGTEXT NULL,
  status VARCHAR(16) NULL,
  trace TEXT NULL,
  updatetime DATETIME NULL
) DEFAULT CHARSET=utf8mb4;

INSERT IGNORE INTO permissions (PermissionName, Level) VALUES
  ('超级管理员', 1), ('管理员', 2), ('医生', 3), ('操作员', 4);

INSERT IGNORE INTO checkparts (guid, partname, custome1, isactive, nodrawoutline) VALUES
  ('cp_breast', '乳腺', 'Breast', 1, 0),
  ('cp_thyroid', '甲状腺', 'Thyroid', 1, 0),
  ('cp_liver', '肝脏', 'Liver', 1, 0),
  ('cp_lymph', '淋巴结', 'Lymph Node', 1, 0),
  ('cp_axllymph', '腋窝淋巴结', 'Axillary Lymph Node', 1, 0),
  ('cp_bladder', '膀胱', 'Bladder', 1, 0),
  ('cp_kidney', '肾脏', 'Kidney', 1, 0);

INSERT IGNORE INTO accounts (AccountID, Guid, Password, IsActive, IsLocked, IsInitial, ErrorCount, UpdateTime) VALUES
  ('admin', '00000000-0000-0000-0000-000000000001', MD5('admin'), 1, 0, 1, 0, NOW());

INSERT IGNORE INTO userinfo (Guid, AccountID, UserName, JurisdictionLevel, CreateTime) VALUES
  ('00000000-0000-0000-0000-000000000001', 'admin', 'admin', 1, NOW());
