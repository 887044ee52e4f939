// Stand-in for the NAV Online Számla v3 API, not the real service: node stubs/nav.js <port> <login> <password> <exchangeKey>
const http = require('http');
const crypto = require('crypto');
const [port, login, password, exchangeKey] = process.argv.slice(2);
const invoices = {};
const get = (xml, name) => [...xml.matchAll(new RegExp(`<(\\w+:)?${name}\\b[^>]*>([^<]*)<`, 'g'))].map((match) => match[2]).pop();
const tag = (name, value) => `<${name}>${value}</${name}>`;
const inbound = (request) => Object.values(invoices).filter((xml) => (get(xml, 'customerTaxNumber') || '').startsWith(get(request, 'taxNumber')));

const operations = {
  tokenExchange: () => {
    const cipher = crypto.createCipheriv('aes-128-ecb', Buffer.from(exchangeKey), null);
    return tag('encodedExchangeToken', Buffer.concat([cipher.update(crypto.randomUUID()), cipher.final()]).toString('base64'));
  },
  manageInvoice: (request) => {
    const id = crypto.randomBytes(15).toString('hex').toUpperCase();
    invoices[id] = Buffer.from(get(request, 'invoiceData'), 'base64').toString();
    return tag('transactionId', id);
  },
  queryTransactionStatus: (request) => tag('processingResults', tag('processingResult', tag('invoiceStatus',
    get(invoices[get(request, 'transactionId')] || '', 'invoiceNumber') ? 'DONE' : 'ABORTED'))),
  queryInvoiceDigest: (request) => inbound(request).map((xml) => tag('invoiceDigest',
    tag('invoiceNumber', get(xml, 'invoiceNumber')) + tag('supplierTaxNumber', get(xml, 'supplierTaxNumber').slice(0, 8)))).join(''),
  queryInvoiceData: (request) => inbound(request).filter((xml) => get(xml, 'invoiceNumber') === get(request, 'invoiceNumber'))
    .map((xml) => tag('invoiceData', Buffer.from(xml).toString('base64'))).join(''),
  queryTaxpayer: (request) => {
    const digits = get(request, 'taxNumber');
    const checkDigit = (10 - [9, 7, 3, 1, 9, 7, 3].reduce((sum, weight, i) => sum + weight * digits[i], 0) % 10) % 10;
    return tag('taxpayerValidity', /^\d{8}$/.test(digits) && checkDigit === +digits[7]);
  },
};

http.createServer((request, response) => {
  let body = '';
  request.setEncoding('utf8').on('data', (chunk) => { body += chunk; }).on('end', () => {
    const operation = request.url.split('/').pop();
    const ok = get(body, 'login') === login && get(body, 'passwordHash') === crypto.createHash('sha512').update(password).digest('hex').toUpperCase();
    const root = ok ? operation[0].toUpperCase() + operation.slice(1) + 'Response' : 'GeneralErrorResponse';
    response.writeHead(ok ? 200 : 401, { 'Content-Type': 'application/xml; charset=utf-8' });
    response.end(`<${root} xmlns="http://schemas.nav.gov.hu/OSA/3.0/api" xmlns:common="http://schemas.nav.gov.hu/NTCA/1.0/common">${ok ? operations[operation](body)
      : '<common:result><common:funcCode>ERROR</common:funcCode><common:errorCode>INVALID_SECURITY_USER</common:errorCode><common:message>Helytelen authentikációs adatok</common:message></common:result>'}</${root}>`);
  });
}).listen(port, 'localhost');
