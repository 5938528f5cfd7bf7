/*
 * Drives the stock-check setup from the command line. Arguments "server <address> <user>
 * <password>" store the connection details through baseCls.WriterValue and stop; every other run
 * reads them back from the "server" section. With no arguments it connects to UFSystem and prints
 * the account sets and then the modules. With "install <database>" or "remove <database>" it
 * points baseCls.Connstring at that database and creates or drops the function and then the
 * trigger. It then prints back_value and whether the table, function and trigger exist.
 */
using System;
using System.Data;
using YC_MAV_stock.controller;

namespace YC_MAV_stock.Example
{
    /// <summary>
    /// Runs the library's jobs from the command line, as its program does: saves the server in
    /// ServiceConfig.ini, lists account sets and modules, and installs or removes the stock check.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The setup branch needs exactly four arguments and returns before any connection is
            // made, so nothing is checked against a server.
            if (args.Length == 4 && args[0] == "server")
            {
                baseCls.WriterValue("server", args[1]);
                baseCls.WriterValue("user", args[2]);
                baseCls.WriterValue("password", args[3]);
                return;
            }
            string server = baseCls.ReadValue("server", "server");
            string user = baseCls.ReadValue("server", "user");
            string password = baseCls.ReadValue("server", "password");
            if (args.Length == 0)
            {
                baseCls.Sys_Connstring = string.Format(baseCls.mod_Connstring, server, user, password, "UFSystem");
                DataTable accounts = UFSystemDao.GetUFDataName(out string msg);
                // An error message does not stop the listing: the loop below still runs over
                // whatever table came back.
                if (msg != "")
                {
                    Console.WriteLine(msg);
                }
                foreach (DataRow row in accounts.Rows)
                {
                    Console.WriteLine("{0}\t{1}\t{2}\t{3}", row["cAcc_Id"], row["cAcc_Name"], row["cDatabase"], row["iBeginYear"]);
                }
                foreach (DataRow row in UFSystemDao.GetUAsubsysbase().Rows)
                {
                    Console.WriteLine("{0}\t{1}", row["cSub_Id"], row["cSub_Name"]);
                }
                return;
            }
            if (args.Length != 2 || (args[0] != "install" && args[0] != "remove"))
            {
                Console.WriteLine("usage: YC_MAV_stock.Example.exe [server <address> <user> <password> | install <database> | remove <database>]");
                return;
            }
            // mod_Connstring takes server, user, password and database in that order; here the
            // database is the second argument, while the listing above uses UFSystem.
            baseCls.Connstring = string.Format(baseCls.mod_Connstring, server, user, password, args[1]);
            if (args[0] == "install")
            {
                UFDataDao.Create_UJ_CurrentStockSelect_fun();
                UFDataDao.Create_YC_ST_MAV_stock();
            }
            else
            {
                UFDataDao.Drop_UJ_CurrentStockSelect_fun();
                UFDataDao.Drop_YC_ST_MAV_stock();
            }
            Console.WriteLine("back_value: " + UFDataDao.back_value);
            Console.WriteLine("MaterialAppVouchs: " + UFDataDao.Table_isHave("MaterialAppVouchs"));
            Console.WriteLine("UJ_CurrentStockSelect_fun: " + UFDataDao.Function_isHave("UJ_CurrentStockSelect_fun"));
            Console.WriteLine("YC_ST_MAV_stock: " + UFDataDao.Trigger_isHave("YC_ST_MAV_stock"));
        }
    }
}
