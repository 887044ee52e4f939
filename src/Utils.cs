/*
 * Provides the database access used throughout the program and a plain-text file log.
 * PostgresConnection runs each SQL statement with positional parameters and returns every row
 * fully read into memory as object arrays. MultiDebug appends timestamped, level-tagged lines to a
 * file whose name can be switched to the database name through Init.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace Soltetor.Utils;

public class PostgresConnection
{
    /// <summary>
    /// The connection string is read from the ONLINESZAMLA_DB environment variable, and this one
    /// data source serves every query of the instance.
    /// </summary>
    private readonly NpgsqlDataSource dataSource = NpgsqlDataSource.Create(Environment.GetEnvironmentVariable("ONLINESZAMLA_DB"));

    public string Database { get; }

    public PostgresConnection()
    {
        Database = new NpgsqlConnectionStringBuilder(dataSource.ConnectionString).Database;
        // A trivial query makes a bad connection string or an unreachable server fail in the
        // constructor rather than at first use.
        Query("select 1");
    }

    public List<object[]> Query(string sql, params object[] args)
    {
        List<object[]> rows = new List<object[]>();
        try
        {
            using (NpgsqlCommand command = dataSource.CreateCommand(sql))
            {
                foreach (object arg in args)
                {
                    // Arguments bind in order to $1, $2 and so on; a null argument is sent as
                    // database NULL.
                    command.Parameters.AddWithValue(arg ?? DBNull.Value);
                }
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
        }
        catch (NpgsqlException ex) when (ex.InnerException is SocketException)
        {
            // A socket-level failure is rethrown as the bare SocketException, so callers can tell
            // network loss apart from SQL errors.
            throw ex.InnerException;
        }
        return rows;
    }
}

public static class MultiDebug
{
    private static string logFile = "OnlineSzamla.log";

    public static void Init(string database)
    {
        // Called before logging starts; afterwards lines go to the database name plus .log,
        // relative to the working directory.
        logFile = database + ".log";
    }

    public static void WriteInfo(string message)
    {
        Write("INFO", message);
    }

    public static void WriteError(string message)
    {
        Write("ERROR", message);
    }

    public static void WriteException(Exception ex)
    {
        Write("EXCEPTION", ex.GetType().Name + ": " + ex.Message);
    }

    private static void Write(string level, string message)
    {
        File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + message + Environment.NewLine);
    }
}
