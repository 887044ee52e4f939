/*
 * Reads the owner's tax number, makes sure the XML output folder exists, and writes log rows and
 * program-state timestamps to the database. Each database step uses a PostgresConnection passed in
 * by the caller. Log rows carry the tax number that Tulajdonos loads once. The program_allapot
 * timestamps let a run detect communication that began within the last minute.
 */
using Soltetor.Utils;
using System;
using System.IO;

namespace Soltetor.OnlineSzamla.Data.Base;

public class Tulajdonos
{
    public PostgresConnection Pc { get; }
    public string Adoszam { get; }

    public Tulajdonos(PostgresConnection pc)
    {
        Pc = pc;
        // Takes the first column of the first returned row, so the tulajdonos table must hold at
        // least one row.
        Adoszam = (string)pc.Query("select adoszam from tulajdonos")[0][0];
    }
}

public static class Directories
{
    public const string XML = "XML";

    public static void CreateXMLDirectory()
    {
        Directory.CreateDirectory(XML);
    }
}

public static class Multiker
{
    public static void HibaNaplozas(PostgresConnection pc, string uzenet)
    {
        Naplozas(pc, null, uzenet);
    }

    public static void MultikerHibaNaplozas(Tulajdonos tulajdonos, string uzenet)
    {
        if (tulajdonos != null)
        {
            Naplozas(tulajdonos.Pc, tulajdonos.Adoszam, uzenet);
        }
    }

    public static void MultikerNaplozas(PostgresConnection pc, Tulajdonos tulajdonos)
    {
        Naplozas(pc, tulajdonos.Adoszam, "Online számla kommunikáció indul");
    }

    public static long OnlineSzamlaKuldoProgramKommunikacioFolyamatban(PostgresConnection pc)
    {
        // count(*) comes back as a 64-bit value, hence the cast to long; a nonzero result means a
        // communication start was stamped less than a minute ago.
        return (long)pc.Query("select count(*) from program_allapot where kommunikacio_kezdet > now() - interval '1 minute'")[0][0];
    }

    public static void OnlineSzamlaKuldoProgramKommunikacioKezdetJelzo(PostgresConnection pc)
    {
        pc.Query("update program_allapot set kommunikacio_kezdet = now()");
    }

    public static void OnlineSzamlaKuldoProgramMukodesJelzo(PostgresConnection pc)
    {
        pc.Query("update program_allapot set mukodes = now()");
    }

    private static void Naplozas(PostgresConnection pc, string adoszam, string uzenet)
    {
        try
        {
            pc.Query("insert into naplo (adoszam, uzenet) values ($1, $2)", adoszam, uzenet);
        }
        catch (Exception ex)
        {
            // A failed database insert goes to the file log instead of reaching the caller, so
            // logging never interrupts the calling flow.
            MultiDebug.WriteException(ex);
        }
    }
}
