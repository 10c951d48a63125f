-- The databases and tables that JalneTix's queries read and write. Re-running it keeps the data.
CREATE DATABASE IF NOT EXISTS hos;
CREATE DATABASE IF NOT EXISTS hos_hist;
CREATE DATABASE IF NOT EXISTS opd;
CREATE DATABASE IF NOT EXISTS pcu;
CREATE DATABASE IF NOT EXISTS pt;

CREATE TABLE IF NOT EXISTS hos.users (username VARCHAR(50) PRIMARY KEY, password VARCHAR(100), fullname VARCHAR(200));
CREATE TABLE IF NOT EXISTS hos.drug_store (code VARCHAR(20) PRIMARY KEY, name VARCHAR(200), address VARCHAR(500), email VARCHAR(100), phone VARCHAR(50), tambon VARCHAR(100), amphur VARCHAR(100), province VARCHAR(100), zipcode VARCHAR(10), user_contact VARCHAR(200), active CHAR(1) DEFAULT '1');
CREATE TABLE IF NOT EXISTS hos.insclasses (code VARCHAR(10) PRIMARY KEY, Name VARCHAR(200), welcode VARCHAR(10));
CREATE TABLE IF NOT EXISTS hos.status_other (code VARCHAR(10) PRIMARY KEY, name VARCHAR(200));
CREATE TABLE IF NOT EXISTS hos.itemlist (itemcode VARCHAR(20) PRIMARY KEY, tmt_code VARCHAR(20), UnitName VARCHAR(50));

-- date_send is a DATE, so BETWEEN two dates takes in rows sent on either end date.
CREATE TABLE IF NOT EXISTS hos_hist.drug_tohome_logs (date_send DATE, regdate DATE, hn VARCHAR(20), frequency INT, orderno VARCHAR(20), fullname VARCHAR(200), send_type VARCHAR(50), store_code VARCHAR(20), store_name VARCHAR(200), send_by VARCHAR(200), dispensing CHAR(1) DEFAULT '0');

CREATE TABLE IF NOT EXISTS opd.opd (regdate DATE, hn VARCHAR(20), frequency INT, fullname VARCHAR(200), pcucode VARCHAR(10), ptclass VARCHAR(10), docno VARCHAR(20), weight DECIMAL(6,2), high DECIMAL(6,2), hpressure INT, lpressure INT, pulse INT, respiration INT, temper DECIMAL(4,1));
CREATE TABLE IF NOT EXISTS opd.order_opd (regdate DATE, hn VARCHAR(20), frequency INT, orderno VARCHAR(20), ptclass_order VARCHAR(10), status_drug VARCHAR(10));
CREATE TABLE IF NOT EXISTS opd.drug_order_opd (regdate DATE, hn VARCHAR(20), frequency INT, orderno VARCHAR(20), seq INT, codedrug VARCHAR(20), namedrug VARCHAR(200), item_usage VARCHAR(200), amount DECIMAL(10,2), price DECIMAL(10,2), doctor VARCHAR(100));
CREATE TABLE IF NOT EXISTS pcu.pcu LIKE opd.opd;
CREATE TABLE IF NOT EXISTS pcu.order_pcu LIKE opd.order_opd;
CREATE TABLE IF NOT EXISTS pcu.drug_order_pcu LIKE opd.drug_order_opd;

CREATE TABLE IF NOT EXISTS pt.pt (hn VARCHAR(20) PRIMARY KEY, cardid VARCHAR(20), ptfname VARCHAR(100), ptlname VARCHAR(100), ptphone VARCHAR(50), contphone VARCHAR(50), ptdob DATE, ptsex VARCHAR(10), ptprovince CHAR(2), ptamphur CHAR(2), pttambon CHAR(2));
CREATE TABLE IF NOT EXISTS pt.ptallergy (hn VARCHAR(20), listname VARCHAR(200), daterecord DATETIME);
CREATE TABLE IF NOT EXISTS pt.ptappoint (hn VARCHAR(20), appointdate DATE);
