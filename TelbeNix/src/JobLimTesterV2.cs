/*
 * Runs an operator-started test of one LIM placed in a tester. showGui builds the input form and
 * binds execute and cleanUp to a Start button and F5. execute reads every limit and enable flag
 * from the configuration, connects through Bta, writes the tester's limit registers, powers the
 * LIM and then runs each enabled step in a fixed order. Most steps write a command code to
 * register 51, poll register 0x0034 until it reads 1, read a result from 0x0100, 0x0101 or 0x001E,
 * and compare it with Check. Measurements are kept in locals outside the try, so the finally block
 * can append one PASS, FAIL or CANCELED row to a statistics CSV once its path is known.
 */
using System;
using System.Diagnostics;
using JalveTia;
using static JalveTia.Extras;
using NorneRex;
using System.IO;

namespace TelbeNix {

    /// <summary>
    /// Holds no state of its own. Everything a run needs lives in locals of execute, in the
    /// configuration read through Config, and in the BatchWorkerWindow passed to each method.
    /// </summary>
    internal static class JobLimTesterV2 {

        /// <summary>
        /// Builds the operator form for this job. The serial number box is bound to
        /// Key.IluTestSerialNumberInt, the same key execute reads and the finally block increments,
        /// so after a PASS or FAIL the box already holds the next number.
        /// </summary>
        internal static void showGui( BatchWorkerWindow bww ) {

            // Under an attached debugger the box is prefilled with 26; otherwise no default is
            // given and the operator must type one.
            Gui.addTextBox( bww, Key.IluTestSerialNumberInt, "LIM sequential number",
                Debugger.IsAttached ? "26" : null
            );

            Gui.addLabel( bww, "- Select the right UART port above" );
            Gui.addLabel( bww, "- Place LIM" );
            Gui.addLabel( bww, "- Close cover to ensure eye safety!" );
            Gui.addLabel( bww, "- Enter sequential number" );
            Gui.addLabel( bww, "- Press start" );

            // The Start button and the F5 key both run execute. cleanUp is registered next to it
            // as the job's clean-up handler and is what powers the LIM down.
            Gui.addExecutor( bww, "Start", System.Windows.Input.Key.F5, execute, cleanUp );
        }

        /// <summary>
        /// Runs one full test. An exception from any step ends the run at that point and skips
        /// every later step. A step that is disabled or never reached leaves its measurement
        /// variable at 0, and that 0 is what lands in the CSV row.
        /// </summary>
        private static void execute( BatchWorkerWindow bww ) {
            
            // Together these two flags pick the CSV outcome. Aborted is checked first, then
            // completed, and anything else is written as FAIL.
            bool testAborted = false;
            bool testCompleted = false;

            ulong currentInital = 0;
            ulong voltageInital = 0;
            ulong photodiodeInital = 0;

            ulong currentNoModulation = 0;
            ulong voltageNoModulation = 0;
            ulong photodiodeNoModulation = 0;

            ulong currentDefault = 0;
            ulong voltageDefault = 0; 

            // Holds the old-tester power scaled by 1000 and truncated; it fills the CurrentOld
            // column of the CSV.
            ulong oldPower = 0;
            ulong Tdifference = 0, photodiodeSegAll = 0;
            ulong photodiodeSeg1 = 0, photodiodeSeg2 = 0;
            ulong photodiodePENoff = 0, photodiodeLaserPower = 0;
            ulong continuousModulationTimeout = 0, fanOnTime = 0;
            // Filled only after jobStart returns. Together they form the CSV id column: a Fg value
            // ABC with number 26 gives ABC-000026.
            string sequentialNumber = "";
            int tempSeqNum = 0;

            // Stays empty until the path is built, and the finally block writes nothing while it
            // is empty. A failure in the first configuration read or in jobStart therefore leaves
            // no CSV row.
            string csvPath = "";

            // Captured once at the start. It supplies the row's date and time columns and the
            // elapsed seconds in the success message.
            DateTime Date = DateTime.Now;

            try {
                // ----------"Config section"----------
                //General Config
                ushort deviceType = Config.getInput<ushort>( bww, Key.IluTestDeviceType );

                // jobStart receives the Fg string, the serial number and the range 1 to 999999;
                // that six-digit range matches the D6 padding used for the CSV id.
                Executor.jobStart( bww,
                    Config.s( Key.Fg, bww ), 
                    Config.i( Key.IluTestSerialNumberInt, bww ),
                    "Lim-Tester", 1, 999999
                    );
                // Built by plain concatenation, so the file sits next to the result directory
                // rather than inside it. A resultDirectory of results/job with TesterRev R2 gives
                // results/job_R2_statistics.csv. Runs that produce the same path append to the
                // same file.
                csvPath = bww.resultDirectory + "_" + Config.s(Key.TesterRev, bww) + "_statistics.csv";
                tempSeqNum = Config.i(Key.IluTestSerialNumberInt, bww );
                sequentialNumber = Config.s( Key.Fg, bww );

                // DUT Communition Config
                Log.beginAction( bww, "Parse inputs" );
                // Must hold at least four characters, otherwise Substring throws
                // ArgumentOutOfRangeException. The firmware-file step uses characters 0-1 and 2-3,
                // and the version check compares characters 2-3 with the digits read from the LIM.
                string firmwareVersion = Config.getInput<string>( bww, Key.IluTestFirmwareFileName );
                // Compared with the low nibble of the firmware-version word, so only values 0 to
                // 15 can ever match.
                ushort segments = Config.getInput<ushort>( bww, Key.IluTestSegmentAmount ); 

                //Continuous modulation timeout
                ushort minContinuousModulationTimeout = Config.getInput<ushort>( bww, Key.IluTestMinContinuousModulationTimeout );
                ushort maxContinuousModulationTimeout = Config.getInput<ushort>( bww, Key.IluTestMaxContinuousModulationTimeout );

                //Tester configuration
                ushort maxCurrentLimit = Config.getInput<ushort>( bww, Key.IluTestMaxCurrentLimit );
                ushort maxVoltageLimit = Config.getInput<ushort>( bww, Key.IluTestMaxVoltageLimit );
                ushort continuousModulationOnTime = Config.getInput<ushort>( bww, Key.IluTestContinuousModulationOnTime );
                ushort continuousModulationOffTime = Config.getInput<ushort>( bww, Key.IluTestContinuousModulationOffTime );
                ushort minInitVoltage = Config.getInput<ushort>( bww, Key.IluTestMinInitVoltage );
                ushort maxInitVoltage = Config.getInput<ushort>( bww, Key.IluTestMaxInitVoltage );
                ushort minInitCurrent = Config.getInput<ushort>( bww, Key.IluTestMinInitCurrent );
                ushort minNoModVoltage = Config.getInput<ushort>( bww, Key.IluTestMinNoModVoltage );
                ushort maxNoModVoltage = Config.getInput<ushort>( bww, Key.IluTestMaxNoModVoltage );
                ushort minNoModCurrent = Config.getInput<ushort>( bww, Key.IluTestMinNoModCurrent );
                ushort maxNoModCurrent = Config.getInput<ushort>( bww, Key.IluTestMaxNoModCurrent );

                //Initial Power Config
                ushort maxPhotodiodePoff = Config.getInput<ushort>( bww, Key.IluTestMaxPhotodiodePoff );
                // Bound the current read in both the initial and the off-state power check.
                ushort minCurrentPoff = Config.getInput<ushort>( bww, Key.IluTestMinCurrentPoff );
                ushort maxCurrentPoff = Config.getInput<ushort>( bww, Key.IluTestMaxCurrentPoff );

                //Current Modulation			
                ushort minCurrentPon = Config.getInput<ushort>( bww, Key.IluTestMinCurrentPon );
                ushort maxCurrentPon = Config.getInput<ushort>( bww, Key.IluTestMaxCurrentPon );
                // Apply to every voltage read in the initial, off-state and default power checks,
                // not only to the modulation steps this group is named after.
                ushort minVoltage = Config.getInput<ushort>( bww, Key.IluTestMinVoltage );
                ushort maxVoltage = Config.getInput<ushort>( bww, Key.IluTestMaxVoltage );

                ushort minPhotodiodeSeg = Config.getInput<ushort>( bww, Key.IluTestMinPhotodiodeSeg );
                ushort maxPhotodiodeSeg = Config.getInput<ushort>( bww, Key.IluTestMaxPhotodiodeSeg );
                ushort minPhotodiodeAll = Config.getInput<ushort>( bww, Key.IluTestMinPhotodiodeAll );
                ushort maxPhotodiodeAll = Config.getInput<ushort>( bww, Key.IluTestMaxPhotodiodeAll );
                ushort minPhotodiodeLaserPower = Config.getInput<ushort>( bww, Key.IluTestMinPhotodiodeLaserPower );
                ushort maxPhotodiodeLaserPower = Config.getInput<ushort>( bww, Key.IluTestMaxPhotodiodeLaserPower );
                // reducedLaserPower is sent only in the laser-power step. laserPower is sent only
                // in the step reserved for one device type.
                ushort reducedLaserPower = Config.getInput<ushort>( bww, Key.IluTestSetReducedLaserPower );
                ushort laserPower = Config.getInput<ushort>( bww, Key.IluTestSetLaserPower );

                //Safety
                ushort maxTemperatureDifference = Config.getInput<ushort>( bww, Key.IluTestMaxTemperatureDifference );
                ushort minFanOnTime = Config.getInput<ushort>( bww, Key.IluTestMinFanOnTime );
                ushort maxFanOnTime = Config.getInput<ushort>( bww, Key.IluTestMaxFanOnTime );
                // The exact value the LIM status word must equal.
                ushort statusRegister = Config.getInput<ushort>( bww, Key.IluTestStatusRegister );

                //Test configuration
                bool doInitialPowerCheck = Config.getInput<bool>( bww, Key.IluTestDoInitialPowerCheck );
                bool changeFirmwareFile = Config.getInput<bool>( bww, Key.IluTestChangeFirmwareFile );
                bool doFlashing = Config.getInput<bool>( bww, Key.IluTestDoFlashing );
                bool doFirmwareVersionCheck = Config.getInput<bool>( bww, Key.IluTestDoFirmwareVersionCheck );
                bool doOffPowerCheck = Config.getInput<bool>( bww, Key.IluTestDoOffPowerCheck );
                bool doOffIlluminationCheck = Config.getInput<bool>( bww, Key.IluTestDoOffIlluminationCheck );
                bool doDefaultPowerCheck = Config.getInput<bool>( bww, Key.IluTestDoDefaultPowerCheck );
                bool doOnSegmentsCheck = Config.getInput<bool>( bww, Key.IluTestDoOnSegmentsCheck );
                bool doSeg1Check = Config.getInput<bool>( bww, Key.IluTestDoSeg1Check );
                bool doSeg2Check = Config.getInput<bool>( bww, Key.IluTestDoSeg2Check );
                bool doPENoffCheck = Config.getInput<bool>( bww, Key.IluTestDoPENoffCheck );
                bool doLaserPowerCheck = Config.getInput<bool>( bww, Key.IluTestDoLaserPowerCheck );
                bool doFanSignalCheck = Config.getInput<bool>( bww, Key.IluTestDoFanSignalCheck );
                bool doTemperatureSensorCheck = Config.getInput<bool>( bww, Key.IluTestDoTemperatureSensorCheck );
                bool doContinuousModulationTest = Config.getInput<bool>( bww, Key.IluTestDoContinuousModulationTest );
                bool doI2CCheck = Config.getInput<bool>( bww, Key.IluTestDoI2CCheck );
                bool doOldTesterPowerCheck = Config.getInput<bool>( bww, Key.IluTestDoOldTesterPowerCheck );



                // ------------Test-----------------------
                
                Bta.connect( bww, LabJack.Pin.None, 0, LabJack.Pin.None, 0, 60, false, false, DeviceType.TofLimTesterNew);
                // Device setup
                Log.beginAction( bww, "Writing tester configuration" );
                // Every tester register in this setup block is written before the LIM is powered,
                // and each write passes true as the fourth argument, unlike the command writes to
                // register 51. Register 1 is changed again temporarily by the I2C step.
                Bta.writeRegister( bww, 1, 0x3222 , true); //Test LED on, Reset temerature sensor, PEN0 set to Low, PEN1 disabled
                Bta.writeRegister( bww, 515, maxVoltageLimit, true ); //Set max Voltage
                Bta.writeRegister( bww, 514, maxCurrentLimit, true ); //Set max Current
                Bta.writeRegister( bww, 516, minInitVoltage, true ); //Set min Init Voltage
                Bta.writeRegister( bww, 517, maxInitVoltage, true ); //Set max Init Voltage
                Bta.writeRegister( bww, 518, minInitCurrent, true ); //Set min Init current
                Bta.writeRegister( bww, 521, minNoModVoltage, true ); //Set min noMod voltage
                Bta.writeRegister( bww, 522, maxNoModVoltage, true ); //Set max noMod voltage
                Bta.writeRegister( bww, 523, minNoModCurrent, true ); //Set min noMod current
                Bta.writeRegister( bww, 524, maxNoModCurrent, true ); //Set max noMod current
                Log.appendOk(bww);

                // Power LIM
                Log.beginAction( bww, "Powering LIM" );
                // Register 51 takes a command code, and 0x0034 is then polled until it reads 1,
                // which this method treats as completion of that command. Every later step uses
                // the same pair; 0x02 is also the power-on code in the power cycles.
                Bta.writeRegister( bww, 51, 0x02 ); // Power on channel 1
                // Nothing here catches a poll failure. It propagates to the outer catch, and the
                // run is recorded as FAIL unless it was a thread abort.
                Bta.pollRegisterForExpectedValue( bww, "0x0034", 0x01, 10 );
                Log.appendOk(bww);

                //Start testing
                Log.beginAction( bww, "Tests running" );
                // Shown while the LIM is powered; cleanUp replaces it with the power-down message.
                Gui.setStatus(bww, "LIM powered. Do not remove LIM!");
                // 0x0100 is a shared result register. After command 0x06 it is read as current,
                // after 0x07 as a photodiode value. Each read must therefore follow its own
                // command's poll and never reuse an earlier read.
                if(doInitialPowerCheck){
                Log.beginAction(bww, "Initial Power Check");
                    //Turn off LIM
                    Bta.writeRegister(bww, 51, 0x06 ); 
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 ); 
                    //Read back
                    currentInital = Bta.readRegister(bww, "0x0100", LogEn.On).rawValue;
                    // The (ushort) cast keeps only the low 16 bits of the ulong reading for the
                    // range check. The unmodified value is what gets logged and saved to the CSV.
                    Check.minMax(bww, (ushort)currentInital, minCurrentPoff, maxCurrentPoff, "Error: Power drain in off state out of range!");
                    Log.appendResult(bww, "Initial Current: " + currentInital);
                    voltageInital = Bta.readRegister(bww, "0x0101", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)voltageInital, minVoltage, maxVoltage, "Error: Voltage out of range!");
                    // The log divides by 1000 and appends V, so a raw 5012 shows as 5.012V while
                    // the CSV keeps 5012.
                    Log.appendResult(bww, "Initial Voltage: " + voltageInital / 1000.0 + "V");
                    //LIM on
                    Bta.writeRegister( bww, 51, 0x07 ); 
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5); 
                    //Read back
                    photodiodeInital = Bta.readRegister(bww, "0x0100", LogEn.On).rawValue;
                    // The photodiode must read between 0 and maxPhotodiodePoff here, meaning no
                    // light output while the LIM is off.
                    Check.minMax(bww, (ushort)photodiodeInital, 0, maxPhotodiodePoff, "Error: Light Output in Off State!");                    
                    Log.appendResult(bww, "Initial Photodiode: " + photodiodeInital);
                    
                    Log.appendOk(bww);
                }

                // Sends the four-character firmwareVersion to the tester as two 16-bit words in
                // registers 512 and 513, then issues command 0x0F.
                if(changeFirmwareFile){
                Log.beginAction(bww, "Changing Firmware File");
                    // Each pair of characters is reversed before being turned into ASCII bytes,
                    // and BitConverter reads the bytes in machine order. On a little-endian
                    // machine this puts the first character in the high byte: AB becomes BA, bytes
                    // 0x42 0x41, word 0x4142.
                    char[] byte1 = firmwareVersion.Substring(0,2).ToCharArray();
                    Array.Reverse( byte1 );
                    ushort word1 = BitConverter.ToUInt16(System.Text.Encoding.ASCII.GetBytes(byte1), 0);
                    char[] byte2 = firmwareVersion.Substring(2,2).ToCharArray();
                    Array.Reverse( byte2 );
                    ushort word2 = BitConverter.ToUInt16(System.Text.Encoding.ASCII.GetBytes(byte2), 0);
                    Bta.writeRegister( bww, 512, word1, true );
                    Bta.writeRegister( bww, 513, word2, true );
                    Bta.writeRegister( bww, 51, 0x0F );
                    // A poll failure is replaced by a message chosen from the code left in 0x0100.
                    // Code 1 gives the configuration or connection message and any other code
                    // gives a generic one; the poll's own exception is discarded.
                    try{
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10);
                    } catch(TestFailedException ){
                        LorvedorRegister flasherError = Bta.readRegister(bww, "0x0100", LogEn.On);
                        if(0x01 == flasherError.rawValue){
                            throw new TestFailedException( "Could not change firmware on Flasher ARM! Is the configuration file correct and the Flasher connected?");
                        } else {
                            throw new TestFailedException("Unknown exception! Check Flasher ARM connections and configuration file.");
                        }
                    }
                    Log.appendOk(bww);
                }
                
                // Command 0x0E starts the flasher. It gets the longest poll limit in this method,
                // 20.
                if(doFlashing){
                Log.beginAction(bww, "Flashing LIM");
                    // Start flasher
                    Bta.writeRegister( bww, 51, 0x0E ); // Start flash 
                    try{
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 20);
                    }catch(TestFailedException){
                        LorvedorRegister flasherError = Bta.readRegister(bww, "0x0100", LogEn.On);
                        ulong result = flasherError.rawValue; 

                        switch(result){
                            case 1:
                                throw new TestFailedException("Flasher Error: Flasher ARM not connected!");
                            case 2://Device is already flashed
                                Log.appendResult(bww, "Flasher Info: Device write protected/already flashed! Test will proceed...");
                                // break leaves only the switch. Execution then continues to
                                // appendOk and the power cycle as if flashing had succeeded.
                                break;
                            case 3:
                                throw new TestFailedException("Flasher Error: LIM not powered or connected! Check connections and LIM placement!");
                            default:
                                throw new TestFailedException("Unspecified Flasher Error!");
                        }
                    }
                    Log.appendOk(bww);
                    // Restart Lim
                    Log.beginAction(bww, "Powercycling...");
                    Bta.writeRegister( bww, 51, 0x03 );//Power off 
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 ); 
                    Bta.writeRegister( bww, 51, 0x02);//Power on
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 );
                    Log.appendOk(bww);
                }
                
                // Repeats the initial current and voltage measurement with command 0x06. The
                // results go into separate NoModulation variables, so both sets appear in the CSV.
                if(doOffPowerCheck){
                Log.beginAction(bww, "Checking power in OFF state");
                    // Powerconsumption 
                    Bta.writeRegister(bww, 51, 0x06 );   
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 ); 
                    currentNoModulation = Bta.readRegister(bww, "0x0100", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)currentNoModulation, minCurrentPoff, maxCurrentPoff, "Error: Power drain in off state out of range!");
                    Log.appendResult(bww, "Off state current: " + currentNoModulation);
                    voltageNoModulation = Bta.readRegister(bww, "0x0101", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)voltageNoModulation, minVoltage, maxVoltage, "Error: Voltage out of range!");
                    Log.appendResult(bww, "Off state voltage: " + voltageNoModulation / 1000.0 + "V");
                    Log.appendOk(bww);
                }

                // Same command and limits as the initial photodiode reading, stored in its own
                // column.
                if(doOffIlluminationCheck){
                Log.beginAction(bww, "Checking illumination in OFF state");
                    //Maxim PD
                    Bta.writeRegister(bww, 51, 0x07 );   
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 ); 
                    photodiodeNoModulation = Bta.readRegister(bww, "0x0100", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)photodiodeNoModulation, 0, maxPhotodiodePoff, "Error: Light Output in Off State!");
                    Log.appendResult(bww, "Off state photodiode: " + photodiodeNoModulation);
                    Log.appendOk(bww);
                }
                
                // The three reads below share one sequence: write the index to register 29, issue
                // 0x0B, poll, then read the answer from 0x001E. The index write must come before
                // the command. Any poll failure becomes the generic one-wire failure message.
                if(doFirmwareVersionCheck){
                    //Owire Device Type
                    Log.beginAction(bww, "Checking LIM device type");
                    Bta.writeRegister( bww, 29, 0x0 , true);//OwireRegisterIndex = 0
                    Bta.writeRegister(bww, 51, 0x0B );   
                    try{
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 ); 
                    }  catch(TestFailedException ){
                        throw new TestFailedException("Owire communication failed!");
                    }
                    LorvedorRegister deviceTypeReq = Bta.readRegister(bww, "0x001E", LogEn.On);
                    // Compares the register's value with deviceType but prints rawValue as four
                    // hex digits, so a configured 255 appears as 0x00FF.
                    Check.equal(bww,deviceTypeReq.value , deviceType, "Device Type should be 0x" + deviceType.ToString("X4") + 
                    " but is 0x" + deviceTypeReq.rawValue.ToString("X4"));
                    Log.appendResult(bww, "DeviceType: 0x" + deviceTypeReq.rawValue.ToString("X4"));
                    Log.appendOk(bww);

                    //Device status register
                    Log.beginAction(bww, "Checking LIM status register");
                    // Index 2 returns the status word, which must equal statusRegister exactly.
                    Bta.writeRegister( bww, 29, 0x2 , true);//OwireRegisterIndex = 2
                    Bta.writeRegister(bww, 51, 0x0B );   
                    try{
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 ); 
                    }  catch(TestFailedException ){
                        throw new TestFailedException("Owire communication failed!");
                    }
                    LorvedorRegister deviceStatus = Bta.readRegister(bww, "0x001E", LogEn.On);
                    Check.equal(bww,deviceStatus.value , statusRegister, "Status register content should be 0x" + statusRegister.ToString("X4") + 
                    " but is 0x" + deviceStatus.rawValue.ToString("X4"));
                    Log.appendResult(bww, "StatusRegisterContent: 0x" + deviceStatus.rawValue.ToString("X4") );
                    Log.appendOk(bww);

                    //LIM firmware version
                    Log.beginAction(bww, "Checking LIM firmware version");
                    // Index 1 is polled with a limit of 5, while the other two one-wire reads use
                    // 10.
                    Bta.writeRegister( bww, 29, 0x1 , true);//OwireRegisterIndex = 1
                    Bta.writeRegister(bww, 51, 0x0B );   
                    try{
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 ); 
                    }  catch(TestFailedException ){
                        throw new TestFailedException("Owire communication failed!");
                    }
                    // The checks below read this word as two version digits in the top two nibbles
                    // and the segment count in the low nibble. A raw 0x1203 gives temp 12, is
                    // logged as V1.2 and reports 3 segments.
                    deviceStatus = Bta.readRegister(bww, "0x001E", LogEn.On);
                    ulong value = ((deviceStatus.rawValue & 0xF000) >> 12 );
                    string temp = value.ToString();
                    value = ((deviceStatus.rawValue & 0x0F00) >> 8);
                    temp = temp + value.ToString();
                    // Compared as text with characters 2-3 of firmwareVersion, so a version string
                    // whose third and fourth characters are 12 matches a raw 0x12xx.
                    Check.equal(bww,temp, firmwareVersion.Substring(2,2), "Firmware version should be " + firmwareVersion.Substring(2,2) + " but is " + temp );
                    Log.appendResult(bww, "Firmware version: V" +((deviceStatus.rawValue & 0xF000) >> 12 )+ "." + ((deviceStatus.rawValue & 0x0F00) >> 8)) ;
                    Check.equal(bww, segments, (deviceStatus.rawValue & 0x000F), "Number of segments should be " + segments + " but is " + ( deviceStatus.rawValue & 0x000F));
                    Log.appendResult(bww, "LIM segments: " + ( deviceStatus.rawValue & 0x000F ));
                    Log.appendOk(bww);

                }

                // Register 1 is switched to 0x3232 for the I2C read and set back to 0x3222 after
                // the device-type comparison. The read uses index 8 with the same 0x0B command and
                // 0x001E result register as the one-wire reads.
                if(doI2CCheck){
                Log.beginAction(bww, "Checking I2C communication");
                    Bta.writeRegister( bww, 1, 0x3232 , true); //I2C on
                    Bta.writeRegister( bww, 29, 0x8 , true);//I2C device 1
                    Bta.writeRegister(bww, 51, 0x0B );   
                    try{
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 ); 
                    }  catch(TestFailedException ){
                        throw new TestFailedException("I2C communication failed!");
                    }
                    LorvedorRegister deviceTypeReqI2C = Bta.readRegister(bww, "0x001E", LogEn.On);
                    Check.equal(bww,deviceTypeReqI2C.value , deviceType, 
                    "Device Type should be 0x" + deviceType.ToString("X4") + " but is 0x" + deviceTypeReqI2C.rawValue.ToString("X4"));
                    Log.appendOk(bww);
                    Bta.writeRegister( bww, 1, 0x3222 , true); //I2C off
                }

                // Command 0x04 measures current and voltage. Current uses the Pon limits and
                // voltage the shared minVoltage and maxVoltage.
                if(doDefaultPowerCheck) {
                Log.beginAction(bww, "Checking power modulating with default configuration");
                    //Power consumption
                    Bta.writeRegister(bww, 51, 0x04 );
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 ); 
                    currentDefault = Bta.readRegister(bww, "0x0100", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)currentDefault, minCurrentPon, maxCurrentPon, "Error: Power drain in ON state out of range!");
                    Log.appendResult(bww, "Default current: " + currentDefault);
                    voltageDefault = Bta.readRegister(bww, "0x0101", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)voltageDefault, minVoltage, maxVoltage, "Error: Voltage out of range!");
                    Log.appendResult(bww, "Default voltage: " + voltageDefault / 1000.0 + "V");
                    Log.appendOk(bww);
                }

                // Only logs and stores results; no Check is applied to any value read in this
                // step.
                if(doOldTesterPowerCheck){
                Log.beginAction(bww, "Power check as on old LIM tester");
                    //old TESTER
                    Bta.writeRegister(bww, 51, 0x0D );
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 ); 
                    //Power calculated on device
                    float OLDvoltageOutput=Bta.readRegister(bww, "0x0101", LogEn.On).rawValue;
                    float OLDcurrentOutput=Bta.readRegister(bww, "0x0102", LogEn.On).rawValue;
                    float OLDpowerOutput = 0;
                    OLDpowerOutput = OLDvoltageOutput * OLDcurrentOutput / 1000000;
                    oldPower = (uint)(OLDpowerOutput*1000);
                    //Power calculated by device
                    float lastPower = (float)(Bta.readRegister(bww, "0x0103", LogEn.On).rawValue);
                    float lastCurrent = (float)(Bta.readRegister(bww, "0x0104", LogEn.On).rawValue);

                    Log.appendResult(bww, "Old power: " + OLDpowerOutput);
                    Log.appendResult(bww, "Old power on tester: " + lastPower.ToString("N4"));
                    Log.appendResult(bww, "equals new current: " + lastCurrent.ToString());
                    Log.appendOk(bww); 

                }

                // Only this one configured device type gets laserPower written under light-config
                // index 0x50 and applied with command 0x0A.
                if(deviceType == 0x1A52 ){
                    //Set illumination power
                    Log.beginAction(bww, "Adjusting laser power");
                    Bta.writeRegister( bww, 29, 0x50 , true); //light config
                    Bta.writeRegister( bww, 30, laserPower , true); //laser power
                    Bta.writeRegister(bww, 51, 0x0A );
                    try{ 
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 );
                    }  catch(TestFailedException ){
                        throw new TestFailedException("Owire communication failed!");
                    }
                    Log.appendOk(bww);
                }

                // Issues 0x05 without writing a segment selection first, unlike the three segment
                // steps that follow it.
                if(doOnSegmentsCheck){
                Log.beginAction(bww, "Checking power modulating all segments");
                    //Test LIM ON segments
                    Bta.writeRegister(bww, 51, 0x05 );
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 ); 
                    photodiodeSegAll = Bta.readRegister(bww, "0x0100", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)photodiodeSegAll, minPhotodiodeAll, maxPhotodiodeAll, "Error: 2 Segment illumination power out of range!");
                    Log.appendResult(bww, "PHDsegAll: " + photodiodeSegAll);
                    Log.appendOk(bww);
                }
                
                // The segment steps write light-config index 3 with a selection value, apply it
                // with 0x0A and then measure with 0x05. Segment 2 is checked before segment 1, and
                // both use the same Seg limits. The selection values are fixed here and are not
                // derived from segments.
                if(doSeg2Check){
                Log.beginAction(bww, "Checking power modulating segment 2");
                    //Test LIM only seg2
                    Bta.writeRegister( bww, 29, 0x3 , true); //light config
                    Bta.writeRegister( bww, 30, 0x05 , true); //seg2 enabled
                    Bta.writeRegister(bww, 51, 0x0A );
                    try{
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 );
                    }  catch(TestFailedException ){
                        throw new TestFailedException("Owire communication failed!");
                    }
                    // 0x0A only applies the selection; the photodiode value comes from the
                    // separate 0x05 command issued next.
                    Bta.writeRegister(bww, 51, 0x05 );
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 ); 
                    photodiodeSeg2 = Bta.readRegister(bww, "0x0100", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)photodiodeSeg2, minPhotodiodeSeg, maxPhotodiodeSeg, "Error: Segment 2 illumination power out of range!");
                    Log.appendResult(bww, "PHDseg2: " + photodiodeSeg2);
                    Log.appendOk(bww);
                }

                if(doSeg1Check){
                Log.beginAction(bww, "Checking power modulating segment 1");
                    //Test LIM only seg1
                    Bta.writeRegister( bww, 29, 0x3 , true); //light config
                    Bta.writeRegister( bww, 30, 3 , true); //seg1 enabled
                    Bta.writeRegister(bww, 51, 0x0A );
                    try{
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 );
                    }  catch(TestFailedException ){
                        throw new TestFailedException("Owire communication failed!");
                    }
                    Bta.writeRegister(bww, 51, 0x05 );
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 ); 
                    photodiodeSeg1 = Bta.readRegister(bww, "0x0100", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)photodiodeSeg1, minPhotodiodeSeg, maxPhotodiodeSeg, "Error: Segment 1 illumination power out of range!");
                    Log.appendResult(bww, "PHDseg1: " + photodiodeSeg1);
                    Log.appendOk(bww);
                }

                // Measured with 0x05 like the segment steps, but held to the dark limits 0 to
                // maxPhotodiodePoff.
                if(doPENoffCheck){
                    Log.beginAction(bww, "Checking power modulating with PEN disabled");
                    //Test PEN disable
                    Bta.writeRegister( bww, 29, 0x3 , true); //light config
                    Bta.writeRegister( bww, 30, 6 , true);
                    Bta.writeRegister(bww, 51, 0x0A );
                    try{
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 );
                    }  catch(TestFailedException ){
                        throw new TestFailedException("Owire communication failed!");
                    }
                    Bta.writeRegister(bww, 51, 0x05 );  
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 ); 
                    photodiodePENoff = Bta.readRegister(bww, "0x0100", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)photodiodePENoff, 0, maxPhotodiodePoff, "Error: PEN off illumination power out of range!");
                    Log.appendResult(bww, "PHDPENOff: " + photodiodePENoff);
                    Log.appendOk(bww);
                    
                }

                // Two configuration writes run back to back, each with its own 0x0A and poll:
                // first selection 7 under index 3, then reducedLaserPower under index 0x50.
                // Nothing later in this method writes laserPower again, and the fan, modulation
                // and temperature steps run after this one.
                if(doLaserPowerCheck){
                    Log.beginAction(bww, "Enabling all segments and modifying laser power");
                    Bta.writeRegister( bww, 29, 0x3 , true); //light config
                    Bta.writeRegister( bww, 30, 7 , true); //seg1-3 enabled
                    Bta.writeRegister( bww, 51, 0x0A );
                    try{
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 );
                    }  catch(TestFailedException ){
                        throw new TestFailedException("Owire communication failed!");
                    }
                    Bta.writeRegister( bww, 29, 0x50 , true); //light config
                    Bta.writeRegister( bww, 30, reducedLaserPower , true); //laser power
                    Bta.writeRegister(bww, 51, 0x0A );
                    try{
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 );
                    }  catch(TestFailedException ){
                        throw new TestFailedException("Owire communication failed!");
                    }
                    Log.appendOk(bww);
                    
                    // The measurement taken here reflects both writes above, so it is checked
                    // against its own LaserPower limits rather than the segment limits.
                    Log.beginAction(bww, "Checking power modulating at lower laser power");
                    Bta.writeRegister(bww, 51, 0x05 ); 
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 ); 
                    photodiodeLaserPower = Bta.readRegister(bww, "0x0100", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)photodiodeLaserPower, minPhotodiodeLaserPower, maxPhotodiodeLaserPower, "Error: 50% laser power illumination power out of range!");
                    Log.appendResult(bww, "PHDLaserPower: " + photodiodeLaserPower);
                    Log.appendOk(bww);
                }

                // Command 0x08 leaves the fan on-time in 0x0100, which is then checked against
                // minFanOnTime and maxFanOnTime.
                if(doFanSignalCheck){
                Log.beginAction(bww, "Checking fan pwm signal after soft reset");
                    Bta.writeRegister(bww, 51, 0x08); //Soft Reset and do fan test
                    try{
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10); //read back result
                    } catch(TestFailedException ){
                        throw new TestFailedException("Fan power signal test failed!");
                    }
                    fanOnTime = Bta.readRegister(bww, "0x0100", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)fanOnTime, minFanOnTime, maxFanOnTime, "Error: Startup Fan on time out of range!"); //65534 = Error, bc laser wasnt enabled again after soft reset
                    Log.appendOk(bww);
                }

                

                if(doContinuousModulationTest){
                Log.beginAction(bww, "Checking continuous modulation shutdown");
                    // When the fan step, whose command the existing comment calls a soft reset,
                    // has not run, the LIM is power-cycled here instead. Either way, the
                    // modulation timing starts right after a restart.
                    if( !doFanSignalCheck ){
                        Bta.writeRegister(bww, 51, 0x03 );//Power off 
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 ); 
                        Bta.writeRegister(bww, 51, 0x02); //Power on
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 );
                    }
                    // The on and off target times go to registers 519 and 520 before command 0x0C.
                    // The measured shutdown time comes back in 0x0100 and is logged in ms.
                    Bta.writeRegister(bww, 519, continuousModulationOnTime, true); //Target On-Time 
                    Bta.writeRegister(bww, 520, continuousModulationOffTime, true); //Target Off-Time
                    Bta.writeRegister(bww, 51, 0x0C); //Config time
                    Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5); //Execute Modulation
                    continuousModulationTimeout = Bta.readRegister(bww, "0x0100", LogEn.On).rawValue;
                    Check.minMax(bww, (ushort)continuousModulationTimeout, minContinuousModulationTimeout, maxContinuousModulationTimeout, "Error: Continuous Modulation shutdown time out of range!");
                    Log.appendResult(bww, "Continuous Modulation shutdown after " + continuousModulationTimeout + "ms");
                    Log.appendOk(bww);

                }

                // Command 0x09 reads the tester's own sensor into 0x0100, and that value is kept
                // in testerTemperature. The LIM's sensor is then read over one-wire with index 4
                // from 0x001E.
                if(doTemperatureSensorCheck){
                    Log.beginAction(bww, "Comparing tester temperature to LIM temperature");
                    //Get test lim temperature
                    Bta.writeRegister( bww, 51, 0x09 );
                    try{
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 );
                    } catch(TestFailedException ){
                        throw new TestFailedException("LIM tester temperature sensor readout failed!");
                    }
                    LorvedorRegister testerTemperature = Bta.readRegister(bww, "0x0100", LogEn.On); 
                    //Read out temp data
                    Bta.writeRegister( bww, 29, 0x4 , true);//Owire Temp Sensor
                    Bta.writeRegister(bww, 51, 0x0B );   
                    try{
                        Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 5 ); 
                    }  catch(TestFailedException ){
                        throw new TestFailedException("Owire communication failed!");
                    }
                    LorvedorRegister deviceTemperature = Bta.readRegister(bww, "0x001E", LogEn.On);
                    Check.equal(bww,(double)deviceTemperature.rawValue , (double)testerTemperature.rawValue , maxTemperatureDifference, "Tester and LIM temperature difference too high!");
                    Log.appendResult(bww, ("Tester Temperature " + testerTemperature.rawValue/100.0 + "C"));
                    Log.appendResult(bww, ("LIM Temperature " + deviceTemperature.rawValue/100.0 + "C" ));
                    
                    // Both readings are unsigned, so the smaller is always subtracted from the
                    // larger to avoid wrap-around. Tester 2350 and LIM 2410 give 60 and are logged
                    // as 23.5C and 24.1C.
                    if(testerTemperature.rawValue > deviceTemperature.rawValue){
                        Tdifference = testerTemperature.rawValue - deviceTemperature.rawValue;
                    } else {
                        Tdifference = deviceTemperature.rawValue - testerTemperature.rawValue;
                    }
                    Log.appendOk(bww);
                }

                // Reached only if no step threw, and this flag is what selects the PASS row.
                testCompleted = true;
                // Elapsed time counts from Date at the start of execute, so it includes reading
                // the configuration and connecting.
                Log.beginAction(bww, "Test finished with success after: " + DateTime.Now.Subtract(Date).TotalSeconds + "s" );
                Log.appendOk(bww);



            } catch( Exception e ) {
                // Only a thread abort counts as cancelled. Every other exception leaves
                // testAborted false, and the row becomes FAIL. The exception is rethrown either
                // way, so the caller still sees it.
                if( e is System.Threading.ThreadAbortException ) {
                    testAborted = true;
                }
                throw e;
            } finally {
                // Runs on success, failure and abort alike, but only once csvPath has been set.
                if( csvPath.Length > 0 ) {
                    // The header is written only when the file does not exist yet, so its 21
                    // semicolon-separated columns must stay in step with the rows built below.
                    if (!System.IO.File.Exists(csvPath))
                        {
                        // Create a file to write to.
                        string createText = "Date; Time; SequentialNr; CurrentInitial; VoltageInitial; PhotodiodeInitial; CurrentNoModulation; VoltageNoModulation; PhotodiodeNoModulation; CurrentDefault; VoltageDefault; CurrentOld; PhotodiodeSegmentsAll; PhotodiodeSegment1; PhotodiodeSegment2; PhotodiodePENoff; PhotodiodeLaserPower; ContinuousModulationTimeout; TemperatureDifference; FanOnTime; Result";
                        System.IO.File.AppendAllText(csvPath, createText + Utils.nl);
                        }

                    // The three branches build the same row and differ only in the last field and
                    // in whether the serial number advances. A cancelled run leaves the GUI on the
                    // same number.
                    if( testAborted ) {
                        // Rows carry raw readings, not the scaled figures shown in the log:
                        // voltage 5012 rather than 5.012V.
                        string text = Date.ToShortDateString() + ";" + Date.ToLongTimeString() + ";" + sequentialNumber.ToString() 
                        + "-" + tempSeqNum.ToString("D6") + ";" + currentInital.ToString() + ";" + voltageInital.ToString() + ";" 
                        + photodiodeInital.ToString() + ";" + currentNoModulation.ToString() + ";" + voltageNoModulation.ToString()
                        + ";" + photodiodeNoModulation.ToString() + ";" + currentDefault.ToString() + ";" + voltageDefault.ToString()
                        + ";" + oldPower.ToString() + ";" + photodiodeSegAll.ToString() + ";" + photodiodeSeg1.ToString()
                        + ";" +  photodiodeSeg2.ToString() + ";" + photodiodePENoff.ToString() + ";" + photodiodeLaserPower.ToString() 
                        + ";" + continuousModulationTimeout.ToString() + ";" + Tdifference.ToString() + ";" + fanOnTime.ToString()
                        + "; CANCELED";
                        System.IO.File.AppendAllText( csvPath, text + Utils.nl);
                        Log.beginAction( bww, "TEST CANCELED" );
                    }
                    else if( testCompleted ) {

                        string text = Date.ToShortDateString() + ";" + Date.ToLongTimeString() + ";" + sequentialNumber.ToString() 
                        + "-" + tempSeqNum.ToString("D6") + ";" + currentInital.ToString() + ";" + voltageInital.ToString() + ";" 
                        + photodiodeInital.ToString() + ";" + currentNoModulation.ToString() + ";" + voltageNoModulation.ToString()
                        + ";" + photodiodeNoModulation.ToString() + ";" + currentDefault.ToString() + ";" + voltageDefault.ToString()
                        + ";" + oldPower.ToString() + ";" + photodiodeSegAll.ToString() + ";" + photodiodeSeg1.ToString()
                        + ";" +  photodiodeSeg2.ToString() + ";" + photodiodePENoff.ToString() + ";" + photodiodeLaserPower.ToString() 
                        + ";" + continuousModulationTimeout.ToString() + ";" + Tdifference.ToString() + ";" + fanOnTime.ToString()
                        + "; PASS";
                        System.IO.File.AppendAllText( csvPath, text + Utils.nl);
                        //Number update
                        Log.beginAction( bww, "Incrementing sequential number");
                        // Advances the GUI serial number field so the next LIM gets the next
                        // number; only PASS and FAIL rows do this.
                        bww.incrementGuiInput( Key.IluTestSerialNumberInt );
                        Log.appendOk( bww );
                        Log.beginAction(bww, "TEST FINISHED WITH RESULT: PASS");

                    } else {

                        string text = Date.ToShortDateString() + ";" + Date.ToLongTimeString() + ";" + sequentialNumber.ToString() 
                        + "-" + tempSeqNum.ToString("D6") + ";" + currentInital.ToString() + ";" + voltageInital.ToString() + ";" 
                        + photodiodeInital.ToString() + ";" + currentNoModulation.ToString() + ";" + voltageNoModulation.ToString()
                        + ";" + photodiodeNoModulation.ToString() + ";" + currentDefault.ToString() + ";" + voltageDefault.ToString()
                        + ";" + oldPower.ToString() + ";" + photodiodeSegAll.ToString() + ";" + photodiodeSeg1.ToString()
                        + ";" +  photodiodeSeg2.ToString() + ";" + photodiodePENoff.ToString() + ";" + photodiodeLaserPower.ToString() 
                        + ";" + continuousModulationTimeout.ToString() + ";" + Tdifference.ToString() + ";" + fanOnTime.ToString()
                        + "; FAIL";
                        System.IO.File.AppendAllText( csvPath, text + Utils.nl);
                        //Number update
                        Log.beginAction( bww, "Incrementing sequential number");
                        // A failed run also advances the number, so the next run gets a new id.
                        bww.incrementGuiInput( Key.IluTestSerialNumberInt );
                        Log.appendOk( bww );
                        Log.beginAction(bww, "TEST FINISHED WITH RESULT: FAIL");
                    }
                }


            }

        }

        /// <summary>
        /// Ignores jobException and sends power off (0x03), then polls for completion, whatever
        /// happened in execute. If that poll fails, its exception leaves this method before the
        /// status text is updated.
        /// </summary>
        private static void cleanUp( BatchWorkerWindow bww, Exception jobException ) {
            Log.beginAction(bww, "Powering down LIM...");
            Bta.writeRegister( bww, 51, 0x03 );//Power off 
            Bta.pollRegisterForExpectedValue(bww, "0x0034", 1, 10 ); 
            Log.appendOk(bww);
            Gui.setStatus(bww, "LIM powered down, place next LIM");
        }

    }//class

}//namespace
