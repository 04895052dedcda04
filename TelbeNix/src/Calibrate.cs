/*
 * Drives a time-of-flight camera through calibration and verification steps. These are
 * fixed-pattern-noise and offset calibration through the CalibCommand register, closed-loop offset
 * tuning on Z data, checks of distance, Z reference points and box positions, and chessboard-based
 * intrinsic and extrinsic calibration, either automated with pan-tilt stages or operator-driven
 * with hotkeys. Most routines first fix frame rate and frame mode with setBasics, then walk the
 * configured modulation-frequency list, pairing entry i with entry i of an integration-time list.
 * Calibration results leave through out parameters, and createLut turns intrinsic and extrinsic
 * data into per-pixel rays plus a bucketed ToF-to-RGB lookup table. The routines share no fields,
 * only the device and windows reached through the BatchWorkerWindow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using JalveTia;
using Emgu.CV;
using Emgu.CV.Structure;
using TelbeNix.Properties;
using Point = System.Drawing.Point;


namespace TelbeNix {
	/// <summary>
	/// Static container for the routines; each method keeps its state in locals, and the only
	/// nested type is the Stage enum used by intrinsicAuto's state machine.
	/// </summary>
	static class Calibrate {
		/// <summary>
		/// Runs FPN calibration: applies basic settings from config, clears EnablePen in two
		/// temperature config registers, tries to clear the previous FPN, sends the calibration
		/// command and waits for completion, writes the two temperature registers back, then
		/// requires HostEventFlags.NoFpn to be 0.
		/// </summary>
		internal static void fpnViaCalibCommand( BatchWorkerWindow bww ) {
			Log.beginAction( bww, "Calibrate FPN via CalibCommand" );

			// Frame rate, modulation frequency and integration time come from config; only the
			// frame mode is fixed here.
			var             frameRate           = Config.f( Extras.Key.BasicsFrameRate,                 bww );
			const FrameMode frameMode           = FrameMode.Rgb0Nir1;
			var             modulationFrequency = Config.ui( Extras.Key.BasicsModulationFrequency,      bww );
			var             integrationTime     = Config.ui( Extras.Key.BasicsIntegrationTime,          bww );

			#pragma warning disable CS0612
			Bta.setBasics( bww, frameRate, frameMode, modulationFrequency, integrationTime, null );
			#pragma warning restore CS0612

			// data0 and data1 hold the temperature config registers as they were before EnablePen
			// is cleared; they are written back after the calibration command.
			LorvedorRegister data0    = null;
			LorvedorRegister data1    = null;
			// Read before the name-and-field write below, so data0 keeps the earlier EnablePen
			// value.
			data0                = Bta.readRegister( bww, "TempDevConfig00" );

			// Clears EnablePen in TempDevConfig00 through the register-name/field overload.
			Bta.writeRegister( bww, "TempDevConfig00", "EnablePen", 0 );

			// TempDevConfig01 goes through the register object instead: data1 is built from it
			// before its EnablePen is zeroed, then the modified object is written.
			var dev = Bta.readRegister( bww, "TempDevConfig01" );
			data1               = new LorvedorRegister( dev );
			dev["EnablePen"]    = 0;

			Bta.writeRegister( bww, dev );

			// The clearing step may fail; the empty catch drops any exception so the calibration
			// command below still runs, and in that case the "Clearing FPN" action gets no
			// appendOk.
			try {
				Log.beginAction( bww, "Clearing FPN" );

				// Command 15 then a poll for completion; this pair must finish before the main
				// command is written.
				Bta.writeRegister( bww, LorvedorRegisterName.CalibCommand, 15, false, LogEn.Off );
				Bta.pollCalibStatusForOperationDone( bww, LogEn.Off );

				Log.appendOk( bww );
			} catch {}

			Log.beginAction( bww, "Sending command" );

			// Main FPN command; pollCalibStatusForOperationDone must return before the registers
			// are written back, so the restore does not overlap the running calibration.
			Bta.writeRegister( bww, LorvedorRegisterName.CalibCommand, 1, false, LogEn.Off );
			Bta.pollCalibStatusForOperationDone( bww, LogEn.Off );

			Log.appendOk( bww );

			// The restore happens before reading HostEventFlags, so the flag is checked with the
			// original temperature configuration back in place.
			if ( ( data0 != null ) && ( data1 != null ) ) {
				Bta.writeRegister( bww, data0 );
				Bta.writeRegister( bww, data1 );
			}

			Log.beginAction( bww, "Checking status flag 'NoFppn'" );

			var regHostEvent = Bta.readRegister( bww, LorvedorRegisterName.HostEventFlags, LogEn.Off );
			// The field read here must be exactly 0; any other value makes Check.equal report the
			// failure message.
			Check.equal( bww, regHostEvent["NoFpn"], 0, "FPN calibration error bit still set!" );

			Log.appendOk( bww );
			// The second appendOk pairs with the beginAction made at method entry; the first
			// closes the status-check action.
			Log.appendOk( bww );
		}

		/// <summary>
		/// Runs FPPN calibration once per configured modulation frequency. It sets the FPPN frame
		/// rate, writes DevConfig01 from config, then for each frequency applies the matching
		/// integration time, records a stream before and after command 13, waits for the connection
		/// to return, and requires HostEventFlags.NoFppn to be 0.
		/// </summary>
		internal static void fppnViaCalibCommand( BatchWorkerWindow bww ) {
			Log.beginAction( bww, "Calibrate FPPN via CalibCommand" );

			// Both lists are indexed together in the loop, so a shorter integration-time list
			// would fail inside the loop; the Check.equal below rejects mismatched lengths up
			// front.
			var modulationFrequencies       = Config.uil( Extras.Key.ModulationFrequencyList,       bww );
			var fppnIntegrationTimes        = Config.uil( Extras.Key.FppnIntegrationTimeList,       bww );

			// Example: three frequencies and two integration times produce
			// "ModulationFrequencyCount=3 != FppnIntegrationTimeCount=2".
			Check.equal(
				bww, modulationFrequencies.Count, fppnIntegrationTimes.Count,
				"ModulationFrequencyCount="         + modulationFrequencies.Count +
				" != FppnIntegrationTimeCount="     + fppnIntegrationTimes.Count
			);

			#pragma warning disable CS0612
			// Sets the FPPN frame rate and frame mode once; the per-frequency calls below pass
			// null for the frame rate.
			Bta.setBasics(
				bww,
				Config.f(        Extras.Key.FppnFrameRate,                  bww ),
				FrameMode.Rgb0Nir1,
				null,
				null,
				null );
			#pragma warning restore CS0612

			// Enable PMCLK3_P/N
			Bta.writeRegister( bww, LorvedorRegisterName.DevConfig01, (ulong) Config.ui( Extras.Key.FppnDevConfig1, bww ) );

			// Logs each frequency in MHz, e.g. 20000000 becomes "20MHz".
			for ( var i = 0; i < modulationFrequencies.Count; i++ ) {
				Log.beginAction( bww, ( modulationFrequencies[i] / 1000000.0 ) + "MHz" );

				#pragma warning disable CS0612
				// Passes 0 in the last setBasics slot, the same slot offsetZ uses to write its
				// computed offset.
				Bta.setBasics(
					bww,
					null,
					FrameMode.Rgb0Nir1,
					modulationFrequencies[i],
					fppnIntegrationTimes[i],
					0f );
				#pragma warning restore CS0612
				// Gives the new settings 500 ms before the "before" stream is captured and the
				// command is sent.
				System.Threading.Thread.Sleep( 500 );

				// Every iteration saves under the same two file names.
				File.saveBltstream( bww, "before_fppn.bltstream" );

				Log.beginAction( bww, "Sending command" );

				// Command 13 starts the FPPN run; the poll returns only once the status reports
				// completion.
				Bta.writeRegister( bww, LorvedorRegisterName.CalibCommand, 13, false, LogEn.Off );
				Bta.pollCalibStatusForOperationDone( bww, LogEn.Off );

				Log.appendOk( bww );

				// After a further 500 ms, a 4-second deadline is set; despite its name,
				// lastConnectionRefresh is that deadline, not a past time.
				System.Threading.Thread.Sleep( 500 );
				var lastConnectionRefresh = DateTime.Now.Add( TimeSpan.FromSeconds( 4 ) );

				// Loops until the API reports a connection; passing the deadline first raises
				// TestFailedException.
				while ( !bww.lorvedorTofApi.isConnected ) {
					if ( DateTime.Now > lastConnectionRefresh ) {
						throw new TestFailedException( "Calibrate: fppnViaCalibCommand: Connection lost!" );
					}
				}

				Log.beginAction( bww, "Checking status flag 'NoFppn'" );

				var regHostEvent = Bta.readRegister( bww, LorvedorRegisterName.HostEventFlags, LogEn.Off );
				// Each frequency is checked on its own, so a failure stops the loop at that
				// frequency.
				Check.equal( bww, regHostEvent["NoFppn"], 0, "FPPN calibration error bit still set!" );

				Log.appendOk( bww );

				// The "after" stream is taken only once the flag check has passed.
				File.saveBltstream( bww, "after_fppn.bltstream" );
				Log.appendOk( bww );
			}

			// Closes the outer action opened at method entry.
			Log.appendOk( bww );
		}

		/// <summary>
		/// Checks FPPN results by averaging 15 distance frames per frequency and comparing the
		/// pixels against one expected distance within the configured tolerance. If
		/// expectedDistance is NaN, the first frequency's channel average becomes the target and,
		/// since it is no longer NaN afterwards, every later frequency is compared to that same
		/// value, e.g. 1203.5 for all. The RoiAttributes register is read at the start and written
		/// back at the end.
		/// </summary>
		internal static void verifyFppn( BatchWorkerWindow bww, double expectedDistance = double.NaN ) {
			Log.beginAction( bww, "Verify FPPN calibration" );

			// Read together and indexed by i; unlike fppnViaCalibCommand, their lengths are not
			// compared here.
			var modulationFrequencies       = Config.uil( Extras.Key.ModulationFrequencyList,       bww );
			var fppnIntegrationTimes        = Config.uil( Extras.Key.FppnIntegrationTimeList,       bww );

			#pragma warning disable CS0612
			Bta.setBasics( bww, Config.f( Extras.Key.FppnFrameRate, bww ), FrameMode.Rgb0Nir1 );
			#pragma warning restore CS0612

			// Kept so the ROI setting can be written back after the loop.
			var reg = Bta.readRegister( bww, LorvedorRegisterName.RoiAttributes );

			// Temperature compensation is set to 0 for the measurement.
			Bta.writeRegister( bww, "ImgProcConfig", "TempComp", 0 );

			for ( var i = 0; i < modulationFrequencies.Count; i++ ) {
				Log.beginAction( bww, ( modulationFrequencies[i] / 1000000.0 ) + "MHz" );

				#pragma warning disable CS0612
				// Only frequency, integration time and the last slot (0) are given; frame rate and
				// mode are left to the call at method entry.
				Bta.setBasics( bww, null, null, modulationFrequencies[i], fppnIntegrationTimes[i], 0 );
				#pragma warning restore CS0612

				// 15 frames with a 3000 timeout; retain then keeps only the Distance channel, so
				// channels[0] below is distance.
				var frames = Bta.getFrames( bww, 15, 3000 );
				frames = Frame.retain( bww, frames, ChannelId.Distance );

				// The inner ROI size comes from VerifyFppnInnerRoi; the tag includes the frequency
				// in Hz so results per frequency stay apart in the log.
				var frame = Frame.getAverageFrames( bww, frames, Config.i( Extras.Key.VerifyFppnInnerRoi, bww ), "#fppncheck1_" + modulationFrequencies[i] );

				if ( double.IsNaN( expectedDistance ) ) {
					expectedDistance = frame.channels[0].avg;
				}

				// Compares the averaged frame against expectedDistance using VerifyFppnTolerance;
				// the tag matches the averaging tag's frequency.
				Check.pixelValues(
					bww, frame, expectedDistance,
					Config.d( Extras.Key.VerifyFppnTolerance, bww ), 0,
					"#fppncheck2_"             + modulationFrequencies[i]
				);

				Log.appendOk( bww );
			}

			// Restores RoiAttributes from the copy read before the loop.
			Bta.writeRegister( bww, reg );

			Log.appendOk( bww );
		}

		/// <summary>
		/// Runs offset calibration per modulation frequency with command 19, requires the resulting
		/// offset to be non-zero and logs it in millimetres. FrameRate, ImageDataFormat,
		/// ModulationFrequency and IntegrationTime are read first and written back after the loop
		/// finishes.
		/// </summary>
		internal static void offsetViaCalibCommand( BatchWorkerWindow bww ) {
			Log.beginAction( bww, "Offset calibration" );

			var modulationFrequencies       = Config.uil( Extras.Key.ModulationFrequencyList,       bww );
			var offsetIntegrationTimes      = Config.uil( Extras.Key.OffsetIntegrationTimeList,     bww );
			var offsetDevConfig1            = Config.ui( Extras.Key.OffsetDevConfig1,               bww );

			// These four backups are written back in the same order after the loop; the writes are
			// not in a finally block, so they run only when every frequency passes.
			var fr1 = Bta.readRegister( bww, "FrameRate" );
			var imageDataFormatBackup = Bta.readRegister( bww, "ImageDataFormat" );
			var mf1 = Bta.readRegister( bww, "ModulationFrequency" );
			var it2 = Bta.readRegister( bww, "IntegrationTime" );

			#pragma warning disable CS0612
			// Sets the offset frame rate and frame mode; these are among the registers backed up
			// above.
			Bta.setBasics(
				bww,
				Config.f( Extras.Key.OffsetFrameRate, bww ),
				FrameMode.Rgb0Nir1
			);
			#pragma warning restore CS0612

			// Enable PMCLK3_P/N
			Bta.writeRegister( bww, LorvedorRegisterName.DevConfig01, (ulong) offsetDevConfig1 );

			// Pairs frequency i with offset integration time i; both lists must have at least as
			// many entries as the frequency list.
			for ( var i = 0; i < modulationFrequencies.Count; i++ ) {
				Log.beginAction( bww, ( modulationFrequencies[i] / 1000000.0 ) + "MHz" );

				#pragma warning disable CS0612
				Bta.setBasics(
					bww,
					null,
					null,
					modulationFrequencies[i],
					offsetIntegrationTimes[i],
					null );
				#pragma warning restore CS0612

				Log.beginAction( bww, "Sending command" );

				// Unlike the FPN commands, this write and its poll use the default logging.
				Bta.writeRegister( bww, LorvedorRegisterName.CalibCommand, 19, false );
				Bta.pollCalibStatusForOperationDone( bww );

				// Reads the offset the command produced; 0 is treated as a failed calibration.
				double newOffset = Bta.getOffset( bww, LogEn.Off );
				Check.notEqual( bww, newOffset, 0, "Offset calibration resulted in unchanged zero offset!" );

				// The result line is tagged with the frequency, e.g. "#offsetresult20000000: "
				// followed by mmString of the offset.
				Log.appendResult( bww, "#offsetresult" + modulationFrequencies[i] + ": " + ExtensionMethods.mmString( newOffset ) );
				Log.appendOk( bww );
			}

			Bta.writeRegister( bww, fr1 );
			Bta.writeRegister( bww, imageDataFormatBackup );
			Bta.writeRegister( bww, mf1 );
			Bta.writeRegister( bww, it2 );

			Log.appendOk( bww );
		}

		/// <summary>
		/// Checks offset calibration per frequency: averages 15 distance frames cut with
		/// cutToRoi(2, 2) and requires the pixels to match VerifyOffsetIntendedDistance within
		/// VerifyOffsetTolerance.
		/// </summary>
		internal static void verifyOffset( BatchWorkerWindow bww ) {
			Log.beginAction( bww, "Vverifying offset calibration" );

			var modulationFrequencies       = Config.uil( Extras.Key.ModulationFrequencyList,       bww );
			var offsetIntegrationTimes      = Config.uil( Extras.Key.OffsetIntegrationTimeList,     bww );
			var offsetTolerance             = Config.d( Extras.Key.VerifyOffsetTolerance,           bww );

			#pragma warning disable CS0612
			// Uses the same frame rate as the offset calibration, so the check runs at the
			// settings the offset was calibrated with.
			Bta.setBasics( bww, Config.f( Extras.Key.OffsetFrameRate, bww ), FrameMode.Rgb0Nir1 );
			#pragma warning restore CS0612

			for ( var i = 0; i < modulationFrequencies.Count; i++ ) {
				Log.beginAction( bww, ( modulationFrequencies[i] / 1000000.0 ) + "MHz" );

				#pragma warning disable CS0612
				// null leaves the last slot empty here, unlike the FPPN routines, which pass 0
				// there.
				Bta.setBasics(
					bww,
					null,
					null,
					modulationFrequencies[i],
					offsetIntegrationTimes[i],
					null );
				#pragma warning restore CS0612

				var frames = Bta.getFrames( bww, 15, 3000 );
				frames = Frame.retain( bww, frames, ChannelId.Distance );
				// After the cut, getAverageFrames is given 0 for the inner-ROI argument.
				frames = Frame.cutToRoi( bww, frames, 2, 2 );

				var frame = Frame.getAverageFrames( bww, frames, 0, "#offsetcheck1_" + modulationFrequencies[i] );

				// The intended distance comes in as a config uint, not as a measured average as in
				// verifyFppn.
				Check.pixelValues(
					bww, frame, Config.ui( Extras.Key.VerifyOffsetIntendedDistance, bww ),
					offsetTolerance,
					0,
					"#offsetcheck2_" + modulationFrequencies[i]
				);

				Log.appendOk( bww );
			}

			Log.appendOk( bww );
		}

		/// <summary>
		/// Automatic intrinsic calibration. A pan-tilt camera stage and a rotating chessboard
		/// target are driven by a per-frame state machine fed from the frameArrived event.
		/// Consecutive lensconfs with the same resolution form a group that is captured together at
		/// each pose. Each group visits 12 camera positions, each with numTargetPositions[position]
		/// target rotations. imagePointsList[i] receives the corner sets captured for lensconfs[i],
		/// and resolutions[i] the channel size first seen for it. The method returns once every
		/// group is done; finally blocks stop the motors, switch the LED spots off, restore RGB
		/// registers and unsubscribe the handler.
		/// </summary>
		internal static void intrinsicAuto(
			BatchWorkerWindow bww,
			int edgeCountHor,
			int edgeCountVert,
			float squareSize,
			double ampTarget,
			double brightenRadialFactor,
			List<Lensconf> lensconfs,
			int comPortPanTilt,
			out List<List<PointF[]>> imagePointsList,
			out List<Point> resolutions ) {

			Log.beginAction( bww, "Calibrate intrinsic auto start" );

			// The third arguments, 1 and 2, are the same values the static stop calls below pass
			// for the camera and for the target on the shared COM port.
			var panTiltCam = new PanTiltCam( bww, comPortPanTilt, 1 );
			var panTiltTarget = new PanTiltTarget( bww, edgeCountHor, edgeCountVert, comPortPanTilt, 2, 5, 1 );

			// One entry per lensconf in each list; Point.Empty (0, 0) marks a resolution not seen
			// yet.
			imagePointsList = new List<List<PointF[]>>();
			resolutions = new List<Point>();

			var lorvedorMetadataCorners = new List<List<LorvedorMetadata>>();

			for (var i=0; i<lensconfs.Count; i++)
			{
				imagePointsList.Add( new List<PointF[]>() );
				resolutions.Add( Point.Empty );
				lorvedorMetadataCorners.Add( new List<LorvedorMetadata>() );
			}

			// ToF lensconfs read ChannelId.Pixels, RGB ones ChannelId.Rgb; each type present adds
			// one viewer view.
			var anyToF      = lensconfs.Any( x => x.channelId == ChannelId.Pixels );
			var anyRgb      = lensconfs.Any( x => x.channelId == ChannelId.Rgb );

			// Both view types use "ViewPixels" and differ only in the sub-channel, Amplitude or
			// Color.
			var viewChannels = new List<string>();
			var subChannels = new List<string>();
			if ( anyToF ) {
				viewChannels.Add( "ViewPixels" );
				subChannels .Add( "Amplitude" );
			}
			if ( anyRgb ) {
				viewChannels.Add( "ViewPixels" );
				subChannels .Add( "Color" );
			}

			// viewer

			var devInfo    = Bta.getDeviceInfo( bww );
			var adapter    = new LorvedorTofApiDataAdapter( devInfo.deviceType );
			var extras     = new Extras();

			extras.setList( Extras.Key.VisualizerViewChannel, viewChannels );
			// The remaining visualizer lists always have two entries, even when only one view is
			// configured.
			extras.setList( Extras.Key.VisualizerViewIp      , new[] { "" , "" } );
			extras.setList( Extras.Key.VisualizerViewSub     , subChannels );
			extras.setList( Extras.Key.VisualizerColorPalette, new[] { LorvedorColorPalette.Monochrome, LorvedorColorPalette.Monochrome } );
			extras.setList( Extras.Key.VisualizerFilterFlags , new[] { "default", "default" });
			extras.setList( Extras.Key.VisualizerBrightenHist, new[] { ColorMapAdaption.fixedOnZero_, ColorMapAdaption.fixedOnZero_ } );
			extras.setList( Extras.Key.VisualizerBrightenFlag, new[] { false, false } );

			// The viewer is closed only when the capture sequence completes, before the return
			// inside the loop.
			var viewer = Gui.showVisualizer( bww, adapter, extras );

			// wait for first frame

			LorvedorFrame frameThatArrived = null;

			// The handler only stores the latest frame; the loop reads this field once per pass,
			// so it works on the newest frame and skips any that arrived in between.
			var frameArrivedHandler = new LorvedorTofApiBase.FrameArrivedHandler(( frameTemp ) => {
				frameThatArrived = frameTemp;
			});

			// Removed in the outer finally, so the handler does not outlive the method on return
			// or exception.
			bww.lorvedorTofApi.frameArrived += frameArrivedHandler;

			try {
				// Waits up to 4 s in 100 ms steps for a first frame; if none arrives, the
				// Check.notNull in the loop reports it.
				var until = DateTime.Now.Add( TimeSpan.FromSeconds( 4 ) );
				while ( DateTime.Now < until ) {
					System.Threading.Thread.Sleep(100);
					if ( frameThatArrived != null ) {
						break;
					}
				}

				// Register objects are copied into backups before any field is changed; the
				// backups are written back in the inner finally, but only when an RGB lensconf is
				// present.
				var resolutionRegister = Bta.readRegister( bww, LorvedorRegisterName.RgbProperty );
				var resolutionBackup = new LorvedorRegister( resolutionRegister );
				var rgbSensorControlRegister = Bta.readRegister( bww, "ColorSensorControl" );
				var rgbSensorControlBackup = new LorvedorRegister( rgbSensorControlRegister );
				var rgbSensorGainRegister = Bta.readRegister( bww, "ColorSensorGain" );
				var rgbSensorGainBackup = new LorvedorRegister( rgbSensorGainRegister );
				var rgbSensorExposureRegister = Bta.readRegister( bww, "ColorSensorExposure" );
				var rgbSensorExposureBackup = new LorvedorRegister( rgbSensorExposureRegister );

				// LED spots are switched on for the whole capture and off again in the inner
				// finally.
				LabJack.writeDigital( bww, LabJack.Pin.OutPowerLedSpots, true );

				try {

					// With an RGB lensconf: DevConfig is set to 0, JPEG is off, the resolution is
					// set to the first lensconf's, auto exposure/gain is off and gain 25 and
					// exposure 460 are fixed, then 15 fps in Rgb1 mode. Without one, Rgb0Nir1 mode
					// at 15 fps.
					if ( anyRgb ) {
						Bta.writeRegister( bww, LorvedorRegisterName.DevConfig, new double[] { 0 }, false );

						resolutionRegister["JpegEnable"] = 0;
						resolutionRegister["Resolution"] = (double)lensconfs[0].resolution;
						resolutionRegister["FrameRate"] = 0;

						Bta.writeRegister( bww, resolutionRegister );

						rgbSensorControlRegister["AecAgcEnable"] = 0;

						Bta.writeRegister( bww, rgbSensorControlRegister );

						rgbSensorGainRegister["ColorSensorGain"] = 25;

						Bta.writeRegister( bww, rgbSensorGainRegister );

						rgbSensorExposureRegister["ColorSensorExposure"] = 460;

						Bta.writeRegister( bww, rgbSensorExposureRegister );

						#pragma warning disable CS0612
						Bta.setBasics( bww, 15, FrameMode.Rgb1, null, null, null );
						#pragma warning restore CS0612
					} else {
						#pragma warning disable CS0612
						Bta.setBasics( bww, 15, FrameMode.Rgb0Nir1, null, null, null );
						#pragma warning restore CS0612
					}

					// One entry per camera position; index2 wraps at 12, matching the 12 entries.
					// Entry n means n target rotations spaced 360 / n degrees apart in integer
					// division: 8 gives 45, 6 gives 60, 4 gives 90. Summed, each lensconf gets
					// 8+8+6*6+4*4 = 68 captures.
					int[] numTargetPositions = new[] { 8, 8, 6, 6, 6, 6, 6, 6, 4, 4, 4, 4 };
					// Tracks the integration time last set, so exposure is adjusted only on frames
					// taken with it.
					uint integrationtime = Bta.getIntegrationTime( bww );

					DateTime nextViewerUpdate = DateTime.Now;
					DateTime nextDoorTrayCheck = DateTime.Now;
					// Set when the door/tray condition is first seen, so motors are stopped and
					// the message shown once per episode rather than on every pass.
					bool doorOrTrayOpenOrTrayNotIn = false;

					Stage currentStage = Stage.Prepare;
					// index1 is the first lensconf of the current group, index3 the offset inside
					// that group, index2 the camera position (0 to 11), and index4 the target
					// rotation at that position.
					int index1 = 0; int index2 = 0; int index3 = 0; int index4 = 0;
					// zAngleBase is the target rotation in degrees, NaN until the Prepare stage
					// snaps it; dateTimeSleepUntil at MinValue means no timer is running.
					double zAngleBase = double.NaN;
					DateTime dateTimeSleepUntil = DateTime.MinValue;

					// lensconfIndex is kept equal to index1 + index3 wherever either index
					// changes.
					int lensconfIndex = index1 + index3;

					bool doorOpen = Box.isDoorOpen(bww, LogEn.Off);
					bool trayIn = Box.isTrayIn( bww, LogEn.Off);

					while ( true ) {
						// Remembers the lensconf this frame is processed for, because TakePic may
						// advance lensconfIndex before the viewer update below uses it.
						var lensconfIndexBefore = lensconfIndex;

						// Door and tray are polled at most every 500 ms, not on every frame.
						if (DateTime.Now > nextDoorTrayCheck)
						{
							doorOpen = Box.isDoorOpen( bww, LogEn.Off );
							trayIn = Box.isTrayIn( bww, LogEn.Off );
							nextDoorTrayCheck = DateTime.Now.Add(TimeSpan.FromMilliseconds(500));
						}

						// While the door is open or the tray is out, both stages are stopped once,
						// a status message is shown, and the loop sleeps in 200 ms steps without
						// advancing the state machine; currentStage is kept as it was.
						if ( doorOpen || !trayIn)
						{
							if (!doorOrTrayOpenOrTrayNotIn)
							{
								doorOrTrayOpenOrTrayNotIn = true;
								PanTiltCam.stop( bww, comPortPanTilt, 1 );
								PanTiltTarget.stop( bww, comPortPanTilt, 2 );

								Gui.setStatus( bww, "Door is open or tray is not fully pushed in." + Utils.nl + "- Push the tray in" + Utils.nl + "- Close the door" );
							}
							System.Threading.Thread.Sleep( 200 );
							continue;
						}

						// Clears the message once door and tray are back in order.
						if (doorOrTrayOpenOrTrayNotIn)
						{
							Gui.setStatus( bww, "" );
							doorOrTrayOpenOrTrayNotIn = false;
						}

						// Takes one snapshot of the shared field so the whole pass works on a
						// single frame even if the handler replaces it meanwhile.
						var frame = frameThatArrived;
						Check.notNull( bww, frame, "Calibrate.intrinsicTofRgbAuto: no frame!" );

						// A frame more than 1 s old stops both stages and skips the pass; the loop
						// goes straight to the next pass with no sleep.
						if (frame.timeStampLocal < DateTime.Now.Subtract(TimeSpan.FromSeconds(1)))
						{
							panTiltCam.stop();
							panTiltTarget.stop();

							Log.beginAction( bww, "frame is over 1 second old!" );
							continue;
						}

						// The active lensconf's channel is taken out of the frame; the rest of the
						// frame is kept for saving and for the viewer overlays.
						var channelIndex = frame.indexOf( lensconfs[lensconfIndex].channelId );
						var channel = frame.channels[channelIndex];
						frame = frame.removeChannel( lensconfs[lensconfIndex].channelId );

						// An empty channel (xRes or yRes 0) re-applies Rgb1 mode and retries after
						// 250 ms.
						if ( channel.xRes == 0 || channel.yRes == 0 ) {
							#pragma warning disable CS0612
							Bta.setBasics( bww, null, FrameMode.Rgb1, null, null, null );
							#pragma warning restore CS0612
							System.Threading.Thread.Sleep( 250 );
							continue;
						}

						// The first frame of each lensconf fixes its resolution. A later mismatch
						// in both axes rewrites the resolution register from the active lensconf
						// and retries.
						if ( resolutions[lensconfIndex].X == 0 && resolutions[lensconfIndex].Y == 0 ) {
							resolutions[lensconfIndex] = new Point( channel.xRes, channel.yRes );
						} else if ( resolutions[lensconfIndex].X != channel.xRes && resolutions[lensconfIndex].Y != channel.yRes ) {
							resolutionRegister["Resolution"] = (double)lensconfs[lensconfIndex].resolution;
							Bta.writeRegister( bww, resolutionRegister, true, LogEn.Off );
							#pragma warning disable CS0612
							Bta.setBasics( bww, null, FrameMode.Rgb1, null, null, null );
							#pragma warning restore CS0612
							System.Threading.Thread.Sleep( 250 );
							continue;
						}

						// ToF pixel data is brightened radially with brightenRadialFactor around
						// the image centre (0.5, 0.5) before corner detection.
						if ( channel.id == ChannelId.Pixels ) {
							channel = channel.brightenRadial( brightenRadialFactor, 0.5, 0.5 );
						}

						List<PointF> chessboardCorners = null;
						// Detection is skipped while backing off. Losing the board during TakePic
						// sends the machine back to GoToPosition1 so the camera re-aims.
						if ( currentStage != Stage.BackOff ) {
							chessboardCorners = Cv.findChessBoardCorners( channel, edgeCountHor, edgeCountVert );
							if ( chessboardCorners == null && currentStage == Stage.TakePic ) {
								currentStage = Stage.GoToPosition1;
							}
						}

						// A frame with detected corners carries them as a green overlay on the
						// active channel.
						if ( chessboardCorners != null ) {
							channel = new LorvedorChannel( channel, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
								new[]{ LorvedorMetadata.fromChessboardCorners( chessboardCorners, Color.LawnGreen ) }
							);
						}

						// Auto exposure on ToF frames taken with the current setting: new =
						// min(7500, current * ampTarget / brightness), applied only if it differs
						// by more than 9%. Example: 1000 * 800 / 400 gives 2000, a 100% change, so
						// it is set; with brightness 780 it gives 1025, a 2.5% change, so it is
						// kept.
						if ( channel.id == ChannelId.Pixels && chessboardCorners != null && integrationtime == channel.integrationTime) {
							var brightness = Cv.getChessboardBrightness(channel, chessboardCorners, edgeCountHor, edgeCountVert);
							var newIntegrationTime = Math.Min( 7500u, (uint)( channel.integrationTime * ampTarget / brightness ) );
							if ( Math.Abs( (double)integrationtime - newIntegrationTime ) / integrationtime > 0.09 ) {
								Bta.setIntegrationTime( bww, newIntegrationTime );
								integrationtime = newIntegrationTime;
							}
						}

						// Prepare waits for a visible board, snaps its orientation to the nearest
						// target angle for the current position, turns the target there and enters
						// BackOff.
						if ( currentStage == Stage.Prepare ) {
							if ( chessboardCorners != null ) {
								zAngleBase = getNearestAngle( Cv.getChessboardOrientation( chessboardCorners, edgeCountHor, edgeCountVert ), 360 / numTargetPositions[index2] );
								panTiltTarget.goAbsolute( chessboardCorners, zAngleBase );
								currentStage = Stage.BackOff;
							}
						  } else if ( currentStage == Stage.GoToPosition1 ) {
							// GoToPosition1 sends the camera toward position index2 for this
							// resolution; GoToPosition2 then waits until both stages report
							// arrival.
							panTiltCam.goTo( channel.xRes, channel.yRes, index2 );
							currentStage = Stage.GoToPosition2;

						  } else if ( currentStage == Stage.Stabilize1 ) {
							// Stabilize1 stops the camera twice, 250 ms apart, and starts a 1 s
							// timer that Stabilize2 waits out before TakePic.
							panTiltCam.stop();
							System.Threading.Thread.Sleep( 250 );
							panTiltCam.stop();

							dateTimeSleepUntil = DateTime.Now.Add( TimeSpan.FromSeconds( 1 ) );
							currentStage = Stage.Stabilize2;

						  } else if ( currentStage == Stage.TakePic ) {
							// Pinhole lensconfs capture whenever the board is visible; fisheye
							// ones must first pass testFrameForIntrinsicCalibration against the
							// corner sets already collected for that lensconf.
							var continue2 = true;
							if ( lensconfs[lensconfIndex].useFisheye ) {
								continue2 = Cv.testFrameForIntrinsicCalibration( bww, resolutions[lensconfIndex].X, resolutions[lensconfIndex].Y, chessboardCorners, imagePointsList[lensconfIndex], edgeCountHor, edgeCountVert, squareSize, true);
							}

							if ( !continue2 ) {

								// A rejected fisheye view backs the camera off by 0.3 along one of
								// two axes, alternating by index4 parity (even: first axis, odd:
								// second), and then retries through IncreaseLimit and Stabilize1
								// without re-aiming.
								if (index4 % 2 == 0) panTiltCam.backOff( index2, 0.3, 0 );
								else panTiltCam.backOff(index2, 0, 0.3);
								currentStage = Stage.IncreaseLimit;
							} else {
								Log.beginAction(bww, "Take pic:  lensconfIndOuter=" + index1 + "  camPosInd=" + index2 + "  lensconfIndInner=" + index3 + "  targetPosInd=" + index4);

								// Stores the raw corners for calibration and a rectangle outline
								// for the viewer overlay of this lensconf.
								imagePointsList[lensconfIndex].Add( chessboardCorners.ToArray() );
								lorvedorMetadataCorners[lensconfIndex].Add( LorvedorMetadata.fromRectangle( Cv.getChessboardCorners( chessboardCorners.ToList(), edgeCountHor, edgeCountVert ), Color.YellowGreen ) );

								// File names combine channel type, resolution and model, e.g.
								// "tof_320x240_intrinsic_pinhole.bltstream" for a 320x240 ToF
								// pinhole lensconf.
								File.saveBltstream(
									bww,
									(lensconfs[lensconfIndex].channelId == ChannelId.Pixels ? "tof" : "rgb") +
									"_" + resolutions[lensconfIndex].X + "x" + resolutions[lensconfIndex].Y +
									"_intrinsic_" + ( lensconfs[lensconfIndex].useFisheye ? "fisheye" : "pinhole" ) + ".bltstream",
									new LorvedorFrame( frame, channel ),
									LogEn.Off
								);

								// Kept because index2 may advance below, while the back-off must
								// start from the position just used.
								var index2before = index2;

								// Advancing: the next lensconf in the group comes first. At the
								// group's end (list end or a resolution change), index3 resets and
								// the target rotation advances. After the last rotation, the
								// camera position advances. After 12 positions, index1 skips past
								// the group, and running off the list closes the viewer and
								// returns. Example with resolutions [A, A, B]: lensconfs 0 and 1
								// form a group; the do-while then moves index1 from 0 to 1 (still
								// A) to 2 (B), and lensconf 2 is the next group.
								index3++;
								lensconfIndex = index1 + index3;

								if ( lensconfIndex == lensconfs.Count || lensconfs[lensconfIndex].resolution != lensconfs[lensconfIndex - 1].resolution ) {
									index3 = 0;
									lensconfIndex = index1 + index3;

									index4++;
									if ( index4 == numTargetPositions[index2] ) {
										index4 = 0;

										index2++;
										if ( index2 == 12 ) {
											index2 = 0;

											do {
												index1++;
												lensconfIndex = index1 + index3;
											} while ( lensconfIndex < lensconfs.Count && lensconfs[lensconfIndex].resolution == lensconfs[lensconfIndex - 1].resolution );

											if ( lensconfIndex == lensconfs.Count ) {
												Gui.closeWindow( bww, viewer );
												return;
											}
										}
									}
								}

								// portChange is true at index 0 or when the channel type differs
								// from the previous lensconf; the || in the next condition
								// short-circuits, so lensconfs[-1] is never read.
								var portChange = !( lensconfIndex != 0 && lensconfs[lensconfIndex].channelId == lensconfs[lensconfIndex - 1].channelId );

								// When neither channel nor resolution changes, the stage stays
								// TakePic and the next frame is captured for the next lensconf at
								// the same pose.
								if ( portChange || lensconfs[lensconfIndex].resolution != lensconfs[lensconfIndex - 1].resolution ) {
									if ( lensconfs[lensconfIndex].channelId != ChannelId.Pixels ) {
										// The RGB resolution register is rewritten only when its
										// value differs from the next lensconf's resolution.
										if ( resolutionRegister["Resolution"] != lensconfs[lensconfIndex].resolution ) {
											resolutionRegister["Resolution"] = (double)lensconfs[lensconfIndex].resolution;
											Bta.writeRegister( bww, resolutionRegister, true, LogEn.Off );
											#pragma warning disable CS0612
											Bta.setBasics( bww, null, FrameMode.Rgb1, null, null, null );
											#pragma warning restore CS0612
										}
									}

									// At a new camera position (index4 0) the target is re-snapped
									// from the board's current orientation and the camera backs
									// off 3.5 and 1 from the previous position. Otherwise the
									// target turns one step, e.g. 300 + 90 = 390, wrapped to 30.
									// Both happen only at a group's first lensconf (index3 0).
									if ( index4 == 0 ) {
										if ( index3 == 0 ) {
											zAngleBase = getNearestAngle( Cv.getChessboardOrientation( chessboardCorners, edgeCountHor, edgeCountVert ), 360 / numTargetPositions[index2] );
											panTiltTarget.goAbsolute( chessboardCorners, zAngleBase );

											panTiltCam.backOff( index2before, 3.5, 1 );
										}
									  } else {
										if ( index3 == 0 ) {
											zAngleBase += 360 / numTargetPositions[index2];
											if (zAngleBase > 360) zAngleBase -= 360;
											panTiltTarget.goAbsolute( chessboardCorners, zAngleBase );
										}
									}

									currentStage = Stage.BackOff;
								}
							}
						  } else if ( currentStage == Stage.GoToPosition2 ) {
							// GoToPosition2 advances only when the camera (given the current
							// corners) and the target both report arrival.
							var cameraAtPosition = panTiltCam.notify( chessboardCorners );
							var targetAtPosition = panTiltTarget.notify();
							if ( cameraAtPosition && targetAtPosition ) currentStage = Stage.Stabilize1;

						  } else if ( currentStage == Stage.Stabilize2 ) {
							if ( dateTimeSleepUntil != DateTime.MinValue && DateTime.Now > dateTimeSleepUntil ) {
								dateTimeSleepUntil = DateTime.MinValue;
								currentStage = Stage.TakePic;
							}
						  } else if ( currentStage == Stage.BackOff || currentStage == Stage.IncreaseLimit ) {
							// Both stages must report arrival; after BackOff the camera is
							// re-aimed (GoToPosition1), after IncreaseLimit the picture is retaken
							// after settling (Stabilize1).
							var cameraAtPosition = panTiltCam.notify( chessboardCorners );
							var targetAtPosition = panTiltTarget.notify();
							if ( cameraAtPosition && targetAtPosition ) {
								if ( currentStage == Stage.BackOff ) {
									currentStage = Stage.GoToPosition1;
								  } else if ( currentStage == Stage.IncreaseLimit ) {
									currentStage = Stage.Stabilize1;
								}
							}
						}

						// The viewer is fed at most every 100 ms; the state machine itself runs on
						// every frame.
						if ( DateTime.Now > nextViewerUpdate ) {

							// Adds the stored corner overlays of every lensconf on another channel
							// whose resolution matches its recorded one. The active lensconf's
							// channel, taken out of the frame above, is added separately below.
							for (var i=0; i<lensconfs.Count; i++)
							{
								if (i==lensconfIndexBefore || lensconfs[i].channelId == lensconfs[lensconfIndexBefore].channelId)
									continue;

								var c = frame.channels[frame.indexOf( lensconfs[i].channelId ) ];
								if (c.xRes != resolutions[i].X || c.yRes != resolutions[i].Y)
									continue;

								frame = frame.removeChannel( lensconfs[i].channelId );
								foreach( var bcc in lorvedorMetadataCorners[i] )
									c = c.addMetadata( bcc );
								frame = frame.addChannel( c );
							}

							// The active channel gets every outline captured so far for the
							// lensconf this pass handled, then goes back into the frame.
							foreach( var bcc in lorvedorMetadataCorners[lensconfIndexBefore] )
								channel = channel.addMetadata( bcc );

							frame = frame.addChannel( channel );

							adapter.feed( frame );

							nextViewerUpdate = DateTime.Now.Add( TimeSpan.FromMilliseconds( 100 ) );
						}
					}
				} finally {
					// Runs on return and on exceptions: stages stop, LED spots go off, and RGB
					// registers get their backups when any RGB lensconf was configured.
					panTiltCam.stop();
					panTiltTarget.stop();

					LabJack.writeDigital( bww, LabJack.Pin.OutPowerLedSpots, false );

					if ( anyRgb ) {
						Bta.writeRegister( bww, resolutionBackup, false );
						Bta.writeRegister( bww, rgbSensorControlBackup, false );
						Bta.writeRegister( bww, rgbSensorGainBackup, false );
						Bta.writeRegister( bww, rgbSensorExposureBackup, false );
					}
				}
			} finally {
				// Unsubscribes the handler after the inner cleanup, whatever happened in the loop.
				bww.lorvedorTofApi.frameArrived -= frameArrivedHandler;
			}
		}

		/// <summary>
		/// Automatic extrinsic calibration for each lensconf in order. It collects 20 frames in
		/// which the chessboard is found on that lensconf's channel, then computes the extrinsic
		/// data from them, the four object points and intData[index]. intData must be indexed in
		/// parallel to lensconfs; extData receives one entry per lensconf in the same order. The
		/// RGB property register is restored and the LED spots switched off in a finally block.
		/// </summary>
		internal static void extrinsicAuto( BatchWorkerWindow bww, int edgeCountHor, int edgeCountVert, MCvPoint3D32f opC1, MCvPoint3D32f opC2, MCvPoint3D32f opC3, MCvPoint3D32f opC4,
			List<Lensconf> lensconfs, List<IntrinsicData> intData, uint integrationtime, out List<ExtrinsicData> extData ) {

			var resolutions = new List<Point>();

			for (var i=0; i<lensconfs.Count; i++)
			{
				resolutions.Add( Point.Empty );
			}
			extData = new List<ExtrinsicData>();

			// Backed up outside the try and written back in the finally even when no RGB lensconf
			// is present.
			var resolutionRegister = Bta.readRegister( bww, LorvedorRegisterName.RgbProperty );
			var resolutionBackup = new LorvedorRegister( resolutionRegister );

			try {
				var anyToF = lensconfs.Any( x => x.channelId == ChannelId.Pixels );
				var anyRgb = lensconfs.Any( x => x.channelId == ChannelId.Rgb );

				var viewChannels = new List<string>();
				var subChannels  = new List<string>();
				if ( anyToF ) {
					viewChannels.Add( "ViewPixels" );
					subChannels .Add( "Amplitude" );
				}
				if ( anyRgb ) {
					viewChannels.Add( "ViewPixels" );
					subChannels .Add( "Color" );
				}

				// viewer

				var adapter    = new LorvedorTofApiDataAdapter( bww.lorvedorTofApi.deviceType );
				var extras     = new Extras();

				extras.setList( Extras.Key.VisualizerViewChannel, viewChannels );
				extras.setList( Extras.Key.VisualizerViewIp      , new[] { "" , "" } );
				extras.setList( Extras.Key.VisualizerViewSub     , subChannels );
				extras.setList( Extras.Key.VisualizerColorPalette, new[] { LorvedorColorPalette.Monochrome, LorvedorColorPalette.Monochrome } );
				extras.setList( Extras.Key.VisualizerFilterFlags , new[] { "default", "default" });
				extras.setList( Extras.Key.VisualizerBrightenHist, new[] { ColorMapAdaption.fixedOnZero_, ColorMapAdaption.fixedOnZero_ } );
				extras.setList( Extras.Key.VisualizerBrightenFlag, new[] { false, false } );

				var viewer = Gui.showVisualizer( bww, adapter, extras );

				// With an RGB lensconf the RGB stream is configured as in intrinsicAuto, but
				// without the sensor gain/exposure changes; both branches pass the given
				// integration time.
				if ( anyRgb ) {
					LabJack.writeDigital( bww, LabJack.Pin.OutPowerLedSpots, true );

					Bta.writeRegister( bww, LorvedorRegisterName.DevConfig, new double[] { 0 }, false );

					resolutionRegister["JpegEnable"] = 0;
					resolutionRegister["Resolution"] = (double)lensconfs[0].resolution;
					resolutionRegister["FrameRate"] = 0;

					Bta.writeRegister( bww, resolutionRegister );

					#pragma warning disable CS0612
					Bta.setBasics( bww, 15, FrameMode.Rgb1, null, integrationtime, null );
					#pragma warning restore CS0612
				} else {
					#pragma warning disable CS0612
					Bta.setBasics( bww, 15, FrameMode.Rgb0Nir1, null, integrationtime, null );
					#pragma warning restore CS0612
				}

				// Lensconfs are processed one after another with the stages fixed; only frames
				// differ between the 20 detections.
				for (var index=0; index<lensconfs.Count; index++)
				{
					Gui.setStatus( bww, "Extrinsic calibration for " + lensconfs[index].channelId );

					var imagePoints = new List<PointF[]>();

					while (imagePoints.Count < 20)
					{
						LorvedorFrame frame = null;
						// Any exception from getFrame is dropped, leaving frame null; the pass
						// then only sleeps 150 ms.
						try {
							frame = Bta.getFrame( bww, 3000, null, LogEn.Off );
						} catch {}

						if (frame != null)
						{
							var channelIndex = frame.indexOf( lensconfs[index].channelId );
							var channel = frame.channels[channelIndex];
							frame = frame.removeChannel( lensconfs[index].channelId );

							// The first frame fixes the lensconf's resolution; a later change in
							// both axes aborts with TestFailedException.
							if ( resolutions[index].X == 0 && resolutions[index].Y == 0 ) {
								resolutions[index] = new Point( channel.xRes, channel.yRes );
							} else if ( resolutions[index].X != channel.xRes && resolutions[index].Y != channel.yRes ) {
								throw new TestFailedException( "Resolution changed midst calibration" );
							}

							var chessboardCorners = Cv.findChessBoardCorners( channel, edgeCountHor, edgeCountVert );
							// Without a board, the viewer gets the frame minus the active channel,
							// and the pass waits 150 ms here plus another 150 ms after the if
							// block.
							if ( chessboardCorners == null ) {
								adapter.feed( frame );
								System.Threading.Thread.Sleep( 150 );
								continue;
							}
							imagePoints.Add( chessboardCorners.ToArray() );

							channel = new LorvedorChannel( channel, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
								new[]{ LorvedorMetadata.fromChessboardCorners( chessboardCorners, Color.YellowGreen ) }
							);

							// Every accepted detection is saved under the same per-type file name.
							File.saveBltstream(
								bww,
								(lensconfs[index].channelId == ChannelId.Pixels ? "tof" : "rgb") + "_extrinsic.bltstream",
								new LorvedorFrame( frame, channel ),
								LogEn.Off
							);

							frame = frame.addChannel( channel );

							adapter.feed( frame );
						}

						System.Threading.Thread.Sleep( 150 );
					}

					// Passes the 20 corner sets with 1 and the four object points; intData[index]
					// must belong to lensconfs[index].
					var extDataTemp = Cv.calcExtrinsicData(
						bww, resolutions[index].X, resolutions[index].Y,
						edgeCountHor, edgeCountVert, imagePoints, 1,
						opC1, opC2, opC3, opC4, intData[index] );

					extData.Add( extDataTemp );

					Gui.setStatus( bww, "" );
				}

				// Closed on the success path only; the finally does not close it.
				Gui.closeWindow( bww, viewer );
			} finally {
				Bta.writeRegister( bww, resolutionBackup, false );
				LabJack.writeDigital( bww, LabJack.Pin.OutPowerLedSpots, false );
			}

		}

		/// <summary>
		/// Tunes the offset on Z data per frequency in a closed loop. It averages 50 frames of the
		/// Z channel after cutToRoi(2, 2) and sets offset = round(intended - measured + current
		/// offset), repeating until the new offset is within 3 of the current one. Example:
		/// intended 1000, measured 990, current 20 gives 30; the change of 10 is applied, and the
		/// loop measures again.
		/// </summary>
		internal static void offsetZ( BatchWorkerWindow bww ) {
			Log.beginAction( bww, "Calibrate offset on Z data" );

			var modulationFrequencies  = Config.uil( Extras.Key.ModulationFrequencyList,    bww );
			var offsetIntegrationTimes = Config.uil( Extras.Key.OffsetIntegrationTimeList,  bww );
			var frameRate              = Config.f( Extras.Key.OffsetFrameRate,              bww );

			#pragma warning disable CS0612
			// VertexAndRgbSum mode is what provides the Z channel retained below.
			Bta.setBasics( bww, frameRate, FrameMode.VertexAndRgbSum );
			#pragma warning restore CS0612

			for ( var i = 0; i < modulationFrequencies.Count; i++ ) {
				#pragma warning disable CS0612
				// Passes 0 in the last slot, the slot written with the computed offset further
				// down.
				Bta.setBasics( bww, null, null, modulationFrequencies[i], offsetIntegrationTimes[i], 0 );
				#pragma warning restore CS0612

				// j only numbers the averaging tags; the loop has no iteration limit and ends only
				// through the break.
				for ( var j = 0; true; j++ ) {
					var frames = Bta.getFrames( bww, 50, 5000, LogEn.Off );
					frames = Frame.retain( bww, frames, ChannelId.Z );
					frames = Frame.cutToRoi( bww, frames, 2, 2 );
					// The empty-string prefix leaves the tag as "#offsetcalib" followed by the
					// iteration number.
					var frame = Frame.getAverageFramesPixels(
						bww, frames,
						""       +
						"#offsetcalib" + j
					);

					// The first value of the averaged pixel result is used as the measured Z.
					var z = frame[0];

					var offsetNow = Bta.getOffset( bww, LogEn.Off );
					var offsetNew = (float)Math.Round( Config.d( Extras.Key.VerifyOffsetIntendedDistance, bww ) - z + offsetNow );

					// A change of less than 3 ends the loop for this frequency without writing the
					// new value.
					if ( Math.Abs( offsetNew - offsetNow ) < 3 ) {
						break;
					}

					#pragma warning disable CS0612
					// Only the last slot is set, leaving frame rate, mode, frequency and
					// integration time as they are.
					Bta.setBasics( bww, null, null, null, null, offsetNew );
					#pragma warning restore CS0612
					// Gives the new offset 250 ms before the next measurement.
					System.Threading.Thread.Sleep( 250 );
				}
			}
		}

		/// <summary>
		/// Verifies the Z offset per frequency: averages 25 frames of the Z channel after
		/// cutToRoi(2, 2) and checks them against VerifyOffsetIntendedDistance within
		/// VerifyOffsetTolerance, the same target offsetZ tuned to.
		/// </summary>
		internal static void verifyOffsetZ( BatchWorkerWindow bww ) {
			Log.beginAction( bww, "Verify offset calibration on Z" );

			var modulationFrequencies       = Config.uil( Extras.Key.ModulationFrequencyList,       bww );
			var offsetIntegrationTimes      = Config.uil( Extras.Key.OffsetIntegrationTimeList,     bww );

			#pragma warning disable CS0612
			Bta.setBasics( bww, Config.f( Extras.Key.OffsetFrameRate, bww ), FrameMode.VertexAndRgbSum );
			#pragma warning restore CS0612

			for ( var i = 0; i < modulationFrequencies.Count; i++ ) {
				#pragma warning disable CS0612
				Bta.setBasics( bww, null, null, modulationFrequencies[i], offsetIntegrationTimes[i], null );
				#pragma warning restore CS0612
				var frames = Bta.getFrames( bww, 25, 3000 );
				frames = Frame.retain( bww, frames, ChannelId.Z );
				frames = Frame.cutToRoi( bww, frames, 2, 2 );
				// The inner ROI size is read from the VerifyFppnInnerRoi key, shared with
				// verifyFppn.
				var frame = Frame.getAverageFrames(
					bww, frames,
					Config.i( Extras.Key.VerifyFppnInnerRoi, bww ),
					"#offsetcheck1_" + modulationFrequencies[i] );

				Check.pixelValues(
					bww, frame,
					Config.d( Extras.Key.VerifyOffsetIntendedDistance, bww ),
					Config.d( Extras.Key.VerifyOffsetTolerance, bww ), 0,
					"#offsetcheck2_" + modulationFrequencies[i]
				);
			}
		}

		/// <summary>
		/// Verifies Z at configured reference points. For each frequency it averages 50 frames,
		/// finds the valid pixel whose X/Y lies closest to each reference point's x/y, marks it in
		/// the viewer, logs the measured coordinates with the percentage deviation in Z, and checks
		/// Z against the reference within that point's tolerance. Frequencies pair with
		/// VerifyZIntegrationTimes and reference points with VerifyZTolerances, and both pairs are
		/// length-checked.
		/// </summary>
		internal static void verifyZbyXY( BatchWorkerWindow bww ) {
			#pragma warning disable CS0612
			Bta.setBasics( bww, Config.f( Extras.Key.VerifyZFrameRate, bww ), FrameMode.VertexAndRgbSum );
			#pragma warning restore CS0612

			var adapter    = new LorvedorTofApiDataAdapter( bww.lorvedorTofApi.deviceType );
			var extras     = new Extras();

			extras.set( Extras.Key.VisualizerViewChannel, "ViewPixels" );
			extras.set( Extras.Key.VisualizerViewIp      , "" );
			extras.set( Extras.Key.VisualizerViewSub     , ChannelId.Z );
			extras.set( Extras.Key.VisualizerColorPalette, LorvedorColorPalette.Monochrome );
			extras.set( Extras.Key.VisualizerFilterFlags , "default" );
			extras.set( Extras.Key.VisualizerBrightenHist, ColorMapAdaption.fixedOnZero_ );
			extras.set( Extras.Key.VisualizerBrightenFlag, false );

			var viewer = Gui.showVisualizer( bww, adapter, extras );

			var modulationFrequencies  = Config.uil( Extras.Key.ModulationFrequencyList,    bww );
			var integrationTimes       = Config.uil( Extras.Key.VerifyZIntegrationTimes,    bww );

			// refPoints[j] uses tolerances[j], so the Check.equal below requires equal counts.
			var refPoints              = CaCo.convert( Config.dll( Extras.Key.VerifyZRefPoints, bww ) );
			var tolerances             = Config.dl( Extras.Key.VerifyZTolerances, bww );

			Check.equal(
				bww, modulationFrequencies.Count, integrationTimes.Count,
				"ModulationFrequencies="        + modulationFrequencies.Count +
				" != VerifyZIntegrationTimes="  + integrationTimes.Count
			);

			Check.equal(
				bww, refPoints.Count, tolerances.Count,
				"VerifyZRefPoints="   + refPoints.Count +
				" != VerifyZTolerances="   + tolerances.Count
			);

			for ( var i = 0; i < modulationFrequencies.Count; i++ ) {
				#pragma warning disable CS0612
				Bta.setBasics( bww, null, null, modulationFrequencies[i], integrationTimes[i], null );
				#pragma warning restore CS0612

				// Waits 500 ms after the frequency change before capturing.
				System.Threading.Thread.Sleep(500);

				var frames  = Bta.getFrames( bww, 50, 5000 );

				// Int32.MaxValue is passed as the inner-ROI argument; frameRaw and allValueIds
				// come back as out values used to filter pixels below.
				var frame   = Frame.getAverageFrames(
					bww, frames, Int32.MaxValue, out var frameRaw, out var allValueIds, "#verifyZ_" + (modulationFrequencies[i] / 1000000.0) + "MHz" );

				// The averaged frame must hold X, Y and Z as channels 0, 1 and 2; each Check.equal
				// guards one position.
				var chanX = frame.channels[0];
				Check.equal( bww, chanX.id, ChannelId.X, "verifyZ: channel #0 must be X" );

				var chanY = frame.channels[1];
				Check.equal( bww, chanY.id, ChannelId.Y, "verifyZ: channel #1 must be Y" );

				var chanZ = frame.channels[2];
				Check.equal( bww, chanZ.id, ChannelId.Z, "verifyZ: channel #2 must be Z" );

				// Channel 2 of frameRaw is the per-pixel value limited by the filter in the search
				// loop.
				var chanAmp   = frameRaw.channels[2];

				for ( var j = 0; j < refPoints.Count; j++ ) {

					var refPoint = refPoints[j];

					// find frame index of coordinate that is closest to the desired reference point in x and y
					var minIndex = -1;
					var minDist = double.MaxValue;
					// Scans every pixel; skipped are NaN Z, values in Z's valuesToIgnore, pixels
					// whose allValueIds[2] entry is below 37, and pixels whose frameRaw channel-2
					// value exceeds 1% of the reference Z (20 for a reference Z of 2000).
					for ( var index = 0; index < chanX.xRes * chanX.yRes; index++ ) {
						if ( double.IsNaN( chanZ.data[index] ) || ( chanZ.valuesToIgnore != null && chanZ.valuesToIgnore.Contains( chanZ.data[index] ) ) )
							continue;

						if ( allValueIds[2][index] < 37 )
							continue;

						if ( chanAmp.data[index] > refPoint.z * .01 )
							continue;

						// The distance uses X and Y only; Z is what gets checked, not what selects
						// the pixel.
						var dist = Math.Sqrt( ( chanX.data[index] - refPoint.x ) * ( chanX.data[index] - refPoint.x ) + ( chanY.data[index] - refPoint.y ) * ( chanY.data[index] - refPoint.y ) );
						if ( dist < minDist ) {
							minIndex = index;
							minDist = dist;
						}
					}

					// No pixel passed the filters, so this reference point cannot be checked.
					if ( minIndex == -1 ) {
						throw new TestFailedException( "Reference point " + j + " cannot be located. Too many pixels invalid? StdDev too high?");
					}

					// freeze point in viewer
					var pX = minIndex % chanX.xRes;
					var pY = minIndex / chanX.xRes;

					// chanZ keeps each crosshair, so later reference points and the stream saved
					// after the loop show every point found at this frequency.
					chanZ = chanZ.addMetadata( LorvedorMetadata.fromCrossHair( new PointF(pX, pY), Color.Purple ) );
					adapter.feed( new LorvedorFrame( frames[0], chanX, chanY, chanZ, chanAmp ) );

					// log actual value
					var actual = new CaCo( chanX.data[minIndex], chanY.data[minIndex], chanZ.data[minIndex] );

					Log.beginAction( bww, "Reference point " + j + ": px(" + pX + "; " + pY + "): (" + refPoint.x + "; " + refPoint.y + "; " + refPoint.z + ")" );
					// The deviation is relative to the reference Z, e.g. actual 1010 against 1000
					// gives "1% off"; the coordinate text is padded to 42 characters to keep the
					// column aligned.
					Log.appendResult( bww, "#verifyReferencePoint_" + j + " " + ( "(" + actual.x.toString() + "; " + actual.y.toString() + "; " + actual.z.toString() + ") " ).PadRight(42) + ((actual.z - refPoint.z) / refPoint.z * 100).ToString("G4") + "% off" );

					// check actual value versus expected value
					Check.equal( bww, actual.z, refPoint.z, tolerances[j], "Z value of reference point " + j + " is " + actual.z.toString() + " " );
				}

				// Saved once per frequency, under the same file name each time.
				File.saveBltstream(
					bww, "verifyZ.bltstream",
					new LorvedorFrame( frames[0], chanX, chanY, chanZ, chanAmp ),
					LogEn.Off );
			}

			// Closed after all frequencies.
			Gui.closeWindow( bww, viewer );
		}

		/// <summary>
		/// Verifies four boxes in Z. For each frequency it averages 50 frames, keeps valid pixels
		/// whose Z lies in the configured band, sorts them into the box whose centre lies in the
		/// same quadrant, and checks each box's sample count and its mean X and Y against that
		/// centre. The pixels it counted are shown in a Sum channel and saved. A failed box check
		/// beeps before the exception is passed on.
		/// </summary>
		internal static void verifyZBoxes( BatchWorkerWindow bww ) {
			Log.beginAction( bww, "Verifying Boxes in Z" );

			#pragma warning disable CS0612
			Bta.setBasics( bww, Config.f( Extras.Key.VerifyBoxesZFrameRate, bww ), FrameMode.VertexAndRgbSum );
			#pragma warning restore CS0612

			var devInfo    = Bta.getDeviceInfo( bww );
			var adapter    = new LorvedorTofApiDataAdapter( devInfo.deviceType );
			var extras     = new Extras();

			extras.set( Extras.Key.VisualizerViewChannel, "ViewPixels" );
			extras.set( Extras.Key.VisualizerViewIp      , "" );
			extras.set( Extras.Key.VisualizerViewSub     , ChannelId.Sum );
			extras.set( Extras.Key.VisualizerColorPalette, LorvedorColorPalette.grayWhiteOnZero_ );
			extras.set( Extras.Key.VisualizerFilterFlags , "default" );
			extras.set( Extras.Key.VisualizerBrightenHist, ColorMapAdaption.auto_ );
			extras.set( Extras.Key.VisualizerBrightenFlag, false );

			var viewer = Gui.showVisualizer( bww, adapter, extras );

			var modulationFrequencies       = Config.uil( Extras.Key.ModulationFrequencyList,            bww );
			var integrationTimes            = Config.uil( Extras.Key.VerifyBoxesZIntegrationTimeList,    bww );

			// The message names VerifyZIntegrationTimes although the list compared is
			// VerifyBoxesZIntegrationTimeList.
			Check.equal(
				bww, modulationFrequencies.Count, integrationTimes.Count,
				"ModulationFrequencies="        + modulationFrequencies.Count +
				" != VerifyZIntegrationTimes="  + integrationTimes.Count
			);

			// Only pixels with Z in [midBoxMinZ, midBoxMaxZ] count toward any box.
			var midBoxMinZ = Config.d( Extras.Key.VerifyBoxesZLowerBound,            bww );
			var midBoxMaxZ = Config.d( Extras.Key.VerifyBoxesZUpperBound,            bww );
			var relCenter  = Utils.toPointF( Config.fll( Extras.Key.VerifyBoxesZCenters,             bww ) );
			var tolerance  = Config.d( Extras.Key.VerifyBoxesZTolerance,             bww );

			// Exactly four centres must be configured.
			Check.equal( bww, relCenter.Count, 4, "verifyBoxesZ: Only support for 4 boxes implemented" );

			var numMinPerSide     = Config.i( Extras.Key.VerifyBoxesZNumMinPerSide,   bww );
			var amplitudeOutliers = Config.d( Extras.Key.VerifyBoxesZMaxOutliers,     bww );

			for ( var i = 0; i < modulationFrequencies.Count; i++ ) {
				#pragma warning disable CS0612
				Bta.setBasics( bww, null, null, modulationFrequencies[i], integrationTimes[i], null );
				#pragma warning restore CS0612
				// Unlike verifyZbyXY, there is no wait between the frequency change and the
				// capture.
				var frames  = Bta.getFrames( bww, 50, 5000 );

				var frameSum   = Frame.getAverageFrames(
					bww, frames, Int32.MaxValue, out var frameRaw, out var valueIdErrors, "#verifyZ_" + (modulationFrequencies[i] / 1000000.0) + "MHz" );

				var chanX = frameSum.channels[0];
				Check.equal( bww, chanX.id, ChannelId.X, "verifyZ: channel #0 must be X" );

				var chanY = frameSum.channels[1];
				Check.equal( bww, chanY.id, ChannelId.Y, "verifyZ: channel #1 must be Y" );

				var chanZ = frameSum.channels[2];
				Check.equal( bww, chanZ.id, ChannelId.Z, "verifyZ: channel #2 must be Z" );

				// One sample list per configured centre, in the same order as relCenter.
				var minBoxCoords = new List<CaCo>[relCenter.Count];
				for ( var k = 0; k < relCenter.Count; k++ ) {
					minBoxCoords[k] = new List<CaCo>();
				}

				// NaN everywhere except pixels counted into the band, which hold their Z; the
				// array is handed to chanZ2 below to show the findings.
				var newValuesToIgnore = new double[chanX.xRes * chanX.yRes];

				for ( var index = 0; index < chanX.xRes * chanX.yRes; index++ ) {
					newValuesToIgnore[index] = double.NaN;

					var caco = new CaCo( chanX.data[index], chanY.data[index], chanZ.data[index] );

					// Same pixel filters as verifyZbyXY, except the frameRaw channel-2 limit is 2%
					// of the pixel's own Z instead of 1% of a reference Z.
					if ( double.IsNaN( caco.z ) || ( chanZ.valuesToIgnore != null && chanZ.valuesToIgnore.Contains( caco.z ) ) )
						continue;

					if ( valueIdErrors[2][index] < 37 )
						continue;

					if ( frameRaw.channels[2].data[index] > caco.z * .02 )
						continue;

					// A band pixel goes to the first centre in the same quadrant; the break keeps
					// it from counting toward a second box.
					if ( caco.z >= midBoxMinZ && caco.z <= midBoxMaxZ ) {
						newValuesToIgnore[index] = caco.z;
						for ( var j = 0; j < relCenter.Count; j++ ) {
							if ( caco.sameQuadrant( relCenter[j] ) ) {
								minBoxCoords[j].Add( caco );
								break;
							}
						}
					}
				}

				// show our findings
				var chanZ2 = new LorvedorChannel(
					chanZ, ChannelId.Sum, -1, -1, Unit.Unknown, -1, -1, newValuesToIgnore, null, null
				);

				// The frame passed to the viewer and to the file holds X, Y, Z and the findings
				// channel.
				var frame = new LorvedorFrame( frames[0], chanX, chanY, chanZ, chanZ2 );
				adapter.feed( frame );
				File.saveBltstream( bww, "verifyBoxesZ.bltstream", frame, LogEn.Off );

				try {
					// Each box is checked in order; the first failing check ends the method.
					for ( var j = 0; j < relCenter.Count; j++ ) {
						// The sample count is checked against numMinPerSide with amplitudeOutliers
						// as the tolerance argument before Average is called, which throws on an
						// empty list.
						Check.equal(
							bww,
							(double)minBoxCoords[j].Count, (double)numMinPerSide, amplitudeOutliers,
							"verifyBoxesZ: Box " + j + "/" + relCenter.Count + " was not found! (" + minBoxCoords[j].Count + " samples)"
						);

						// The box centre is the plain mean of its samples in each axis.
						var center = new CaCo(
							minBoxCoords[j].Average( a => a.x ),
							minBoxCoords[j].Average( a => a.y ),
							minBoxCoords[j].Average( a => a.z )
						);

						Log.beginAction( bww, "Box " + j + ": center (" + center.x.mmString() + "; " + center.y.mmString() + "; " + center.z.mmString() + "): (" + minBoxCoords[j].Count + " samples)" );
						Check.equal(
							bww,
							center.x, (double)relCenter[j].X, tolerance,
							"verifyBoxesZ: Box " + j + "/" + relCenter.Count + " is outside of bounds! (x)"
						 );
						// Percentages are relative to the configured centre, e.g. mean x 101
						// against 100 is 1% off.
						Log.appendResult( bww, "x: " + ( ( center.x - relCenter[j].X ) / relCenter[j].X * 100 ).percString() + " off" );

						Check.equal(
							bww,
							center.y, (double)relCenter[j].Y, tolerance,
							"verifyBoxesZ: Box " + j + "/" + relCenter.Count + " is outside of bounds! (y)"
						);
						Log.appendResult( bww, "y: " + ( ( center.y - relCenter[j].Y ) / relCenter[j].Y * 100 ).percString() + " off" );
					}
				} catch ( Exception ) {
					Utils.beep( 1000, 1000 );
					throw;
				}
			}

			// Reached only when every frequency passed.
			Gui.closeWindow( bww, viewer );

			Log.appendOk( bww );
		}

		/// <summary>
		/// Operator-driven intrinsic calibration for ToF and several RGB resolutions. Space
		/// captures the current frame, F7 cycles the RGB resolution, and F9 computes results once
		/// every list has at least one capture. Every frame with a board goes into the ToF or RGB
		/// pinhole lists; RGB corners enter the fisheye list only when
		/// testFrameForIntrinsicCalibration accepts them. Out values are assigned only on the F9
		/// path, which is the loop's only exit.
		/// </summary>
		internal static void intrinsicTofRgbManual( BatchWorkerWindow bww,
			int edgeCountHor, int edgeCountVert, float squareSize,
			List<int> resolutionIndices,
			float frameRate, uint modulationFrequency, uint integrationtime,
			out IntrinsicData intDataTof, out List<IntrinsicData> intDataRgbPinhole, out List<IntrinsicData> intDataRgbFisheye ) {

			#pragma warning disable CS0612
			Bta.setBasics( bww, frameRate, FrameMode.Rgb1, modulationFrequency, integrationtime, null );
			#pragma warning restore CS0612

			// The hotkeys stay registered until F9 completes, when they are removed again.
			Gui.addTrigger( bww, "Capture", System.Windows.Input.Key.Space, Extras.Key.HotKeyAction1 );
			Gui.addTrigger( bww, "Next RGB resolution", Key.F7, Extras.Key.HotKeyAction3 );
			Gui.addTrigger( bww, "Calibrate", Key.F9, Extras.Key.HotKeyAction4 );

			var devInfo    = Bta.getDeviceInfo( bww );
			var adapter    = new LorvedorTofApiDataAdapter( bww.lorvedorTofApi.deviceType );
			var extras     = new Extras();

			// Four views for the four channels of every frame fed below: pixels, RGB and their
			// outline copies.
			extras.setList( Extras.Key.VisualizerViewChannel, new[] { "ViewPixels", "ViewPixels", "ViewPixels", "ViewPixels" } );
			extras.setList( Extras.Key.VisualizerViewIp      , new[] { "" , "" , "" , "" } );
			extras.setList( Extras.Key.VisualizerViewSub     , new[] { "0", "1", "2", "3" } );
			extras.setList( Extras.Key.VisualizerColorPalette, new[] { LorvedorColorPalette.Monochrome, LorvedorColorPalette.Monochrome, LorvedorColorPalette.Monochrome, LorvedorColorPalette.Monochrome } );
			extras.setList( Extras.Key.VisualizerFilterFlags , new[] { "default", "default", "default", "default" });
			extras.setList( Extras.Key.VisualizerBrightenHist, new[] { ColorMapAdaption.fixedOnZero_, ColorMapAdaption.fixedOnZero_, ColorMapAdaption.fixedOnZero_, ColorMapAdaption.fixedOnZero_ } );
			extras.setList( Extras.Key.VisualizerBrightenFlag, new[] { false, false, false, false } );

			var viewer = Gui.showVisualizer( bww, adapter, extras );

			// The RGB lists are indexed by position in resolutionIndices, not by the resolution
			// value itself.
			var imagePointsTof = new List<PointF[]>();
			var imagePointsRgbPinhole  = new List<List<PointF[]>>();
			var imagePointsRgbFisheye = new List<List<PointF[]>>();

			var resolutionsToF = PointF.Empty;
			var resolutionsRgb = new List<PointF>();

			var lorvedorMetadataCorners = new List<LorvedorMetadata>();
			var lorvedorMetadataCornersRgb = new List<List<LorvedorMetadata>>();

			for (var i=0; i<resolutionIndices.Count; i++)
			{
				imagePointsRgbPinhole.Add( new List<PointF[]>() );
				imagePointsRgbFisheye.Add( new List<PointF[]>() );
				resolutionsRgb.Add( PointF.Empty );
				lorvedorMetadataCornersRgb.Add( new List<LorvedorMetadata>() );
			}

			DateTime dateTimeLastCapture = DateTime.Now;

			// color stream config
			Bta.writeRegister( bww, LorvedorRegisterName.DevConfig, new double[] { 0 }, false );

			// The current position in resolutionIndices; F7 advances it.
			var iRgbResolution = 0;

			// The first configured resolution is written with JPEG off and the frame-rate field at
			// 0 before frames are read.
			var resolutionRegister = Bta.readRegister( bww, LorvedorRegisterName.RgbProperty );
			resolutionRegister["JpegEnable"] = 0;
			resolutionRegister["Resolution"] = (double)resolutionIndices[iRgbResolution];
			resolutionRegister["FrameRate"] = 0;
			Bta.writeRegister( bww, resolutionRegister );

			#pragma warning disable CS0612
			Bta.setBasics( bww, null, FrameMode.Rgb1 );
			#pragma warning restore CS0612

			// The last detected corners per sensor, starting as two empty points; a capture
			// without a board draws them in red.
			var tofTemp = new List<PointF>(new[] { PointF.Empty, PointF.Empty });
			var rgbTemp = new List<PointF>(new[] { PointF.Empty, PointF.Empty });

			while ( true ) {
				LorvedorFrame frame;
				try {
					// A TestFailedException from getFrame only retries; other exceptions leave the
					// method.
					frame = Bta.getFrame( bww, 100, null, LogEn.Off );
				}
				catch (TestFailedException) {
					continue;
				}

				// Frames must have exactly three channels, with Pixels at 1 and Rgb at 2; channel
				// 0 is not used.
				if ( frame.channels.Count() != 3 ) {
					Log.beginAction( bww, "Only got channel(s) " + string.Join(", ", frame.channels.Select(i => i.id) ));
					continue;
				}

				if ( frame.channels[2].xRes == 0 ) {
					Log.beginAction( bww, "Got empty rgb channel" );
					continue;
				}

				var channelPixels = frame.channels[1];
				Check.equal( bww, channelPixels.id, ChannelId.Pixels, "Invalid channel id at 1" );
				var channelRgb = frame.channels[2];
				Check.equal( bww, channelRgb.id, ChannelId.Rgb, "Invalid channel id at 2" );

				// find chessboard corners
				var tofCorners = Cv.findChessBoardCorners( channelPixels  , edgeCountHor, edgeCountVert );
				var rgbCorners = Cv.findChessBoardCorners( channelRgb   , edgeCountHor, edgeCountVert );

				if ( tofCorners != null ) {
					channelPixels = new LorvedorChannel( channelPixels, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
						new[]{ LorvedorMetadata.fromChessboardCorners( tofCorners, Color.Yellow ) }
					);
					tofTemp = tofCorners;
				}

				if ( rgbCorners != null ) {
					channelRgb = new LorvedorChannel( channelRgb, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
						new[]{ LorvedorMetadata.fromChessboardCorners( rgbCorners, Color.Yellow ) }
					);
					rgbTemp = rgbCorners;
				}

				// Copies of both channels carrying every outline captured so far, so the viewer
				// shows coverage next to the live detection.
				var cornerTof = new LorvedorChannel( channelPixels, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
					lorvedorMetadataCorners.ToArray()
				);

				var cornerRgb = new LorvedorChannel( channelRgb, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
					lorvedorMetadataCornersRgb[iRgbResolution].ToArray()
				);

				frame = new LorvedorFrame( frame,
					channelPixels, channelRgb, cornerTof, cornerRgb
				);

				adapter.feed( frame );


				// A capture keeps the ToF board if found; otherwise the last seen corners are
				// drawn red.
				if ( Gui.triggerPressed == Extras.Key.HotKeyAction1 ) {
					if ( tofCorners != null ) {
						File.saveBltstream( bww, "tof_intrinsic.bltstream", new LorvedorFrame( frame, channelPixels ), LogEn.Off );

						imagePointsTof.Add( tofCorners.ToArray() );
						lorvedorMetadataCorners.Add( LorvedorMetadata.fromRectangle( Cv.getChessboardCorners( tofCorners.ToList(), edgeCountHor, edgeCountVert ), Color.YellowGreen ) );

						channelPixels = new LorvedorChannel( channelPixels, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
							new[]{ LorvedorMetadata.fromChessboardCorners( tofCorners, Color.YellowGreen ) }
						);
					} else {
						channelPixels = new LorvedorChannel( channelPixels, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
							new[]{ LorvedorMetadata.fromChessboardCorners( tofTemp, Color.Red ) }
						);
					}

					var isRgbFisheyeAdded = false;

					// An RGB capture fixes the resolution on first use, requires the same
					// resolution on every later one, and always adds the corners to the pinhole
					// list.
					if( rgbCorners != null ) {
						File.saveBltstream( bww, "rgb_res" + resolutionIndices[iRgbResolution] + "_intrinsic.bltstream", new LorvedorFrame( frame, channelRgb ), LogEn.Off );
						if ( resolutionsRgb[iRgbResolution].X == 0 && resolutionsRgb[iRgbResolution].Y == 0 ) {
							resolutionsRgb[iRgbResolution] = new PointF( channelRgb.xRes, channelRgb.yRes );
						} else {
							Check.equal( bww, channelRgb.xRes, resolutionsRgb[iRgbResolution].X, "RGB resolution x differs!" );
							Check.equal( bww, channelRgb.yRes, resolutionsRgb[iRgbResolution].Y, "RGB resolution y differs!" );
						}

						imagePointsRgbPinhole[iRgbResolution].Add( rgbCorners.ToArray() );

						// Whether these corners may join the fisheye list; only accepted frames
						// add an outline to the RGB overlay.
						isRgbFisheyeAdded = Cv.testFrameForIntrinsicCalibration( bww, channelRgb.xRes, channelRgb.yRes, rgbCorners, imagePointsRgbFisheye[iRgbResolution], edgeCountHor, edgeCountVert, squareSize, true);

						if (isRgbFisheyeAdded) {
							channelRgb = new LorvedorChannel( channelRgb, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
								new[]{ LorvedorMetadata.fromChessboardCorners( rgbCorners, Color.YellowGreen ) }
							);
							imagePointsRgbFisheye[iRgbResolution].Add( rgbCorners.ToArray() );

							lorvedorMetadataCornersRgb[iRgbResolution].Add( LorvedorMetadata.fromRectangle( Cv.getChessboardCorners( rgbCorners.ToList(), edgeCountHor, edgeCountVert ), Color.YellowGreen ) );

						} else {
							channelRgb = new LorvedorChannel( channelRgb, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
								new[]{ LorvedorMetadata.fromChessboardCorners( rgbCorners, Color.Red ) }
							);
						}
					} else {
						channelRgb = new LorvedorChannel( channelRgb, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
							new[]{ LorvedorMetadata.fromChessboardCorners( rgbTemp, Color.Red ) }
						);
					}

					cornerTof = new LorvedorChannel( channelPixels, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
						lorvedorMetadataCorners.ToArray()
					);

					cornerRgb = new LorvedorChannel( channelRgb, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
						lorvedorMetadataCornersRgb[iRgbResolution].ToArray()
					);

					frame = new LorvedorFrame( frame,
						channelPixels, channelRgb, cornerTof, cornerRgb
					);

					adapter.feed( frame );

					// Click when at least one sensor was captured, ding when neither had a board.
					if(tofCorners != null || rgbCorners != null)
						Utils.play( Resources.click );
					else
						Utils.play( Resources.ding );

					// The status shows counts per sensor, e.g. "ToF:  5" and one "pinhole /
					// fisheye" line per RGB resolution.
					var triggerInfoText = "Captured:" + Environment.NewLine + "ToF" + ":  " + imagePointsTof.Count;

					for (var i = 0; i < resolutionIndices.Count; i++)
					{
						triggerInfoText += Environment.NewLine + "RGB" + " '"  + resolutionsRgb[i] + "':  " + imagePointsRgbPinhole[i].Count + " / " + imagePointsRgbFisheye[i].Count + " (pinhole / fisheye)" ;

					}
					Gui.setStatus( bww, triggerInfoText );
					// Holds half a second before the trigger is cleared.
					var until = DateTime.Now.Add(TimeSpan.FromSeconds(0.5));
					while ( DateTime.Now < until )
					{
						System.Threading.Thread.Sleep(100);
					}

					Gui.clearTriggerPressed( bww );
				} else if ( Gui.triggerPressed == Extras.Key.HotKeyAction3 ) {
					// Cycles through the positions, e.g. with three resolutions 0, 1, 2, 0; the
					// register is written by name, not through resolutionRegister.
					iRgbResolution = ( iRgbResolution + 1 ) % resolutionIndices.Count;
					Bta.writeRegister( bww, "ColorStreamParams", "Resolution", (double)resolutionIndices[iRgbResolution] );
					#pragma warning disable CS0612
					Bta.setBasics( bww, null, FrameMode.Rgb1 );
					#pragma warning restore CS0612
					Gui.clearTriggerPressed( bww );

				} else if ( Gui.triggerPressed == Extras.Key.HotKeyAction4 ) {
					// Every list must have at least one capture: ToF and both RGB models for every
					// resolution.
					var notEnoughFrames = imagePointsTof.Count < 1;
					for (var i=0; i<resolutionIndices.Count; i++)
					{
						notEnoughFrames |= imagePointsRgbPinhole[i].Count < 1;
						notEnoughFrames |= imagePointsRgbFisheye[i].Count < 1;
					}

					if ( notEnoughFrames ) {
						Gui.showMessage( bww, "Not enough frames captured!!" );
						Gui.clearTriggerPressed( bww );
						continue;
					}

					Gui.closeWindow( bww, viewer );

					Gui.removeTrigger( bww, Extras.Key.HotKeyAction1 );
					Gui.removeTrigger( bww, Extras.Key.HotKeyAction3 );
					Gui.removeTrigger( bww, Extras.Key.HotKeyAction4 );

					Gui.setStatus( bww, "Calculating intrinsic parameters for ToF" );
					// The ToF resolution comes from the last frame's pixel channel; RGB uses the
					// resolutions recorded at capture time.
					intDataTof = Cv.calcIntrinsicData( bww, channelPixels.xRes, channelPixels.yRes, edgeCountHor, edgeCountVert, squareSize, imagePointsTof );

					intDataRgbPinhole = new List<IntrinsicData>();
					intDataRgbFisheye = new List<IntrinsicData>();
					for (var i=0; i<resolutionIndices.Count; i++)
					{

						Gui.setStatus( bww, "Calculating intrinsic parameters for RGB" + " '"  + resolutionsRgb[i] + "' (pinhole)" );
						intDataRgbPinhole.Add( Cv.calcIntrinsicData( bww, (int)resolutionsRgb[i].X, (int)resolutionsRgb[i].Y, edgeCountHor, edgeCountVert, squareSize,
							imagePointsRgbPinhole[i]) );

						Gui.setStatus( bww, "Calculating intrinsic parameters for RGB" + " '"  + resolutionsRgb[i] + "' (fisheye)" );
						// The trailing true selects the fisheye model for the second RGB result.
						intDataRgbFisheye.Add( Cv.calcIntrinsicData( bww, (int)resolutionsRgb[i].X, (int)resolutionsRgb[i].Y, edgeCountHor, edgeCountVert, squareSize,
							imagePointsRgbFisheye[i], true) );
					}

					Gui.setStatus( bww, "" );

					Gui.clearTriggerPressed( bww );
					return;
				}
			}
		}

		/// <summary>
		/// Operator-driven extrinsic calibration of ToF and RGB at a single RGB resolution. Each
		/// Space press captures a frame only if both sensors see the board. After 10 such pairs, it
		/// computes extrinsic data for each sensor from its corners, the four object points and its
		/// intrinsic data. Out values are assigned only on that path, which is the loop's only
		/// exit.
		/// </summary>
		internal static void extrinsicTofRgbManual( BatchWorkerWindow bww,
			int edgeCountHor, int edgeCountVert,
			MCvPoint3D32f opLU, MCvPoint3D32f opRU, MCvPoint3D32f opLD, MCvPoint3D32f opRD,
			int resolution, IntrinsicData intDataTof, IntrinsicData intDataRgb, float frameRate, uint modulationFrequency, uint integrationtime,
			out ExtrinsicData extDataTof, out ExtrinsicData extDataRgb ) {

			var devInfo    = Bta.getDeviceInfo( bww );

			#pragma warning disable CS0612
			Bta.setBasics( bww, frameRate, FrameMode.Rgb1, modulationFrequency, integrationtime, null );
			#pragma warning restore CS0612

			Gui.setStatus( bww, "Place the camera in position for extrinsic calibration" );

			// One hotkey serves capture and calibration: the 10th successful capture triggers the
			// calculation.
			Gui.addTrigger( bww, "Capture and calibrate", System.Windows.Input.Key.Space, Extras.Key.HotKeyAction2 );

			var adapter    = new LorvedorTofApiDataAdapter( bww.lorvedorTofApi.deviceType );
			var extras     = new Extras();

			extras.setList( Extras.Key.VisualizerViewChannel, new[] { "ViewPixels", "ViewPixels" } );
			extras.setList( Extras.Key.VisualizerViewIp      , new[] { "" , "" } );
			extras.setList( Extras.Key.VisualizerViewSub     , new[] { "0", "1" } );
			extras.setList( Extras.Key.VisualizerColorPalette, new[] { LorvedorColorPalette.Monochrome, LorvedorColorPalette.Monochrome } );
			extras.setList( Extras.Key.VisualizerFilterFlags , new[] { "default", "default" });
			extras.setList( Extras.Key.VisualizerBrightenHist, new[] { ColorMapAdaption.fixedOnZero_, ColorMapAdaption.fixedOnZero_ } );
			extras.setList( Extras.Key.VisualizerBrightenFlag, new[] { false, false } );

			var viewer = Gui.showVisualizer( bww, adapter, extras );

			var imagePointsTof = new List<PointF[]>();
			var imagePointsRgb  = new List<PointF[]>();

			// color stream config
			Bta.writeRegister( bww, "ColorStreamParams", "Resolution", (double)resolution );
			#pragma warning disable CS0612
			// Rgb1 mode after the resolution write; it is re-applied whenever a frame arrives with
			// the wrong number of channels.
			Bta.setBasics( bww, null, FrameMode.Rgb1 );
			#pragma warning restore CS0612

			while ( true ) {
				LorvedorFrame frame;
				try {
					frame = Bta.getFrame( bww, 100, null, LogEn.Off );
				}
				catch (TestFailedException) {
					continue;
				}

				// Unlike intrinsicTofRgbManual, this path also re-applies Rgb1 mode before
				// retrying.
				if ( frame.channels.Count() != 3 ) {
					Log.beginAction( bww, "Only got channel(s) " + string.Join(", ", frame.channels.Select(i => i.id) ));
					#pragma warning disable CS0612
					Bta.setBasics( bww, null, FrameMode.Rgb1 );
					#pragma warning restore CS0612
					continue;
				}

				if ( frame.channels[2].xRes == 0 ) {
					Log.beginAction( bww, "Got empty rgb channel" );
					continue;
				}

				var channelPixels = frame.channels[1];
				Check.equal( bww, channelPixels.id, ChannelId.Pixels, "Invalid channel id at 1" );
				var channelRgb = frame.channels[2];
				Check.equal( bww, channelRgb.id, ChannelId.Rgb, "Invalid channel id at 2" );

				var corners1 = Cv.findChessBoardCorners( channelPixels  , edgeCountHor, edgeCountVert );
				var corners2 = Cv.findChessBoardCorners( channelRgb   , edgeCountHor, edgeCountVert );

				if ( Gui.triggerPressed == Extras.Key.HotKeyAction2 ) {
					// try to capture and calibrate
					if ( corners1 == null || corners2 == null ) {
						Utils.play( Resources.ding );
					} else {
						channelPixels = new LorvedorChannel( channelPixels, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
							new[]{ LorvedorMetadata.fromChessboardCorners( corners1, Color.YellowGreen ) }
						);

						channelRgb = new LorvedorChannel( channelRgb, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
							new[]{ LorvedorMetadata.fromChessboardCorners( corners2, Color.YellowGreen ) }
						);

						frame = new LorvedorFrame( frame, channelPixels, channelRgb );

						adapter.feed( frame );

						imagePointsTof.Add( corners1.ToArray() );
						imagePointsRgb.Add( corners2.ToArray() );

						// Every capture is saved under the same file name.
						File.saveBltstream( bww, "extrinsic.bltstream", new LorvedorFrame( frame,channelPixels, channelRgb ), LogEn.Off );

						// Exactly 10 pairs end the capture; each sensor then uses its resolution
						// in this frame.
						if (imagePointsTof.Count == 10) {
							Gui.closeWindow( bww, viewer );

							Gui.removeTrigger( bww, Extras.Key.HotKeyAction2 );

							Gui.setStatus( bww, "Calculating extrinsic parameters for ToF" );
							extDataTof = Cv.calcExtrinsicData( bww, channelPixels.xRes, channelPixels.yRes, edgeCountHor, edgeCountVert, imagePointsTof, 1, opLU, opRU, opLD, opRD, intDataTof );
							Gui.setStatus( bww, "Calculating extrinsic parameters for RGB" );
							extDataRgb = Cv.calcExtrinsicData( bww, channelRgb.xRes, channelRgb.yRes, edgeCountHor, edgeCountVert, imagePointsRgb, 1, opLU, opRU, opLD, opRD, intDataRgb );

							Gui.setStatus( bww, "" );
							Gui.clearTriggerPressed( bww );
							return;
						}
					}
					// Cleared after each press, captured or not, so one key press counts once.
					Gui.clearTriggerPressed( bww );

				} else {
					// visualize

					if ( corners1 != null ) {
						// Live view only: yellow marks a detected board, with no capture made.
						channelPixels = new LorvedorChannel( channelPixels, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
							new[]{ LorvedorMetadata.fromChessboardCorners( corners1, Color.Yellow ) }
						);
					}

					if ( corners2 != null ) {
						channelRgb = new LorvedorChannel( channelRgb, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null,
							new[]{ LorvedorMetadata.fromChessboardCorners( corners2, Color.Yellow ) }
						);
					}

					frame = new LorvedorFrame( frame, channelPixels, channelRgb );

					adapter.feed( frame );
				}
			}
		}

		/// <summary>
		/// Builds a ToF-to-RGB lookup. Each ToF pixel's centre and corners are undistorted into
		/// unit rays. A round trip through the ToF model is logged. For every depth in millimetres
		/// from lensCalibDepthMinMm_ to lensCalibDepthMaxMm_, the rays are scaled, moved with
		/// extDataTof.rotTrlMatInv and projected into RGB with the fisheye model, and the offsets
		/// from each projected centre to its projected corners are recorded. These offsets are
		/// folded into buckets of lensCalibBucketSize_ in x, y and depth, and vectors3dNorm returns
		/// the unit rays.
		/// </summary>
		internal static void createLut( BatchWorkerWindow bww, IntrinsicData intDataTof, IntrinsicData intDataRgb, ExtrinsicData extDataTof, ExtrinsicData extDataRgb, out Mat vectors3dNorm, out BucketLut bucketLut ) {

			// A two-channel grid holding each pixel centre's own (x, y).
			Matrix<float> pixels = new Matrix<float>( intDataTof.yRes, intDataTof.xRes, 2 );

			for ( var y = 0; y < intDataTof.yRes; y++ ) {
				for ( var x = 0; x < intDataTof.xRes; x++ ) {
					pixels.set( y, x, 0, x );
					pixels.set( y, x, 1, y );
				}
			}

			// Pixel corners sit half a pixel off the centres, so the grid is one larger in each
			// axis, e.g. xRes 4 gives corner x -0.5, 0.5, ..., 3.5.
			Matrix<float> pixelsB = new Matrix<float>( intDataTof.yRes + 1, intDataTof.xRes + 1, 2 );
			for ( var y = 0; y < intDataTof.yRes + 1; y++ ) {
				for ( var x = 0; x < intDataTof.xRes + 1; x++ ) {
					pixelsB.set( y, x, 0, x - .5f );
					pixelsB.set( y, x, 1, y - .5f );
				}
			}

			// Reshape(0, n) keeps both channels and makes one column of n points, the layout
			// UndistortPoints takes.
			var pixels2     = pixels.Reshape( 0, intDataTof.yRes * intDataTof.xRes );
			var pixels2B    = pixelsB.Reshape( 0, ( intDataTof.yRes + 1 ) * ( intDataTof.xRes + 1 ) );
			var points2dDist = new Mat();
			// Without R and P, UndistortPoints returns normalized coordinates, i.e. ray directions
			// at z = 1.
			CvInvoke.UndistortPoints( pixels2, points2dDist, intDataTof.cameraMatrix, intDataTof.distCoeffs, null, null );
			var points2d = points2dDist.Reshape( 0, intDataTof.yRes ).toMyMat();
			var points2dDist2 = new Mat();
			CvInvoke.UndistortPoints( pixels2B, points2dDist2, intDataTof.cameraMatrix, intDataTof.distCoeffs, null, null );
			var points2dB = points2dDist2.Reshape( 0, intDataTof.yRes + 1 ).toMyMat();

			// Each normalized point (x, y) becomes the unit ray (x, y, 1) / |(x, y, 1)|, e.g.
			// (0.3, 0.4) gives about (0.268, 0.358, 0.894).
			Matrix<float> vectors3d = new Matrix<float>( intDataTof.yRes, intDataTof.xRes, 3 );
			for ( var y = 0; y < intDataTof.yRes; y++ ) {
				for ( var x = 0; x < intDataTof.xRes; x++ ) {
					var x1 = points2d.get( y, x, 0 );
					var y1 = points2d.get( y, x, 1 );
					var z1 = 1f;

					var norm = (float)Math.Sqrt( x1 * x1 + y1 * y1 + z1 * z1 );

					vectors3d.set( y, x, 0, x1 / norm );
					vectors3d.set( y, x, 1, y1 / norm );
					vectors3d.set( y, x, 2, z1 / norm );
				}
			}

			// Same normalization for the corner grid, one row and column larger.
			Matrix<float> vectors3dB = new Matrix<float>( intDataTof.yRes + 1, intDataTof.xRes + 1, 3 );
			for ( var y = 0; y < intDataTof.yRes + 1; y++ ) {
				for ( var x = 0; x < intDataTof.xRes + 1; x++ ) {
					var x1 = points2dB.get( y, x, 0 );
					var y1 = points2dB.get( y, x, 1 );
					var z1 = 1f;

					var norm = (float)Math.Sqrt( x1 * x1 + y1 * y1 + z1 * z1 );

					vectors3dB.set( y, x, 0, x1 / norm );
					vectors3dB.set( y, x, 1, y1 / norm );
					vectors3dB.set( y, x, 2, z1 / norm );
				}
			}

			// The round trip projects the centre rays back with zero rotation and translation
			// (rvec serves for both) through the ToF intrinsics.
			var vectors3d2 = vectors3d.Reshape( 0, intDataTof.xRes * intDataTof.yRes );
			Matrix<float> rvec = new Matrix<float>( 3, 1, 1 );
			rvec.SetZero();
			var tempCenter = new Mat();
			CvInvoke.ProjectPoints( vectors3d2, rvec, rvec, intDataTof.cameraMatrix, intDataTof.distCoeffs, tempCenter, null, 0 );
			var iCenters = tempCenter.Reshape( 0, intDataTof.yRes ).toMyMat();

			var dMaxX = 0;
			var dMaxY = 0;

			var dMinX = 0;
			var dMinY = 0;

			var numDev = 0;
			var averageDevX = 0f;
			var averageDevY = 0f;

			// Compares the rounded projection with each pixel's own index; max and min start at 0,
			// so max is never below 0 and min never above it.
			for ( var y = 0; y < intDataTof.yRes; y++ ) {
				for ( var x = 0; x < intDataTof.xRes; x++ ) {
					var pixelXiX = (int)Math.Round( iCenters.get( y, x, 0 ) );
					var pixelXiY = (int)Math.Round( iCenters.get( y, x, 1 ) );

					var devX = pixelXiX - x;
					var devY = pixelXiY - y;

					if ( devX != 0 || devY != 0 ) {
						numDev++;
					}

					dMaxX = Math.Max( dMaxX, devX );
					dMaxY = Math.Max( dMaxY, devY );

					dMinX = Math.Min( dMinX, devX );
					dMinY = Math.Min( dMinY, devY );

					averageDevX += devX;
					averageDevY += devY;
				}
			}
			// The average is over all pixels, including those with no deviation.
			averageDevX = averageDevX / ( intDataTof.xRes * intDataTof.yRes );
			averageDevY = averageDevY / ( intDataTof.xRes * intDataTof.yRes );

			Log.beginAction( bww, "Max deviation: " + dMaxX + "/" + dMaxY + " Min deviation: " + dMinX + "/" + dMinY + " Avg deviation: " + averageDevX + "/" + averageDevY + " Deviating pixels: " + numDev );

			// retrieve vectors
			var temp0 = new float[intDataTof.xRes][][];
			var temp1 = new float[intDataTof.xRes][][];
			var temp2 = new float[intDataTof.xRes][][];
			var temp3 = new float[intDataTof.xRes][][];

			for ( var x = 0; x < temp0.Length; x++ ) {
				temp0[x] = new float[intDataTof.yRes][];
				temp1[x] = new float[intDataTof.yRes][];
				temp2[x] = new float[intDataTof.yRes][];
				temp3[x] = new float[intDataTof.yRes][];
				for ( var y = 0; y < temp0[x].Length; y++ ) {
					temp0[x][y] = new float[BucketLut.lensCalibDepthMaxMm_ + 1];
					temp1[x][y] = new float[BucketLut.lensCalibDepthMaxMm_ + 1];
					temp2[x][y] = new float[BucketLut.lensCalibDepthMaxMm_ + 1];
					temp3[x][y] = new float[BucketLut.lensCalibDepthMaxMm_ + 1];
				}
			}

			for ( var depth = BucketLut.lensCalibDepthMinMm_; depth <= BucketLut.lensCalibDepthMaxMm_; depth++ ) {
				// Progress uses integer division, e.g. depth step 50 of 200 gives 25%.
				var progress = 100 * ( depth - BucketLut.lensCalibDepthMinMm_ ) / ( BucketLut.lensCalibDepthMaxMm_ - BucketLut.lensCalibDepthMinMm_ + 1 );
				Gui.setStatus( bww, depth - BucketLut.lensCalibDepthMinMm_ + "/" + ( BucketLut.lensCalibDepthMaxMm_ - BucketLut.lensCalibDepthMinMm_ + 1 ) +" (" + progress + "%)" );

				Matrix<float> vectors3d3 = new Matrix<float>( intDataTof.yRes, intDataTof.xRes, 3 );
				for ( var y = 0; y < intDataTof.yRes; y++ ) {
					for ( var x = 0; x < intDataTof.xRes; x++ ) {
						// Builds the homogeneous point (ray * depth, 1) and multiplies it by
						// extDataTof.rotTrlMatInv.
						var vector = new Matrix<float>( 4, 1, 1 );
						var tmp = depth;

						vector.set( 0, 0, 0, vectors3d.get( y, x, 0 ) * tmp  );
						vector.set( 1, 0, 0, vectors3d.get( y, x, 1 ) * tmp  );
						vector.set( 2, 0, 0, vectors3d.get( y, x, 2 ) * tmp  );
						vector.set( 3, 0, 0, 1 );

						var vectorB = new Mat();
						CvInvoke.Gemm( extDataTof.rotTrlMatInv, vector.Mat, 1, null, 0, vectorB, Emgu.CV.CvEnum.GemmType.Default );

						var vector2 = vectorB.toMyMat();

						vectors3d3.set( y, x, 0, vector2.get( 0, 0, 0 ) );
						vectors3d3.set( y, x, 1, vector2.get( 1, 0, 0 ) );
						vectors3d3.set( y, x, 2, vector2.get( 2, 0, 0 ) );
					}
				}

				// Interleaves the four corners of each pixel into a grid twice as large: (2y, 2x)
				// takes corner (y, x), (2y, 2x+1) takes (y, x+1), (2y+1, 2x) takes (y+1, x), and
				// (2y+1, 2x+1) takes (y+1, x+1).
				Matrix<float> vectors3dB3 = new Matrix<float>( intDataTof.yRes * 2, intDataTof.xRes * 2, 3 );
				for ( var y = 0; y < intDataTof.yRes; y++ ) {
					for ( var x = 0; x < intDataTof.xRes; x++ ) {
						var vector = new Matrix<float>( 4, 1, 1 );
						var tmp = depth;

						vector.set( 0, 0, 0, vectors3dB.get( y, x, 0 ) * tmp );
						vector.set( 1, 0, 0, vectors3dB.get( y, x, 1 ) * tmp );
						vector.set( 2, 0, 0, vectors3dB.get( y, x, 2 ) * tmp );
						vector.set( 3, 0, 0, 1 );

						var vectorB = new Mat();
						CvInvoke.Gemm( extDataTof.rotTrlMatInv, vector, 1, null, 0, vectorB, Emgu.CV.CvEnum.GemmType.Default );

						var vector2 = vectorB.toMyMat();

						vectors3dB3.set( y * 2, x * 2, 0, vector2.get( 0, 0, 0 ) );
						vectors3dB3.set( y * 2, x * 2, 1, vector2.get( 1, 0, 0 ) );
						vectors3dB3.set( y * 2, x * 2, 2, vector2.get( 2, 0, 0 ) );

						vector.set( 0, 0, 0, vectors3dB.get( y, x + 1, 0 ) * tmp );
						vector.set( 1, 0, 0, vectors3dB.get( y, x + 1, 1 ) * tmp );
						vector.set( 2, 0, 0, vectors3dB.get( y, x + 1, 2 ) * tmp );
						vector.set( 3, 0, 0, 1 );

						vectorB = new Mat();
						CvInvoke.Gemm( extDataTof.rotTrlMatInv, vector, 1, null, 0, vectorB, Emgu.CV.CvEnum.GemmType.Default );

						vector2 = vectorB.toMyMat();

						vectors3dB3.set( y * 2, x * 2 + 1, 0, vector2.get( 0, 0, 0 ) );
						vectors3dB3.set( y * 2, x * 2 + 1, 1, vector2.get( 1, 0, 0 ) );
						vectors3dB3.set( y * 2, x * 2 + 1, 2, vector2.get( 2, 0, 0 ) );

						vector.set( 0, 0, 0, vectors3dB.get( y + 1, x, 0 ) * tmp );
						vector.set( 1, 0, 0, vectors3dB.get( y + 1, x, 1 ) * tmp );
						vector.set( 2, 0, 0, vectors3dB.get( y + 1, x, 2 ) * tmp );
						vector.set( 3, 0, 0, 1 );

						vectorB = new Mat();
						CvInvoke.Gemm( extDataTof.rotTrlMatInv, vector, 1, null, 0, vectorB, Emgu.CV.CvEnum.GemmType.Default );

						vector2 = vectorB.toMyMat();

						vectors3dB3.set( y * 2 + 1, x * 2, 0, vector2.get( 0, 0, 0 ) );
						vectors3dB3.set( y * 2 + 1, x * 2, 1, vector2.get( 1, 0, 0 ) );
						vectors3dB3.set( y * 2 + 1, x * 2, 2, vector2.get( 2, 0, 0 ) );

						vector.set( 0, 0, 0, vectors3dB.get( y + 1, x + 1, 0 ) * tmp );
						vector.set( 1, 0, 0, vectors3dB.get( y + 1, x + 1, 1 ) * tmp );
						vector.set( 2, 0, 0, vectors3dB.get( y + 1, x + 1, 2 ) * tmp );
						vector.set( 3, 0, 0, 1 );

						vectorB = new Mat();
						CvInvoke.Gemm( extDataTof.rotTrlMatInv, vector, 1, null, 0, vectorB, Emgu.CV.CvEnum.GemmType.Default );

						vector2 = vectorB.toMyMat();

						vectors3dB3.set( y * 2 + 1, x * 2 + 1, 0, vector2.get( 0, 0, 0 ) );
						vectors3dB3.set( y * 2 + 1, x * 2 + 1, 1, vector2.get( 1, 0, 0 ) );
						vectors3dB3.set( y * 2 + 1, x * 2 + 1, 2, vector2.get( 2, 0, 0 ) );
					}
				}

				// Both grids are flattened into columns so one ProjectPoints call handles a whole
				// grid.
				var vectors3d3R = vectors3d3.Mat.Reshape( 0, intDataTof.xRes * intDataTof.yRes );
				var vectors3dB4R = vectors3dB3.Mat.Reshape( 0, intDataTof.xRes * 2 * intDataTof.yRes * 2 );

				var vectorOut = new Mat();
				var vectorOutB = new Mat();

				// Centres and corners are projected into RGB with the same fisheye model and RGB
				// extrinsics.
				Fisheye.ProjectPoints( vectors3d3R, vectorOut, extDataRgb.rotVec, extDataRgb.trlVec, intDataRgb.cameraMatrix, intDataRgb.distCoeffs, 0, null );
				Fisheye.ProjectPoints( vectors3dB4R, vectorOutB, extDataRgb.rotVec, extDataRgb.trlVec, intDataRgb.cameraMatrix, intDataRgb.distCoeffs, 0, null );
				var ppixels = vectorOut.Reshape( 0, intDataTof.yRes ).toMyMat();
				var ppixelsB = vectorOutB.Reshape( 0, intDataTof.yRes * 2 ).toMyMat();

				for ( var y = 0; y < intDataTof.yRes; y++ ) {
					for ( var x = 0; x < intDataTof.xRes; x++ ) {
						var pixelX = ppixels.get( y, x, 0 );
						var pixelY = ppixels.get( y, x, 1 );

						var p1x = ppixelsB.get( y * 2, x * 2, 0 );
						var p2x = ppixelsB.get( y * 2 + 1, x * 2, 0 );
						var p3x = ppixelsB.get( y * 2, x * 2 + 1, 0 );
						var p4x = ppixelsB.get( y * 2 + 1, x * 2 + 1, 0 );

						var p1y = ppixelsB.get( y * 2, x * 2, 1 );
						var p2y = ppixelsB.get( y * 2, x * 2 + 1, 1 );
						var p3y = ppixelsB.get( y * 2 + 1, x * 2, 1 );
						var p4y = ppixelsB.get( y * 2 + 1, x * 2 + 1, 1 );

						// The four offsets are stored only when the projected centre lies strictly
						// inside its projected corners; otherwise all four become NaN for this
						// pixel and depth.
						if ( p1x < pixelX && p2x < pixelX && pixelX < p3x && pixelX < p4x && p1y < pixelY && p2y < pixelY && pixelY < p3y && pixelY < p4y ) {
							var tmp4y = Math.Min( p1y, p2y ) - pixelY;
							var tmp1x = Math.Max( p3x, p4x ) - pixelX;
							var tmp3y = Math.Max( p3y, p4y ) - pixelY;
							var tmp2x = Math.Min( p1x, p2x ) - pixelX;

							temp0[x][y][depth] = tmp4y;
							temp1[x][y][depth] = tmp1x;
							temp2[x][y][depth] = tmp3y;
							temp3[x][y][depth] = tmp2x;
						} else {
							temp3[x][y][depth] = float.NaN;
							temp0[x][y][depth] = float.NaN;
							temp1[x][y][depth] = float.NaN;
							temp2[x][y][depth] = float.NaN;
						}
					}
				}
			}

			Gui.setStatus( bww, "" );

			// Bucket counts use integer division, e.g. xRes 100 with a bucket size of 8 gives 12
			// buckets covering columns 0 to 95, and the last 4 columns fall in no bucket.
			bucketLut = new BucketLut();
			bucketLut.centerToRight = new float[intDataTof.xRes / BucketLut.lensCalibBucketSize_][][];
			bucketLut.centerToBottom = new float[intDataTof.xRes / BucketLut.lensCalibBucketSize_][][];
			bucketLut.centerToLeft = new float[intDataTof.xRes / BucketLut.lensCalibBucketSize_][][];
			bucketLut.centerToTop = new float[intDataTof.xRes / BucketLut.lensCalibBucketSize_][][];

			for ( var x = 0; x < bucketLut.centerToRight.Length; x++ ) {
				bucketLut.centerToRight[x] = new float[intDataTof.yRes / BucketLut.lensCalibBucketSize_][];
				bucketLut.centerToBottom[x] = new float[intDataTof.yRes / BucketLut.lensCalibBucketSize_][];
				bucketLut.centerToLeft[x] = new float[intDataTof.yRes / BucketLut.lensCalibBucketSize_][];
				bucketLut.centerToTop[x] = new float[intDataTof.yRes / BucketLut.lensCalibBucketSize_][];

				for ( var y = 0; y < bucketLut.centerToRight[x].Length; y++ ) {
					bucketLut.centerToRight[x][y] = new float[( BucketLut.lensCalibDepthMaxMm_ + 1 ) / BucketLut.lensCalibBucketSize_];
					bucketLut.centerToBottom[x][ y] = new float[( BucketLut.lensCalibDepthMaxMm_ + 1 ) / BucketLut.lensCalibBucketSize_];
					bucketLut.centerToLeft[x][ y] = new float[( BucketLut.lensCalibDepthMaxMm_ + 1 ) / BucketLut.lensCalibBucketSize_];
					bucketLut.centerToTop[x][ y] = new float[( BucketLut.lensCalibDepthMaxMm_ + 1 ) / BucketLut.lensCalibBucketSize_];
				}
			}

			var count = 0;
			for ( var x = 0; x < intDataTof.xRes / BucketLut.lensCalibBucketSize_; x++ ) {
				for ( var y = 0; y < intDataTof.yRes / BucketLut.lensCalibBucketSize_; y++ ) {
					// Depth buckets are numbered in mm divided by the bucket size, so bucket d
					// covers millimetres d * size up to (d + 1) * size - 1.
					for ( var depth = BucketLut.lensCalibDepthMinMm_ / BucketLut.lensCalibBucketSize_; depth <= BucketLut.lensCalibDepthMaxMm_ / BucketLut.lensCalibBucketSize_; depth++ ) {
						count++;

						var maxLeft = 0f;
						var maxTop = 0f;
						var maxRight = 0f;
						var maxBottom = 0f;

						var anyNan = false;

						// Walks every pixel and millimetre inside the bucket.
						for ( var x2 = x * BucketLut.lensCalibBucketSize_ ; x2 < ( x + 1 ) * BucketLut.lensCalibBucketSize_; x2++ ) {
							for ( var y2 = y * BucketLut.lensCalibBucketSize_; y2 < ( y + 1 ) * BucketLut.lensCalibBucketSize_; y2++ ) {
								for ( var depth2 = depth * BucketLut.lensCalibBucketSize_; depth2 < ( depth + 1 ) * BucketLut.lensCalibBucketSize_; depth2++ ) {
									if ( float.IsNaN( temp3[x2][y2][depth2] ) ) {
										anyNan = true;
										continue;
									}


									if ( float.IsNaN( temp0[x2][y2][depth2] ) ) {
										anyNan = true;
										continue;
									}


									if ( float.IsNaN( temp1[x2][y2][depth2] ) ) {
										anyNan = true;
										continue;
									}

									if ( float.IsNaN( temp2[x2][y2][depth2] ) ) {
										anyNan = true;
										continue;
									}

									// Folds every non-NaN sample of the bucket: temp0 and temp3 by
									// minimum, temp1 and temp2 by maximum, with each fold starting
									// at 0.
									maxLeft = Math.Min( maxLeft, temp0[x2][y2][depth2] );
									maxRight = Math.Max( maxRight, temp1[x2][y2][depth2] );
									maxBottom = Math.Max( maxBottom, temp2[x2][y2][depth2] );
									maxTop = Math.Min( maxTop, temp3[x2][y2][depth2] );

								}
							}
						}

						// A single invalid sample makes all four values of the bucket NaN.
						if ( anyNan ) {
							bucketLut.centerToTop[x][y][depth] = float.NaN;
							bucketLut.centerToRight[x][y][depth] = float.NaN;
							bucketLut.centerToBottom[x][y][depth] = float.NaN;
							bucketLut.centerToLeft[x][y][depth] = float.NaN;
						} else {
							bucketLut.centerToTop[x][y][depth] = maxLeft;
							bucketLut.centerToRight[x][y][depth] = maxRight;
							bucketLut.centerToBottom[x][y][depth] = maxBottom;
							bucketLut.centerToLeft[x][y][depth] = maxTop;
						}
					}
				}
			}

			// Returns the undistorted unit rays of the ToF pixel centres.
			vectors3dNorm = vectors3d.Mat;
		}

		/// <summary>
		/// Snaps an angle to the nearest multiple of spacing in [0, 360). Example: 100 with spacing
		/// 45 gives 90. There is no wrap-around, so 350 gives 315, not 0; on a tie the lower
		/// candidate wins, because only a strictly smaller difference replaces it.
		/// </summary>
		public static double getNearestAngle( double sample, double spacing ) {
			var poss = new List<double>();
			for ( var o = 0.0; o < 360; o += spacing ) {
				poss.Add( o );
			}

			var nearestDegree = double.NaN;
			var lowestDifference = double.MaxValue;
			foreach( var possi in poss ) {
				var difference = Math.Abs( sample - possi );
				if ( difference < lowestDifference ) {
					lowestDifference = difference;
					nearestDegree = possi;
				}
			}

			return nearestDegree;
		}

		/// <summary>
		/// States of intrinsicAuto's loop. Prepare goes to BackOff. BackOff goes to GoToPosition1,
		/// then GoToPosition2, Stabilize1, Stabilize2 and TakePic. TakePic goes back to BackOff or
		/// GoToPosition1, or to IncreaseLimit, which returns to Stabilize1.
		/// </summary>
		private enum Stage {
			Prepare,
			GoToPosition1, GoToPosition2, Stabilize1, Stabilize2, TakePic, BackOff, IncreaseLimit
		}



	}
}
