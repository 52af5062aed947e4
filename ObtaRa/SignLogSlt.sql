-- Schema of the sign-log database SignLogSlt.db; the build makes the database beside ObtaRa's output from it.
CREATE TABLE Log_Seal (
    SealId TEXT PRIMARY KEY,
    SealType TEXT,
    SealConent TEXT,
    SealNotBefore DATETIME,
    SealNotAfter DATETIME,
    OrganizationId TEXT,
    OrganizationUSCC TEXT,
    OrganizationName TEXT,
    SealStampFormat TEXT,
    SealStampSpecificationWidth INTEGER,
    SealStampSpecificationHeight INTEGER,
    SealStamp BLOB,
    SealApproveDepartmenName TEXT,
    SealContractTime DATETIME,
    SealApproveTime DATETIME,
    SealUserName TEXT,
    CreateTime DATETIME
);

CREATE TABLE Log_Cert (
    SealCertificateSN TEXT PRIMARY KEY,
    SealId TEXT REFERENCES Log_Seal(SealId),
    SealCertificateType TEXT,
    SealCertificateIssuer TEXT,
    SealCertificateSubject TEXT,
    SealCertificateNotBefore DATETIME,
    SealCertificateNotAfter DATETIME,
    SealCertificate BLOB,
    CreateTime DATETIME
);

CREATE TABLE Log_SealLog (
    LogId TEXT PRIMARY KEY,
    LogDocTitle TEXT,
    LogDocMemo TEXT,
    LogTime DATETIME,
    LogDocId TEXT,
    LogSealId TEXT,
    LogSealConent TEXT,
    LogCertNo TEXT,
    LogCertSubject TEXT,
    LogOperator TEXT,
    LogSealUser TEXT,
    LogSignType TEXT,
    CreateTime DATETIME
);

CREATE TABLE Log_Doc (
    DocId TEXT PRIMARY KEY,
    DocTitle TEXT,
    DocMemo TEXT,
    DocPath TEXT,
    DocSize INTEGER,
    DocSuffix TEXT,
    DocName TEXT,
    DocOperator TEXT,
    DocEncrypt TEXT,
    DocKey TEXT,
    CreateTime DATETIME
);

CREATE VIEW View_SealInfo AS
SELECT s.SealId, s.SealType, s.SealConent, s.SealNotBefore, s.SealNotAfter, s.OrganizationId, s.OrganizationUSCC,
       s.OrganizationName, s.SealStampFormat, s.SealStampSpecificationWidth, s.SealStampSpecificationHeight, s.SealStamp,
       s.SealApproveDepartmenName, s.SealContractTime, s.SealApproveTime, s.SealUserName, s.CreateTime,
       c.SealCertificateSN, c.SealCertificateType, c.SealCertificateIssuer, c.SealCertificateSubject,
       c.SealCertificateNotBefore, c.SealCertificateNotAfter, c.SealCertificate, c.CreateTime AS CertCreateTime
FROM Log_Seal s JOIN Log_Cert c ON c.SealId = s.SealId;
