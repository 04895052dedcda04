/*
 * Assigns a sequential number to a serial in the production storage database, then makes sure the
 * resulting Velbeza serial is also linked in the JALROVIK service. If that link is missing, it
 * writes an import file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Db2_Interface
{
    public static class DbOperations
    {

        public static bool generateSequentialNr(string jalrovikSnr, ref string pon, out int sequentialNr)
        {
            string storedPon = pon;
            ProductionStorage DB = new ProductionStorage();
            bool res = DB.generateSequentialNr(jalrovikSnr, ref storedPon, out sequentialNr);
            DB.close();

            // A different PON coming back means the serial was already stored under that PON.
            if (storedPon != pon)
            {
                throw (new System.IO.IOException("Product (Isnr " + jalrovikSnr 
                                                   + " is already in production storage db under PON " 
                                                   + storedPon));
            }

            // check if SYSAFEN_SN to JALROVIK_SN assignment made it into PRODUCT IN
            List<string> velbezaSnrs, macs, jalrovikSnrs;
            Db2Interface interface1 = new Db2Interface();
            interface1.getSlaveIsnrByMasterIsnr(jalrovikSnr, out velbezaSnrs, out macs, out jalrovikSnrs);
            // PON 123-4567-8 with number 42 gives 123-4567-8-000042. The import file is then
            // written without waiting for pickup.
            string newSysafenSnr = pon + '-' + sequentialNr.ToString("D6");
            if (!velbezaSnrs.Contains(newSysafenSnr))
            {
                interface1.writeDataToJalrovikDb(jalrovikSnr, newSysafenSnr);
            }
            
            return res;
        }
    }
}
