create table tulajdonos (adoszam text);
create table nav_parameter (url text, login text, password text, sign_key text, exchange_key text, repeat_timer int);
create table program_allapot (kommunikacio_kezdet timestamp, mukodes timestamp);
insert into program_allapot default values;
create table naplo (ido timestamp default now(), adoszam text, uzenet text);
create table szamla (szamlaszam text primary key, xml text, tranzakcio text, allapot text);
create table szallitoi_szamla (szallito_adoszam text, szamlaszam text, xml text, primary key (szallito_adoszam, szamlaszam));
create table partner (adoszam text primary key, ervenyes boolean);
