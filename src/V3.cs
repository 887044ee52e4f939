/*
 * Talks to a remote invoice web service over signed XML requests and stores the results in the
 * database. NavClient loads credentials from nav_parameter and the tax number from tulajdonos. Its
 * Send method wraps any content in a header and user block with hashed password and SHA3
 * signature, then posts it and parses the XML reply. InvoiceManager submits unsent invoices,
 * fetching a fresh exchange token for each, and later polls their transaction status.
 * QueryInvoiceManager downloads inbound invoices, and TaxPayerManager checks partner tax numbers.
 */
using Soltetor.OnlineSzamla.Data.Base;
using Soltetor.Utils;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Soltetor.OnlineSzamla.Data.V3;

public class NavParameter
{
    public string Url, Login, Password, SignKey, ExchangeKey;
    public int RepeatTimer;

    public NavParameter(PostgresConnection pc)
    {
        object[] row = pc.Query("select url, login, password, sign_key, exchange_key, repeat_timer from nav_parameter")[0];
        Url = (string)row[0];
        Login = (string)row[1];
        Password = (string)row[2];
        SignKey = (string)row[3];
        ExchangeKey = (string)row[4];
        // The cast requires repeat_timer to be an integer column; any other numeric type fails
        // here.
        RepeatTimer = (int)row[5];
    }
}

[XmlRoot(Namespace = NavClient.Api)]
public class GeneralErrorResponse
{
    [XmlElement(Namespace = NavClient.Common)]
    public BasicResult result;

    public void LogErrorToFile()
    {
        // The file name has one-second resolution, so two errors logged within the same second
        // target the same file.
        using (FileStream stream = File.Create(Directories.XML + "/error_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml"))
        {
            new XmlSerializer(typeof(GeneralErrorResponse)).Serialize(stream, this);
        }
    }
}

public class BasicResult
{
    public string funcCode;
    public string errorCode;
    public string message;
}

public static class WebExceptionExtensions
{
    public static GeneralErrorResponse GetWebErrorResponse(this WebException ex)
    {
        using (Stream stream = ex.Response.GetResponseStream())
        {
            // Expects the error body to be XML with the api-namespace root and a common-namespace
            // result element.
            return (GeneralErrorResponse)new XmlSerializer(typeof(GeneralErrorResponse)).Deserialize(stream);
        }
    }
}

public class NavClient
{
    public const string Api = "http://schemas.nav.gov.hu/OSA/3.0/api";
    public const string Common = "http://schemas.nav.gov.hu/NTCA/1.0/common";
    protected static readonly XNamespace api = Api;
    private static readonly XNamespace common = Common;

    protected readonly PostgresConnection pc;
    private readonly NavParameter parameter;
    private readonly Tulajdonos tulajdonos;

    public NavClient(PostgresConnection pc)
    {
        this.pc = pc;
        parameter = new NavParameter(pc);
        tulajdonos = new Tulajdonos(pc);
    }

    protected XElement Send(string operation, string invoiceHashes, params object[] content)
    {
        // 14 random bytes give 28 hex characters; dropping the first leaves 27, so with the RID
        // prefix every request id is 30 characters long.
        string requestId = "RID" + Convert.ToHexString(RandomNumberGenerator.GetBytes(14)).Substring(1);
        // The same instant is written to the header and fed into the signature, so the two always
        // agree.
        DateTime timestamp = DateTime.UtcNow;
        // The root name is the operation with its first letter capitalised plus Request, e.g.
        // tokenExchange becomes TokenExchangeRequest. The signature hashes request id, compact
        // timestamp, sign key and invoiceHashes concatenated. The password goes as an uppercase
        // hex SHA-512 of its UTF-8 bytes.
        XElement request = new XElement(api + (char.ToUpper(operation[0]) + operation.Substring(1) + "Request"),
            new XElement(common + "header",
                new XElement(common + "requestId", requestId),
                new XElement(common + "timestamp", timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")),
                new XElement(common + "requestVersion", "3.0"),
                new XElement(common + "headerVersion", "1.0")),
            new XElement(common + "user",
                new XElement(common + "login", parameter.Login),
                new XElement(common + "passwordHash", new XAttribute("cryptoType", "SHA-512"), Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(parameter.Password)))),
                new XElement(common + "taxNumber", tulajdonos.Adoszam),
                new XElement(common + "requestSignature", new XAttribute("cryptoType", "SHA3-512"), Sha3(requestId + timestamp.ToString("yyyyMMddHHmmss") + parameter.SignKey + invoiceHashes))),
            content);
        using (WebClient client = new WebClient())
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/xml";
            // The operation name is also the URL path segment, e.g. Url/manageInvoice.
            return XElement.Parse(client.UploadString(parameter.Url + "/" + operation, request.ToString()));
        }
    }

    protected string Token()
    {
        // Each call costs a separate tokenExchange round trip; the reply carries the token
        // base64-encoded and AES-encrypted.
        byte[] encodedToken = Convert.FromBase64String(Value(Send("tokenExchange", ""), "encodedExchangeToken"));
        using (Aes aes = Aes.Create())
        {
            // The UTF-8 bytes of the exchange key are the AES key, so the key must be 16, 24 or 32
            // bytes long or the setter throws.
            aes.Key = Encoding.UTF8.GetBytes(parameter.ExchangeKey);
            return Encoding.UTF8.GetString(aes.DecryptEcb(encodedToken, PaddingMode.PKCS7));
        }
    }

    protected static XElement Element(string name, params object[] content)
    {
        return new XElement(api + name, content);
    }

    protected static string Value(XElement element, string name)
    {
        // Searches all descendants in the api namespace and returns the first match; a reply
        // without that element throws.
        return element.Descendants(api + name).First().Value;
    }

    protected static string Sha3(string text)
    {
        // Returns uppercase hex, matching the format used for the password hash.
        return Convert.ToHexString(SHA3_512.HashData(Encoding.UTF8.GetBytes(text)));
    }
}

public class InvoiceManager : NavClient
{
    private readonly Action<string> log;

    public InvoiceManager(PostgresConnection pc, Action<string> log) : base(pc)
    {
        this.log = log;
    }

    public void SzamlakKuldese()
    {
        // Only invoices without a stored transaction id are sent, so an invoice whose id was saved
        // is not resubmitted on the next run.
        foreach (object[] szamla in pc.Query("select szamlaszam, xml from szamla where tranzakcio is null"))
        {
            // The invoice XML is base64-encoded, and the same string is both sent and hashed into
            // the signature with the CREATE prefix.
            string invoiceData = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)szamla[1]));
            // A single CREATE operation with index 1 goes per request, each with its own freshly
            // exchanged token.
            string tranzakcio = Value(Send("manageInvoice", Sha3("CREATE" + invoiceData),
                Element("exchangeToken", Token()),
                Element("invoiceOperations",
                    Element("compressedContent", "false"),
                    Element("invoiceOperation",
                        Element("index", 1),
                        Element("invoiceOperation", "CREATE"),
                        Element("invoiceData", invoiceData)))), "transactionId");
            // Storing the transaction id marks the invoice as sent and makes it eligible for
            // status polling.
            pc.Query("update szamla set tranzakcio = $1 where szamlaszam = $2", tranzakcio, szamla[0]);
            log(szamla[0] + " beküldve, tranzakció: " + tranzakcio);
        }
    }

    public void SzamlakAllapotanakLekerdezese()
    {
        // Polling stops once an invoice reaches DONE or ABORTED; a null status is treated as empty
        // by coalesce and keeps being polled.
        foreach (object[] szamla in pc.Query("select szamlaszam, tranzakcio from szamla where tranzakcio is not null and coalesce(allapot, '') not in ('DONE', 'ABORTED')"))
        {
            string allapot = Value(Send("queryTransactionStatus", "", Element("transactionId", szamla[1])), "invoiceStatus");
            pc.Query("update szamla set allapot = $1 where szamlaszam = $2", allapot, szamla[0]);
            log(szamla[0] + ": " + allapot);
        }
    }
}

public class QueryInvoiceManager : NavClient
{
    public QueryInvoiceManager(PostgresConnection pc) : base(pc)
    {
    }

    public void QueryInvoices()
    {
        // Only the first page of inbound digests is processed.
        foreach (XElement digest in Send("queryInvoiceDigest", "", Element("page", 1), Element("invoiceDirection", "INBOUND")).Descendants(api + "invoiceDigest"))
        {
            string invoiceNumber = Value(digest, "invoiceNumber");
            string supplierTaxNumber = Value(digest, "supplierTaxNumber");
            string invoiceData = Value(Send("queryInvoiceData", "", Element("invoiceNumberQuery", Element("invoiceNumber", invoiceNumber), Element("invoiceDirection", "INBOUND"), Element("supplierTaxNumber", supplierTaxNumber))), "invoiceData");
            // The base64 invoice data is decoded to UTF-8 text; on conflict do nothing skips
            // invoices already stored, so rerunning is harmless.
            pc.Query("insert into szallitoi_szamla values ($1, $2, $3) on conflict do nothing", supplierTaxNumber, invoiceNumber, Encoding.UTF8.GetString(Convert.FromBase64String(invoiceData)));
        }
    }
}

public class TaxPayerManager : NavClient
{
    private TaxPayerManager(PostgresConnection pc) : base(pc)
    {
    }

    public static void PartnerAdoszamokEllenorzese(PostgresConnection pc, Action<string> log)
    {
        // The constructor is private, so this static method is the only way to use the class, and
        // one instance serves all partners.
        TaxPayerManager manager = new TaxPayerManager(pc);
        foreach (object[] partner in pc.Query("select adoszam from partner"))
        {
            string adoszam = (string)partner[0];
            // Only the first eight characters of each stored tax number are sent, and validity
            // counts as true only when the reply text is exactly true.
            bool ervenyes = Value(manager.Send("queryTaxpayer", "", Element("taxNumber", adoszam.Substring(0, 8))), "taxpayerValidity") == "true";
            pc.Query("update partner set ervenyes = $1 where adoszam = $2", ervenyes, adoszam);
            log(adoszam + (ervenyes ? " érvényes adószám" : " érvénytelen adószám"));
        }
    }
}
