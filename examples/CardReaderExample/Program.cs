/*
 * Creates the Data folder first because the connection file is written inside it; an error text
 * from CreateConnectionFile is printed and ends the run, otherwise three connection strings read
 * back are printed.
 */
using System;
using System.IO;
using CardReader;

// Writes Data\Connection.cdt under the folder given on the command line, then reads it back.
class Program
{
    static void Main(string[] args)
    {
        // With no argument the current directory is used.
        string dir = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        Directory.CreateDirectory(Path.Combine(dir, "Data"));
        string file = dir + @"\Data\Connection.cdt";
        CConnection cnn = new CConnection(dir);
        string error = cnn.CreateConnectionFile(file, "localhost", "patrol", "secret", "Patrol");
        if (error.Length > 0)
        {
            Console.WriteLine(error);
            return;
        }
        Console.WriteLine(cnn.getConnection());
        Console.WriteLine(cnn.getShortConnectString(file));
        Console.WriteLine(cnn.GetSqlConnection());
    }
}
