-- The log table that ExportToMysql writes and the view that shows VA and W as LogLine computes them.
CREATE TABLE IF NOT EXISTS el_loglines (
    LogTime DATETIME NOT NULL,
    FileTime DATETIME NOT NULL,
    Voltage DECIMAL(5,1) NOT NULL,
    Current DECIMAL(5,3) NOT NULL,
    PowerFactor DECIMAL(3,2) NOT NULL,
    HexDataString CHAR(10) NOT NULL
);

CREATE OR REPLACE VIEW el_loglines_va_w AS
SELECT LogTime, FileTime, Voltage, Current, PowerFactor, HexDataString,
       Voltage * Current AS VA,
       Voltage * Current * PowerFactor AS W
FROM el_loglines;
