/*
 * Runs queries and stored procedures against the production storage database over one OLE DB
 * connection per instance. The constructor opens that connection and close() ends it, so every
 * other method must be called between the two. The three generate methods share one pattern: add
 * the parameters in the order the procedure expects, execute, read the output values back, then
 * turn result code 0 or 1 into true or false and known negative codes into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.OleDb;

namespace Db2_Interface
{
    public class ProductionStorage
    {
        /// <summary>
        /// Opened in the constructor and shared by all methods; only close() closes it.
        /// </summary>
        private OleDbConnection connection_;

        /// <summary>
        /// Shared by all instances; each instance opens its own connection with it.
        /// </summary>
        static string connectionString_ = "Provider=IBMDA400;" +
                                          "Data Source=as400.example;User ID=<user>;Password=<password>;" +
                                          "Force Translate=37";
        

        public ProductionStorage()
        {
            connection_ = new OleDbConnection(connectionString_);
            // Open throws if the database cannot be reached, so a failed construction leaves no
            // instance that would need closing.
            connection_.Open();
        }

        public void close()
        {
            connection_.Close();
        }

        public List<string> getPons()
        {
            string queryString = "SELECT Pon FROM Pons";

            var command = new OleDbCommand(queryString, connection_)
            {
                CommandType = CommandType.Text
            };
            // Reads every row; an empty table gives an empty list.
            OleDbDataReader reader = command.ExecuteReader();
        
            List<string> result = new List<string>();
            while (reader.Read())
            {
                result.Add(reader.GetString(0));
            }
            reader.Close();

            return result;
        }

        public void insertPon(string pon, int sequentialNrMin, int sequentialNrMax)
        {
            // OLE DB binds the ? placeholders by position, not by parameter name, so the order of
            // Parameters must match the column list.
            string insertString = "INSERT INTO Pons(Pon, SequentialNrMin, SequentialNrMax) VALUES(?, ?, ?)";
            var command = new OleDbCommand(insertString, connection_)
            {
                CommandType = CommandType.Text,
                Parameters =
                {
                    new OleDbParameter("@pon", pon),
                    new OleDbParameter("@sequentialNrMin", sequentialNrMin),
                    new OleDbParameter("@sequentialNrMax", sequentialNrMax)
                }
            };

            int affectedRows = command.ExecuteNonQuery();
            // A single-row INSERT should report 1 affected row; any other count is turned into an
            // exception.
            if (affectedRows != 1)
            {
                throw (new System.Exception("OleDbCommand INSERT INTO Pons returned " + affectedRows + " affected rows"));
            }
        }

        /// <summary>
        /// Reads the PON, sequence number and MAC stored for one serial, using only the first
        /// matching row.
        /// </summary>
        public void getSysafenSnrAndMac(string jalrovikSnr, out string pon, out int sequentialNr, out UInt64 mac)
        {
            string queryString = "SELECT Pons.Pon, Products.SequentialNr, Products.Mac FROM Products INNER JOIN Pons ON Products.PonId = Pons.PonId WHERE JalrovikSnr=?";
            OleDbParameter jalrovikSnrParam = new OleDbParameter("@jalrovikSnr", OleDbType.BigInt);
            // Convert.ToUInt64 throws FormatException on non-digit input and OverflowException on
            // values above UInt64.MaxValue, before any query is sent.
            jalrovikSnrParam.Value = System.Convert.ToUInt64(jalrovikSnr);
            var command = new OleDbCommand(queryString, connection_)
            {
                CommandType = CommandType.Text
            };
            command.Parameters.Add(jalrovikSnrParam);
            using (OleDbDataReader reader = command.ExecuteReader())
            {
                // Checking HasRows first separates a missing serial from a read failure, so each
                // gets its own message.
                if (!reader.HasRows)
                {
                    throw (new System.Exception("Db2Interface::getSysafenSnr: jalrovikSnr " + jalrovikSnr + " not found in SYSAFEN db"));
                }

                if (!reader.Read())
                {
                    throw (new System.Exception("Db2Interface::getSysafenSnr: jalrovikSnr " + jalrovikSnr + " can't be read from SYSAFEN db"));
                }

                pon = reader.GetString(0);
                sequentialNr = reader.GetInt32(1);
                // The column is a signed 64-bit integer, and the cast keeps the bit pattern; for
                // example, -1 becomes 18446744073709551615.
                mac = (UInt64)reader.GetInt64(2);
            }
        }

        /// <summary>
        /// Calls the generateSequentialNr procedure, which may replace pon with the PON already
        /// stored for the serial. DbOperations compares the returned pon with its own to detect
        /// this.
        /// </summary>
        public bool generateSequentialNr(string jalrovikSnr, ref string pon, out int sequentialNr)
        {
            UInt64 inJalrovikSnr = System.Convert.ToUInt64(jalrovikSnr); 
            OleDbCommand cmd = new OleDbCommand("generateSequentialNr", connection_);
            cmd.CommandType = CommandType.StoredProcedure; 
            OleDbParameter inJalrovikSnrParam = new OleDbParameter("@inJalrovikSnr", OleDbType.BigInt);
            inJalrovikSnrParam.Value = inJalrovikSnr;
            OleDbParameter inoutPonParam = new OleDbParameter("@inoutPon", OleDbType.VarChar, 10);
            inoutPonParam.Direction = ParameterDirection.InputOutput;
            inoutPonParam.Value = pon;
            OleDbParameter outSequentialNrParam = new OleDbParameter("@outSequentialNr", OleDbType.Integer);
            outSequentialNrParam.Direction = ParameterDirection.Output;
            OleDbParameter outResultCodeParam = new OleDbParameter("@outResultCode", OleDbType.Integer);
            outResultCodeParam.Direction = ParameterDirection.Output;
            // The procedure call binds parameters by position, so this order has to match the
            // procedure's signature.
            cmd.Parameters.Add(inJalrovikSnrParam);
            cmd.Parameters.Add(inoutPonParam);
            cmd.Parameters.Add(outSequentialNrParam);
            cmd.Parameters.Add(outResultCodeParam);
            cmd.ExecuteNonQuery();

            // Output values are available only after ExecuteNonQuery. These casts throw
            // InvalidCastException if the procedure leaves a value as DBNull.
            pon = (string)inoutPonParam.Value;
            sequentialNr = (int)outSequentialNrParam.Value;
            int resultCode = (int)outResultCodeParam.Value;

            // Codes 0 and 1 are both normal returns and differ only in the bool that is returned.
            if (resultCode == 0)
            {
                return true;
            }
            else if (resultCode == 1)
            {
                return false;
            }
            else if (sequentialNr == -1)
            {
                throw new Exception("PON not recognized in Pons table");
            }
            else if (sequentialNr == -2)
            {
                throw new Exception("We are all out of sequential numbers");
            }
            throw new Exception("Unexpected result code " + resultCode);
        }

        /// <summary>
        /// Works like generateSequentialNr, but the procedure also hands out a MAC address, and
        /// code -3 means no MAC address is left.
        /// </summary>
        public bool generateSequentialNrAndMac(string jalrovikSnr, ref string pon, out int sequentialNr, out UInt64 mac)
        {
            UInt64 inJalrovikSnr = System.Convert.ToUInt64(jalrovikSnr);
            OleDbCommand cmd = new OleDbCommand("generateSequentialNrAndMac", connection_);
            cmd.CommandType = CommandType.StoredProcedure;

            OleDbParameter inJalrovikSnrParam = new OleDbParameter("@inJalrovikSnr", OleDbType.BigInt);
            inJalrovikSnrParam.Value = inJalrovikSnr;
            OleDbParameter inoutPonParam = new OleDbParameter("@inoutPon", OleDbType.VarChar, 10);
            inoutPonParam.Direction = ParameterDirection.InputOutput;
            inoutPonParam.Value = pon;
            OleDbParameter outSequentialNrParam = new OleDbParameter("@outSequentialNr", OleDbType.Integer);
            outSequentialNrParam.Direction = ParameterDirection.Output;
            OleDbParameter outMacParam = new OleDbParameter("@outMac", OleDbType.BigInt);
            outMacParam.Direction = ParameterDirection.Output;
            OleDbParameter outResultCodeParam = new OleDbParameter("@outResultCode", OleDbType.Integer);
            outResultCodeParam.Direction = ParameterDirection.Output;

            cmd.Parameters.Add(inJalrovikSnrParam);
            cmd.Parameters.Add(inoutPonParam);
            cmd.Parameters.Add(outSequentialNrParam);
            cmd.Parameters.Add(outMacParam);
            cmd.Parameters.Add(outResultCodeParam);
            cmd.ExecuteNonQuery();

            pon = (string)inoutPonParam.Value;
            sequentialNr = (int)outSequentialNrParam.Value;
            // The MAC comes back as a signed BigInt and is reinterpreted as unsigned, the same way
            // as in getSysafenSnrAndMac.
            mac = (UInt64)(Int64)outMacParam.Value;
            int resultCode = (int)outResultCodeParam.Value;

            if (resultCode == 0)
            {
                return true;
            }
            else if (resultCode == 1)
            {
                return false;
            }
            else if (resultCode == -1)
            {
                throw new Exception("PON not recognized in Pons table");
            }
            else if (resultCode == -2)
            {
                throw new Exception("We are all out of sequential numbers");
            }
            else if (resultCode == -3)
            {
                throw new Exception("We are all out of MAC addresses");
            }
            throw new Exception("Unexpected result code " + resultCode);
        }

        /// <summary>
        /// Passes the caller's MAC into the procedure as an in/out parameter and writes back what
        /// the procedure returns, together with pon and the sequence number.
        /// </summary>
        public bool generateSequentialNrAndInsertMac(string jalrovikSnr, ref string pon, out int sequentialNr, ref UInt64 mac)
        {
            UInt64 inJalrovikSnr = System.Convert.ToUInt64(jalrovikSnr);
            OleDbCommand cmd = new OleDbCommand("generateSequentialNrAndMac", connection_);
            cmd.CommandType = CommandType.StoredProcedure;

            OleDbParameter inJalrovikSnrParam = new OleDbParameter("@inJalrovikSnr", OleDbType.BigInt);
            inJalrovikSnrParam.Value = inJalrovikSnr;
            OleDbParameter inoutPonParam = new OleDbParameter("@inoutPon", OleDbType.VarChar, 10);
            inoutPonParam.Direction = ParameterDirection.InputOutput;
            inoutPonParam.Value = pon;
            OleDbParameter outSequentialNrParam = new OleDbParameter("@outSequentialNr", OleDbType.Integer);
            outSequentialNrParam.Direction = ParameterDirection.Output;
            OleDbParameter inoutMacParam = new OleDbParameter("@inoutMac", OleDbType.BigInt);
            inoutMacParam.Direction = ParameterDirection.InputOutput;
            // The unsigned MAC is reinterpreted as signed for the BigInt parameter. Values above
            // Int64.MaxValue become negative here and turn back into the original value after the
            // reverse cast below.
            inoutMacParam.Value = (Int64)mac;
            OleDbParameter outResultCodeParam = new OleDbParameter("@outResultCode", OleDbType.Integer);
            outResultCodeParam.Direction = ParameterDirection.Output;

            cmd.Parameters.Add(inJalrovikSnrParam);
            cmd.Parameters.Add(inoutPonParam);
            cmd.Parameters.Add(outSequentialNrParam);
            cmd.Parameters.Add(inoutMacParam);
            cmd.Parameters.Add(outResultCodeParam);
            cmd.ExecuteNonQuery();

            pon = (string)inoutPonParam.Value;
            sequentialNr = (int)outSequentialNrParam.Value;
            mac = (UInt64)(Int64)inoutMacParam.Value;
            int resultCode = (int)outResultCodeParam.Value;

            // Uses the same code mapping as generateSequentialNrAndMac except for -3, which falls
            // through to the unexpected-code exception.
            if (resultCode == 0)
            {
                return true;
            }
            else if (resultCode == 1)
            {
                return false;
            }
            else if (resultCode == -1)
            {
                throw new Exception("PON not recognized in Pons table");
            }
            else if (resultCode == -2)
            {
                throw new Exception("We are all out of sequential numbers");
            }
            throw new Exception("Unexpected result code " + resultCode);
        }
    }
}
