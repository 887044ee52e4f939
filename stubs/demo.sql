truncate tulajdonos, nav_parameter, naplo, szamla, szallitoi_szamla, partner;
update program_allapot set kommunikacio_kezdet = null, mukodes = null;
insert into tulajdonos values ('12345676');
insert into nav_parameter values ('http://localhost:8090/invoiceService/v3', 'demo', 'demo-jelszo', 'demo-alairo-kulcs', '0123456789abcdef', 60);
insert into szamla (szamlaszam, xml) values ('A-2', 'nem XML'), ('A-1', '<InvoiceData xmlns="http://schemas.nav.gov.hu/OSA/3.0/data"><invoiceNumber>A-1</invoiceNumber><invoiceHead><supplierInfo><supplierTaxNumber>12345676</supplierTaxNumber></supplierInfo><customerInfo><customerTaxNumber>12345676</customerTaxNumber></customerInfo></invoiceHead></InvoiceData>');
insert into partner (adoszam) values ('12345676-2-41'), ('11111112-2-41');
