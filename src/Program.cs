/*
 * Runs as a console service that opens a PostgreSQL connection, builds the owner object and the
 * XML directory with retries, and then repeats a batch of online invoice operations on a timer
 * while writing a heartbeat every 30 seconds. The static connection and owner fields are set in
 * Main and then read by every logging and batch method, so Main must run its setup first. The
 * batch only starts when the database reports no running communication. It then marks a start,
 * writes the log, sends customer invoices, queries their processing results, receives supplier
 * invoices and checks partner tax numbers. Each step catches its own exceptions, so a failing step
 * does not stop the later ones.
 */
using Soltetor.OnlineSzamla.Data.Base;
using Soltetor.OnlineSzamla.Data.V3;
using Soltetor.Utils;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace OnlineSzamla.Konzol.V3
{
    class Program
    {
        /// <summary>
        /// Shared by every method. When its constructor throws in Main, the program returns before
        /// anything else can use it.
        /// </summary>
        static PostgresConnection pc;
        /// <summary>
        /// Can still be null when both constructions in Main fail, and it is passed to the error
        /// logging in that state.
        /// </summary>
        static Tulajdonos tulajdonos;
        static InvoiceManager manager;

        static void LogInfo(string message)
        {
            MultiDebug.WriteInfo(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Sends the exception to four places: the debug log, the owner-linked error log, the
        /// database error log through the shared connection, and the console.
        /// </summary>
        static void LogException(Exception ex)
        {
            MultiDebug.WriteException(ex);
            Multiker.MultikerHibaNaplozas(tulajdonos, "program:38: " + ex.GetType().Name + " Message : " + ex.Message + " Detail: " + ex.StackTrace);
            Multiker.HibaNaplozas(pc, ex.GetType().Name + " Message : " + ex.Message);

            Console.WriteLine(ex.ToString());
        }

        /// <summary>
        /// Returns null when the error body cannot be read, after logging that failure, so callers
        /// must check for null before reading the result.
        /// </summary>
        static GeneralErrorResponse GetWebErrorResponse(WebException ex)
        {
            GeneralErrorResponse errorResponse = null;

            try
            {
                errorResponse = ex.GetWebErrorResponse();
            }
            catch (NullReferenceException nrex)
            {
                LogException(nrex);
            }
            catch (Exception ex2)
            {
                LogException(ex2);
            }

            return errorResponse;
        }

        /// <summary>
        /// Each call creates a new manager in the static field. A web error with a readable body is
        /// printed and also written to a file. Other errors are only logged, and nothing is
        /// rethrown, so the batch continues.
        /// </summary>
        static void Kuldes()
        {
            try
            {
                manager = new InvoiceManager(pc, LogInfo);
                manager.SzamlakKuldese();
                LogInfo("A számlák küldése megtörtént!");
            }
            catch (WebException webex)
            {
                GeneralErrorResponse errorResponse = GetWebErrorResponse(webex);

                if (errorResponse != null)
                {
                    Console.WriteLine(errorResponse.result.message);
                    errorResponse.LogErrorToFile();
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Handles errors like the sending step, except that a readable web error body is printed
        /// but not written to a file.
        /// </summary>
        static void Fogadas()
        {
            try
            {
                manager = new InvoiceManager(pc, LogInfo);
                manager.SzamlakAllapotanakLekerdezese();
                LogInfo("A számlák állapotának lekérdezése megtörtént!");
            }
            catch (WebException webex)
            {
                GeneralErrorResponse errorResponse = GetWebErrorResponse(webex);

                if (errorResponse != null)
                {
                    Console.WriteLine(errorResponse.result.message);
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        static void SzallitoiSzamlaFogadas()
        {
            try
            {
                // This local variable hides the static manager field, so that field keeps the
                // instance from the earlier steps.
                QueryInvoiceManager manager = new QueryInvoiceManager(pc);
                manager.QueryInvoices();
                Console.WriteLine("Ready");
            }
            catch (WebException webex)
            {
                GeneralErrorResponse errorResponse = GetWebErrorResponse(webex);

                if (errorResponse != null)
                {
                    Console.WriteLine(errorResponse.result.message);
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        static void MuveletekFuttatasa()
        {
            try
            {
                Directories.CreateXMLDirectory();
                // A non-zero result means a communication process is still marked as running. In
                // that case the whole batch is skipped and only a console message is written.
                if (Multiker.OnlineSzamlaKuldoProgramKommunikacioFolyamatban(pc) == 0)
                {
                    // The start marker is set before any step runs, so it is recorded even when
                    // later steps fail.
                    Multiker.OnlineSzamlaKuldoProgramKommunikacioKezdetJelzo(pc);
                    Console.WriteLine("Multiker naplózás indul!");
                    Multiker.MultikerNaplozas(pc, tulajdonos);
                    Console.WriteLine("Vevői számlák küldése indul!");
                    Kuldes();
                    Console.WriteLine("Beküldött számlák feldolgozásieremény lekérése indul!");
                    Fogadas();
                    Console.WriteLine("Szállítói számlák fogadása indul!");
                    SzallitoiSzamlaFogadas();
                    Console.WriteLine("Partner adószámok ellenőrzése indul!");
                    TaxPayerManager.PartnerAdoszamokEllenorzese(pc, LogInfo);
                }
                else
                {
                    Console.WriteLine("Az indítás nem lehetséges! (nem régen indult egy kommunikációs folyamat)");
                }

            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        static void Main(string[] args)
        {
            try
            {
                pc = new PostgresConnection();
                MultiDebug.Init(pc.Database);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                MultiDebug.WriteException(ex);
                Multiker.MultikerHibaNaplozas(tulajdonos, "program:164: " + ex.GetType().Name + " Message : " + ex.Message + " Detail: " + ex.StackTrace);
                Multiker.HibaNaplozas(pc, ex.GetType().Name + " Message : " + ex.Message);
                return;
            }
            // Assigned once here so that later logging in the retry loop has an owner even if the
            // constructor inside the loop throws; a failure here is left to the loop.
            try
            {
                tulajdonos = new Tulajdonos(pc);
            }
            catch (Exception)
            {
            }

            bool sikeresKapcsolodas = false;
            // Counts attempts from 1. Each socket failure adds one and waits 10 seconds while the
            // count is at most 5, so after the fifth failure the count is 6 and the program ends.
            // That is five attempts with four waits.
            int kapcsolodasiProbalkozas = 1;

            do
            {
                try
                {
                    //log info
                    MultiDebug.WriteInfo(string.Format("Kapcsolódási kísérlet a szerverhez, {0}.", kapcsolodasiProbalkozas));

                    // actions
                    tulajdonos = new Tulajdonos(pc);
                    Directories.CreateXMLDirectory();

                    sikeresKapcsolodas = true;
                }
                catch (SocketException socketEx)
                {
                    MultiDebug.WriteException(socketEx);
                    Multiker.MultikerHibaNaplozas(tulajdonos, "program:191: " + socketEx.GetType().Name + " Message : " + socketEx.Message + " Detail: " + socketEx.StackTrace);
                    Multiker.HibaNaplozas(pc, socketEx.GetType().Name + " Message : " + socketEx.Message);
                    kapcsolodasiProbalkozas++;
                    
                    if (kapcsolodasiProbalkozas <= 5)
                    {
                        Thread.Sleep(10000);
                    }
                    else
                    {
                        MultiDebug.WriteError("A program végzetes kapcsolódási hiba miatt leáll.");
                        return;
                    }

                    
                }
                catch (Exception ex)
                {
                    // Any error that is not a socket error ends the program at once, without a
                    // retry.
                    MultiDebug.WriteException(ex);
                    Multiker.MultikerHibaNaplozas(tulajdonos, "program:213: " + ex.GetType().Name + " Message : " + ex.Message + " Detail: " + ex.StackTrace);
                    Multiker.HibaNaplozas(pc, ex.GetType().Name + " Message : " + ex.Message);
                    return;
                }
            } while (!sikeresKapcsolodas);

            MultiDebug.WriteInfo("A program elindult");

            Console.WriteLine("A program elindult");

            // Read once at startup, so a change to the repeat interval takes effect only after a
            // restart.
            NavParameter nav = new NavParameter(pc);

            MuveletekFuttatasa();
            // Adds up the milliseconds slept since the last batch. With a RepeatTimer of 120 the
            // threshold is 120000, reached after four 30-second sleeps. With 45 the threshold is
            // 45000, first reached at 60000, so the interval rounds up to whole 30-second steps. A
            // value of zero or less reruns the batch on every cycle.
            int i = 0;
            while (true)
            {
                try
                {
                    Console.WriteLine("Jelenlét jelző futtatása...");
                    // The heartbeat runs every cycle. A failure is logged and the loop goes on,
                    // because this loop never exits.
                    Multiker.OnlineSzamlaKuldoProgramMukodesJelzo(pc);
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }

                Thread.Sleep(30000);

                i += 30000;

                if (i >= nav.RepeatTimer * 1000)
                {
                    MuveletekFuttatasa();
                    i = 0;
                }
            }
        }
    }
}
