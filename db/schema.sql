-- Tables that cv_raport reads, with the columns its queries use.
CREATE TABLE IF NOT EXISTS CV_PRA (
  kod INT,
  imie VARCHAR(50),
  nazwisko VARCHAR(50)
);

CREATE TABLE IF NOT EXISTS CV_ODB (
  kod INT,
  nazwa_1 VARCHAR(100),
  nazwa_2 VARCHAR(100),
  nazwa_3 VARCHAR(100),
  nazwa_4 VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS MGZ_FAKTURY (
  data DATE,
  time_rej DATETIME,
  typ_fakt VARCHAR(1),
  prac_rej INT,
  nabywca INT,
  rodzaj VARCHAR(10),
  faktura INT,
  rok INT,
  opis VARCHAR(20),
  opis_dod VARCHAR(20),
  dokument_k VARCHAR(50),
  waluta VARCHAR(3),
  wartosc DECIMAL(12,2),
  wartosc_pln DECIMAL(12,2),
  vat_pln DECIMAL(12,2)
);

CREATE TABLE IF NOT EXISTS KAS_OP (
  data DATE,
  time_rej DATETIME,
  forma VARCHAR(1),
  prac_rej INT,
  numer INT,
  opis VARCHAR(100),
  symbol VARCHAR(20),
  dokument VARCHAR(50),
  waluta VARCHAR(3),
  kwota_WN DECIMAL(12,2),
  kwota_MA DECIMAL(12,2),
  kwota_pln_WN DECIMAL(12,2),
  kwota_pln_MA DECIMAL(12,2)
);

CREATE TABLE IF NOT EXISTS MGZ_KATALOG (
  indeks INT,
  kod_prod VARCHAR(50),
  nazwa VARCHAR(100),
  dostawca INT
);

CREATE TABLE IF NOT EXISTS MGZ_MAGAZYN (
  indeks INT,
  stan DECIMAL(12,2)
);
