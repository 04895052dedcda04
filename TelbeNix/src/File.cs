/*
 * Reads and writes the files used by batch test steps for a BatchWorkerWindow. Input paths are
 * built from its inputDirectory, and output paths are its resultFilename with a name appended.
 * Most methods wrap the work in Log.beginAction and Log.appendOk on the same window, so an
 * exception from the I/O call propagates before appendOk is logged; writeText instead logs the
 * exception message. Calibration results are written either as JSON through Newtonsoft, or as
 * packed binary records built in a byte list with BitConverter and closed by CRCTool checksums.
 * writeGeomModel and readGeomModel share one fixed layout, so a field added to one must be added
 * at the same offset in the other.
 */
using JalveTia;
using Db2_Interface;
using Microsoft.Win32;
using DrateNo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using static JalveTia.JalveTia;
using System.Collections;
using Communication.IO.Tools;

namespace TelbeNix {
	/// <summary>
	/// Inside this class the framework type is always written as System.IO.File, because the bare
	/// name File refers to this class.
	/// </summary>
	static class File {
		internal static string readAllText( BatchWorkerWindow bww, string filename ) {
			Log.beginAction( bww, $"Reading file {filename}" );
			// The input directory is joined by plain string concatenation, so it must already end
			// in a separator; readIntrinsicData and readExtrinsicResult use Path.Combine instead.
			// The log shows the name as passed, not the full path.
			filename = bww.inputDirectory + filename;
			string res = System.IO.File.ReadAllText( filename );
			Log.appendOk( bww );
			return res;
		}

		internal static void writeText( BatchWorkerWindow bww, string filename, string text, LogEn logEn = LogEn.On ) {
			if( logEn == LogEn.On ) Log.beginAction( bww, "Writing file " + filename );
			// Output names are joined to bww.resultFilename by concatenation, so resultFilename
			// acts as a shared path-and-name prefix for every write method here.
			filename = bww.resultFilename + filename;
			try {
				// Append mode is on, so repeated calls add to an existing file instead of
				// replacing it, and the file is created if it is absent.
				var file = new StreamWriter( filename, true );
				file.Write( text );
				file.Close();
			} catch( Exception e ) {
				// Any exception from opening or writing becomes the action's result text and is
				// swallowed. The caller gets no signal of failure, and appendOk is skipped.
				Log.appendResult( bww, e.Message );
				return;
			}
			Log.appendOk( bww );
		}

		internal static byte[] readAllBytes( BatchWorkerWindow bww, string filename ) {
			Log.beginAction( bww, "Reading file " + filename );
			filename = bww.inputDirectory + filename;

			// Checking existence first means a missing input surfaces as a TestFailedException
			// carrying the full path, not the FileNotFoundException that ReadAllBytes would raise.
			if( !System.IO.File.Exists( filename ) ) {
				throw new TestFailedException( "File.readAllBytes: File " + filename + " not found" );
			}

			byte[] res = System.IO.File.ReadAllBytes( filename );
			Log.appendOk( bww );
			return res;
		}

		internal static void writeAllBytes( BatchWorkerWindow bww, byte[] data, string filename ) {
			Log.beginAction( bww, "Writing file " + filename );
			filename = bww.resultFilename + filename;
			// WriteAllBytes replaces any existing file, unlike writeText, which appends.
			System.IO.File.WriteAllBytes( filename, data );
			Log.appendOk( bww );
		}

		internal static void writeAllLines( BatchWorkerWindow bww, IEnumerable<string> lines, string filename ) {
			Log.beginAction( bww, "Writing file " + filename );
			filename = bww.resultFilename + filename;
			System.IO.File.WriteAllLines( filename, lines );
			Log.appendOk( bww );
		}

		internal static void saveBltstream( BatchWorkerWindow bww, double secondsDuration, string filename ) {
			Log.beginAction( bww, $"Save bltstream ({secondsDuration}s) to " + filename );
			filename = bww.resultFilename + filename;

			// The config sets only the target file. The length of the recording comes from the
			// wait between startGrabbing and stopGrabbing, not from any config field.
			var gc = new GrabbingConfig() {
				filename = filename,
			};
			var status = bww.lorvedorTofApi.startGrabbing( gc );
			// Each status check gets its own message, so the log shows whether starting or
			// stopping failed.
			Check.status( bww, status, "saveBltstream: in startGrabbing" );
			// LogEn.Off keeps the wait from adding its own log action inside the open save action.
			Operations.wait( bww, TimeSpan.FromSeconds( secondsDuration ), LogEn.Off );
			status = bww.lorvedorTofApi.stopGrabbing();
			Check.status( bww, status, "saveBltstream: in stopGrabbing" );

			Log.appendOk( bww );
		}

		internal static void saveLorvedorFrame( BatchWorkerWindow bww, string filename, LorvedorFrame frame = null ) {
			if( frame == null ) { // Old frame not available. Capture a new one.
				// The capture runs before beginAction, so the save action covers only the write.
				frame = Bta.getFrame( bww, timeout: 3000 );
			}
			Log.beginAction( bww, "Saving frame as " + filename );
			filename = bww.resultFilename + filename;
			var status = frame.saveToBltframe( filename );
			Check.status( bww, status, "in File.saveBltframe" );
		}

		/// <summary>
		/// Logging is off by default because this overload appends one frame per call to the same
		/// stream file.
		/// </summary>
		internal static void saveBltstream( BatchWorkerWindow bww, string filename, LorvedorFrame frame = null, LogEn logEn = LogEn.Off ) {
			if( frame == null ) { // Old frame not available. Capture a new one.
				frame = Bta.getFrame( bww, timeout: 3000 );
			}
			if( logEn == LogEn.On ) Log.beginAction( bww, "Appending frame to stream " + filename );
			filename = bww.resultFilename + filename;
			// Device type, pon and sequentialNr are read from the live API object on every call.
			// Each appended frame therefore carries the identity of the currently connected
			// device.
			var status = frame.saveToBltstream( filename,
				deviceType: bww.lorvedorTofApi.deviceType,
				pon: bww.lorvedorTofApi.pon,
				sequentialNr: bww.lorvedorTofApi.sequentialNr
			);
			Check.status( bww, status, "in saveToBltstream" );
			if( logEn == LogEn.On ) Log.appendOk( bww );
		}

		/// <summary>
		/// export as .pt file
		/// </summary>
		internal static byte[] writePt( BatchWorkerWindow bww, IntrinsicData intData, DateTime timestamp, string cameraSerial,
			PointF centerError, PointF focalLengthError, float k1Error, float k2Error, float k3Error, float k4Error, float p1Error,
			float p2Error, PointF pixelError, int cornersPerImage, int numberOfImages, string filename )
		{
			Log.beginAction( bww, "Writing Taldemex projective transformation file to " + filename );
			filename = bww.resultFilename + filename;
			// Fields are packed in a fixed order with no padding, each in BitConverter's native
			// byte order. The order is: a 32-bit magic value, yRes before xRes in their declared
			// widths, nine float intrinsics (fx, fy, cx, cy, k1, k2, k3, p1, p2), the timestamp's
			// 64-bit Ticks, a one-byte serial length followed by the ASCII serial, the error
			// floats, and two unsigned counts.
			var list = new List<byte>();
			list.AddRange( BitConverter.GetBytes( 0x2EB27A52 ) ); // magic number
			list.AddRange( BitConverter.GetBytes( intData.yRes ) );
			list.AddRange( BitConverter.GetBytes( intData.xRes ) );
			list.AddRange( BitConverter.GetBytes( (float)intData.fx ) );
			list.AddRange( BitConverter.GetBytes( (float)intData.fy ) );
			list.AddRange( BitConverter.GetBytes( (float)intData.cx ) );
			list.AddRange( BitConverter.GetBytes( (float)intData.cy ) );
			list.AddRange( BitConverter.GetBytes( (float)intData.k1 ) );
			list.AddRange( BitConverter.GetBytes( (float)intData.k2 ) );
			list.AddRange( BitConverter.GetBytes( (float)intData.k3 ) );
			list.AddRange( BitConverter.GetBytes( (float)intData.p1 ) );
			list.AddRange( BitConverter.GetBytes( (float)intData.p2 ) );
			list.AddRange( BitConverter.GetBytes( timestamp.Ticks ) );
			// The length is stored in a single byte, so it is the character count modulo 256. A
			// 300-character serial records 44, yet all 300 bytes follow.
			list.Add( (byte)cameraSerial.Length );
			list.AddRange( Encoding.ASCII.GetBytes( cameraSerial ) );
			// Focal length errors come before center errors, the reverse of the parameter order.
			// This matches fx, fy preceding cx, cy above.
			list.AddRange( BitConverter.GetBytes( (float)focalLengthError.X ) );
			list.AddRange( BitConverter.GetBytes( (float)focalLengthError.Y ) );
			list.AddRange( BitConverter.GetBytes( (float)centerError.X ) );
			list.AddRange( BitConverter.GetBytes( (float)centerError.Y ) );
			list.AddRange( BitConverter.GetBytes( (float)k1Error ) );
			list.AddRange( BitConverter.GetBytes( (float)k2Error ) );
			list.AddRange( BitConverter.GetBytes( (float)k3Error ) );
			list.AddRange( BitConverter.GetBytes( (float)p1Error ) );
			list.AddRange( BitConverter.GetBytes( (float)p2Error ) );
			list.AddRange( BitConverter.GetBytes( (float)pixelError.X ) );
			list.AddRange( BitConverter.GetBytes( (float)pixelError.Y ) );
			list.AddRange( BitConverter.GetBytes( (uint)cornersPerImage ) );
			list.AddRange( BitConverter.GetBytes( (uint)numberOfImages ) );
			// The returned bytes are the same ones written to disk, so callers can compare them
			// without rereading the file.
			var res = list.ToArray();
			System.IO.File.WriteAllBytes( filename, res );
			Log.appendOk( bww );
			return res;
		}

		internal static byte[] writeLenscalib( BatchWorkerWindow bww, IntrinsicData intData, int hardwareConfig, string filename ) {
			Log.beginAction( bww, "Writing BBT lenscalib file to " + filename );
			filename = bww.resultFilename + filename;
			// The byte content comes entirely from IntrinsicData.getLenscalib; this method only
			// writes and returns it.
			var res = intData.getLenscalib( hardwareConfig, false );
			System.IO.File.WriteAllBytes( filename, res );
			Log.appendOk( bww );
			return res;
		}

		internal static void writeIntrinsicData( BatchWorkerWindow bww, IntrinsicData intData, string filename ) {
			Log.beginAction( bww, "Writing intrinsic calibration results to " + filename );
			filename = bww.resultFilename + filename;
			// The object is serialized with default settings, and readIntrinsicData deserializes
			// with defaults too, so the pair round-trips through the same JSON shape.
			var jsonString = JsonConvert.SerializeObject( intData );
			System.IO.File.WriteAllText( filename, jsonString );
			Log.appendOk( bww );
		}

		/// <summary>
		/// The input directory is combined with a relative name before logging, so the log shows the full path.
		/// </summary>
		internal static IntrinsicData readIntrinsicData( BatchWorkerWindow bww, string filename ) {
			filename = Path.Combine( bww.inputDirectory, filename );
			Log.beginAction( bww, "Reading intrinsic calibration results from " + filename );
			string jsonString = System.IO.File.ReadAllText( filename );
			// A file holding the JSON literal null yields a null result rather than an exception.
			IntrinsicData intData = JsonConvert.DeserializeObject<IntrinsicData>( jsonString );
			Log.appendOk( bww );
			return intData;
		}

		internal static void writeExtrinsicResult( BatchWorkerWindow bww, ExtrinsicData extData, string filename ) {
			Log.beginAction( bww, "Writing extrinsic calibration results to " + filename );
			filename = bww.resultFilename + filename;
			var jsonString = JsonConvert.SerializeObject( extData );
			System.IO.File.WriteAllText( filename, jsonString );
			Log.appendOk( bww );
		}

		internal static ExtrinsicData readExtrinsicResult( BatchWorkerWindow bww, string filename ) {
			// Path handling matches readIntrinsicData, so the log line shows the combined path.
			filename = Path.Combine( bww.inputDirectory, filename );
			Log.beginAction( bww, "Reading extrinsic calibration results from " + filename );
			string jsonString = System.IO.File.ReadAllText( filename );
			ExtrinsicData extData = JsonConvert.DeserializeObject<ExtrinsicData>( jsonString );
			Log.appendOk( bww );
			return extData;
		}

		/// <summary>
		/// Writes a geomModel.bin file.
		/// </summary>
		internal static byte[] writeGeomModel( BatchWorkerWindow bww, int lensIdTof, IntrinsicData intDataTof,
			int lensIdRgb, IntrinsicData intDataRgb, ExtrinsicData extDataTof, ExtrinsicData extDataRgb, string filename )
		{
			Log.beginAction( bww, "Saving geomModel to " + filename );
			filename = bww.resultFilename + filename;
			// Header.
			var list = new List<byte>();
			// The header holds three ushorts (two magic values and format version 1), four
			// TOF-side ushorts, two RGB resolutions and a flags word, 20 bytes in all.
			list.AddRange( BitConverter.GetBytes( (ushort)0x4742 ) ); // magic number
			list.AddRange( BitConverter.GetBytes( (ushort)0x4C54 ) ); // magic number
			list.AddRange( BitConverter.GetBytes( (ushort)1 ) ); // format version
			// Both lens IDs depend on intDataTof. When it is null, lensIdRgb is written as zero as
			// well, whatever value was passed.
			if( intDataTof != null ) {
				list.AddRange( BitConverter.GetBytes( (ushort)lensIdTof ) );
				list.AddRange( BitConverter.GetBytes( (ushort)lensIdRgb ) );
				list.AddRange( BitConverter.GetBytes( (ushort)intDataTof.xRes ) );
				list.AddRange( BitConverter.GetBytes( (ushort)intDataTof.yRes ) );
			} else {
				for( int i=0; i<4; i++ ) {
					list.AddRange( BitConverter.GetBytes( (ushort)0 ) );
				}
			}
			if( intDataRgb != null ) {
				list.AddRange( BitConverter.GetBytes( (ushort)intDataRgb.xRes ) );
				list.AddRange( BitConverter.GetBytes( (ushort)intDataRgb.yRes ) );
			} else {
				for (int i = 0; i < 2; i++) {
					list.AddRange(BitConverter.GetBytes((ushort)0));
				}
			}
			// Flags: bit 0 is TOF intrinsics, bit 1 RGB intrinsics, bits 2 and 3 the fisheye model
			// for each, bits 4 and 5 extrinsics, and bits 6 and 7 inverse extrinsics. For example,
			// TOF intrinsics without fisheye plus TOF extrinsics gives 1 | 16 | 64 = 81.
			int dataSetsPresent = 0;
			dataSetsPresent |= intDataTof == null ? 0 : 1;
			dataSetsPresent |= intDataRgb == null ? 0 : 2;
			if( intDataTof != null ) {
				dataSetsPresent |= intDataTof.isFisheyeModel ? 4 : 0;
			}
			if( intDataRgb != null ) {
				dataSetsPresent |= intDataRgb.isFisheyeModel ? 8 : 0;
			}
			dataSetsPresent |= extDataTof == null ? 0 : 16;
			dataSetsPresent |= extDataRgb == null ? 0 : 32;
			// Bits 6 and 7 use the same null checks as bits 4 and 5, because the matrix and its
			// inverse are both written from one ExtrinsicData object.
			dataSetsPresent |= extDataTof == null ? 0 : 64;
			dataSetsPresent |= extDataRgb == null ? 0 : 128;
			list.AddRange( BitConverter.GetBytes( (ushort)dataSetsPresent ) );
			// fill to 64 bytes header
			for( int i = 0; i < 21; i++ ) {
				list.AddRange( BitConverter.GetBytes( (ushort)0 ) );
			}
			// The 20 header bytes plus 42 bytes of zero padding make 62 bytes. The CRC16 computed
			// over them brings the header to 64 bytes, and readGeomModel recomputes it over the
			// same 62.
			var crc16 = new CRCTool();
			ushort headerChecksum = crc16.crctable16( list.ToArray(), 0, list.Count );
			list.AddRange( BitConverter.GetBytes( headerChecksum ) );
			// data.
			// intrinsic calibration
			if( intDataTof != null ) {
				// The data section is 72 floats: four pinhole values per camera, eight distortion
				// values per camera, then four 12-float matrix blocks. Absent sets are written as
				// zeros, so every offset stays fixed.
				list.AddRange( BitConverter.GetBytes( (float)intDataTof.fx ) );
				list.AddRange( BitConverter.GetBytes( (float)intDataTof.fy ) );
				list.AddRange( BitConverter.GetBytes( (float)intDataTof.cx ) );
				list.AddRange( BitConverter.GetBytes( (float)intDataTof.cy ) );
			} else {
				for( int i = 0; i < 4; i++ ) {
					list.AddRange( BitConverter.GetBytes( (float)0 ) );
				}
			}
			if( intDataRgb != null ) {
				list.AddRange( BitConverter.GetBytes( (float)intDataRgb.fx ) );
				list.AddRange( BitConverter.GetBytes( (float)intDataRgb.fy ) );
				list.AddRange( BitConverter.GetBytes( (float)intDataRgb.cx ) );
				list.AddRange( BitConverter.GetBytes( (float)intDataRgb.cy ) );
			}
			else {
				for (int i = 0; i < 4; i++) {
					list.AddRange( BitConverter.GetBytes( (float)0 ) );
				}
			}
			if( intDataTof != null ) {
				list.AddRange( BitConverter.GetBytes( (float)intDataTof.k1 ) ); // k1
				list.AddRange( BitConverter.GetBytes( (float)intDataTof.k2 ) ); // k2
				list.AddRange( BitConverter.GetBytes( (float)intDataTof.k3 ) ); // k3
				list.AddRange( BitConverter.GetBytes( (float)intDataTof.k4 ) ); // k4 or 0
				// The p3 and p4 slots are always zero, and readGeomModel skips them.
				list.AddRange( BitConverter.GetBytes( 0f ) ); // p3
				list.AddRange( BitConverter.GetBytes( 0f ) ); // p4
				list.AddRange( BitConverter.GetBytes( (float)intDataTof.p1 ) ); // p1
				list.AddRange( BitConverter.GetBytes( (float)intDataTof.p2 ) ); // p2
			} else {
				for( int i = 0; i < 8; i++ ) {
					list.AddRange( BitConverter.GetBytes( (float)0 ) );
				}
			}
			if( intDataRgb != null ) {
				list.AddRange( BitConverter.GetBytes( (float)intDataRgb.k1 ) ); // k1
				list.AddRange( BitConverter.GetBytes( (float)intDataRgb.k2 ) ); // k2
				list.AddRange( BitConverter.GetBytes( (float)intDataRgb.k3 ) ); // k3
				list.AddRange( BitConverter.GetBytes( (float)intDataRgb.k4 ) ); // k4 or 0
				list.AddRange( BitConverter.GetBytes( 0f ) ); // p3
				list.AddRange( BitConverter.GetBytes( 0f ) ); // p4
				list.AddRange( BitConverter.GetBytes( (float)intDataRgb.p1 ) ); // p1
				list.AddRange( BitConverter.GetBytes( (float)intDataRgb.p2 ) ); // p2
			} else {
				for( int i = 0; i < 8; i++ ) {
					list.AddRange( BitConverter.GetBytes( (float)0 ) );
				}
			}
			// extrinsic calibration
			if( extDataTof != null ) {
				// Matrix entries are written row by row over the array's own bounds. The reader
				// takes exactly 12 floats per block, so a matrix with a different element count
				// would shift every later field.
				var mat = extDataTof.rotTrlMat.Data;
				int height = mat.GetUpperBound(0);
				int width = mat.GetUpperBound(1);
				for( int row = mat.GetLowerBound(0); row <= height; row++ ) {
					for( int col = mat.GetLowerBound(1); col <= width; col++ ) {
						var val = mat[row,col];
						list.AddRange( BitConverter.GetBytes( (float)val ) );
					}
				}
			} else {
				for( int i = 0; i < 12; i++ ) {
					list.AddRange( BitConverter.GetBytes( (float)0 ) );
				}
			}
			if( extDataRgb != null ) {
				var mat = extDataRgb.rotTrlMat.Data;
				int height = mat.GetUpperBound(0);
				int width = mat.GetUpperBound(1);
				for( int row = mat.GetLowerBound(0); row <= height; row++ ) {
					for( int col = mat.GetLowerBound(1); col <= width; col++ ) {
						var val = mat[row,col];
						list.AddRange( BitConverter.GetBytes( (float)val ) );
					}
				}
			} else {
				for( int i = 0; i < 12; i++ ) {
					list.AddRange( BitConverter.GetBytes( (float)0 ) );
				}
			}
			if( extDataTof != null ) {
				// The inverse blocks follow both forward blocks, TOF before RGB, in the same order
				// the reader uses.
				var mat = extDataTof.rotTrlMatInv.Data;
				int height = mat.GetUpperBound(0);
				int width = mat.GetUpperBound(1);
				for( int row = mat.GetLowerBound(0); row <= height; row++ ) {
					for( int col = mat.GetLowerBound(1); col <= width; col++ ) {
						var val = mat[row,col];
						list.AddRange( BitConverter.GetBytes( (float)val ) );
					}
				}
			} else {
				for( int i = 0; i < 12; i++ ) {
					list.AddRange( BitConverter.GetBytes( (float)0 ) );
				}
			}
			if( extDataRgb != null ) {
				var mat = extDataRgb.rotTrlMatInv.Data;
				int height = mat.GetUpperBound(0);
				int width = mat.GetUpperBound(1);
				for( int row = mat.GetLowerBound(0); row <= height; row++ ) {
					for( int col = mat.GetLowerBound(1); col <= width; col++ ) {
						var val = mat[row,col];
						list.AddRange( BitConverter.GetBytes( (float)val ) );
					}
				}
			} else {
				for( int i = 0; i < 12; i++ ) {
					list.AddRange( BitConverter.GetBytes( (float)0 ) );
				}
			}
			// crc32
			var crcTool = new CRCTool();
			// CRC_32 is selected only for this trailer; the header used crctable16 on an
			// uninitialised CRCTool. The 32-bit value covers all 352 preceding bytes, header
			// checksum included, giving a 356-byte file.
			crcTool.Init( CRCTool.CRCCode.CRC_32 );
			uint crc32 = (uint)crcTool.crctablefast( list.ToArray() );
			list.AddRange( BitConverter.GetBytes( (uint)crc32 ) );
			var res = list.ToArray();
			System.IO.File.WriteAllBytes( filename, res );
			Log.appendOk( bww );
			return res;
		}

		internal static void readGeomModel(BatchWorkerWindow bww, string filename, out IntrinsicData intDataTof,
			out IntrinsicData intDataRgb, out ExtrinsicData extDataTof, out ExtrinsicData extDataRgb)
		{
			// A null bww is allowed here: the name is then used as is. This method writes no log
			// actions.
			filename = Path.Combine( bww?.inputDirectory ?? "", filename );
			// readPtr is the one cursor through the buffer, and each read advances it by the
			// field's size. The offsets match the writer only while both walk the same order.
			int readPtr = 0;
			byte[] file = System.IO.File.ReadAllBytes( filename );
			// Header.
			UInt16 magic1 = BitConverter.ToUInt16( file, readPtr );
			readPtr+=2;
			UInt16 magic2 = BitConverter.ToUInt16( file, readPtr );
			readPtr += 2;
			UInt16 formatVersion = BitConverter.ToUInt16( file, readPtr );
			readPtr += 2;
			UInt16 lensIdTof = BitConverter.ToUInt16( file, readPtr );
			readPtr += 2;
			UInt16 lensIdRgb = BitConverter.ToUInt16( file, readPtr );
			readPtr += 2;
			UInt16 xResTof = BitConverter.ToUInt16( file, readPtr );
			readPtr += 2;
			UInt16 yResTof = BitConverter.ToUInt16( file, readPtr );
			readPtr += 2;
			UInt16 xResRgb = BitConverter.ToUInt16( file, readPtr );
			readPtr += 2;
			UInt16 yResRgb = BitConverter.ToUInt16( file, readPtr );
			readPtr += 2;
			UInt16 dataSetsPresent = BitConverter.ToUInt16( file, readPtr );
			readPtr += 2;
			// The 42 reserved bytes move the cursor from 20 to 62, matching the 21 zero ushorts
			// that writeGeomModel emits.
			readPtr += 6 * 7; // reserved
			var crc16 = new CRCTool();
			// The checksum is recomputed over bytes 0 to 61 and compared with the stored ushort at
			// offset 62. A file shorter than 64 bytes makes a BitConverter read throw before this
			// comparison.
			ushort headerChecksum = crc16.crctable16( file, 0, readPtr );
			UInt16 readHeaderChecksum = BitConverter.ToUInt16( file, readPtr );
			readPtr += 2;
			// Verify header.
			if( readHeaderChecksum != headerChecksum ) {
				throw new TestFailedException( "header crc mismatch" );
			}
			// Data.
			float fxTof = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float fyTof = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float cxTof = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float cyTof = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;

			float fxRgb = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float fyRgb = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float cxRgb = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float cyRgb = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;

			float k1Tof = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float k2Tof = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float k3Tof = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float k4Tof = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			// p3 and p4 are skipped without reading, since the writer stores zero there.
			readPtr += 4; // p3
			readPtr += 4; // p4
			float p1Tof = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float p2Tof = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;

			float k1Rgb = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float k2Rgb = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float k3Rgb = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float k4Rgb = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			readPtr += 4; // p3
			readPtr += 4; // p4
			float p1Rgb = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;
			float p2Rgb = BitConverter.ToSingle( file, readPtr );
			readPtr += 4;

			// Each matrix block is read as a flat 12-float array in the writer's row-by-row order,
			// then handed to the ExtrinsicData factories below.
			float[] rotTrlMatTof = new float[12];
			for( int i = 0; i < 12; i++ ) {
				rotTrlMatTof[i] = BitConverter.ToSingle( file, readPtr );
				readPtr +=4;
			}
			float[] rotTrlMatRgb = new float[12];
			for( int i = 0; i < 12; i++ ) {
				rotTrlMatRgb[i] = BitConverter.ToSingle( file, readPtr );
				readPtr += 4;
			}
			float[] rotTrlMatTofInv = new float[12];
			for( int i = 0; i < 12; i++ ) {
				rotTrlMatTofInv[i] = BitConverter.ToSingle( file, readPtr );
				readPtr += 4;
			}
			float[] rotTrlMatRgbInv = new float[12];
			for( int i = 0; i < 12; i++ ) {
				rotTrlMatRgbInv[i] = BitConverter.ToSingle( file, readPtr );
				readPtr += 4;
			}
			var crcTool = new CRCTool();
			crcTool.Init( CRCTool.CRCCode.CRC_32 );
			// The CRC32 covers bytes 0 to 351 (header, its checksum and all data) and is compared
			// with the stored value at 352. A file of 64 to 355 bytes passes the header check but
			// throws in one of the reads above.
			uint dataSetChecksum = (uint)crcTool.crctablefast( file, 0, readPtr );
			UInt32 readDataSetChecksum = BitConverter.ToUInt32( file, readPtr );
			readPtr += 4;
			// Verify dataset.
			if( readDataSetChecksum != dataSetChecksum ) {
				throw new TestFailedException( "header crc mismatch" );
			}

			// Translate to out parameters.
			intDataTof = null; 
			// The outputs are assigned only after both checksums pass, and any set whose flag bit
			// is clear stays null.
			intDataRgb = null;
			extDataTof = null;
			extDataRgb = null;
			// Bit 2 selects the fisheye form, which keeps k4 and passes NaN for p1 and p2;
			// otherwise k4 is NaN and p1 and p2 are kept. Bit 2 is consulted only when bit 0 is
			// set.
			if( (dataSetsPresent & 0x0001) > 0) {
				if( (dataSetsPresent & 0x0004) > 0) {
					intDataTof = new IntrinsicData( xResTof, yResTof, fxTof, fyTof, cxTof, cyTof, k1Tof, k2Tof, k3Tof, k4Tof, Single.NaN, Single.NaN, Single.NaN, Single.NaN, 0, Double.NaN );
				} else {
					intDataTof = new IntrinsicData( xResTof, yResTof, fxTof, fyTof, cxTof, cyTof, k1Tof, k2Tof, k3Tof, Single.NaN, Single.NaN, Single.NaN, p1Tof, p2Tof, 0, Double.NaN );
				}
			}
			if( (dataSetsPresent & 0x0002) > 0) {
				if( (dataSetsPresent & 0x0008) > 0) {
					intDataRgb = new IntrinsicData( xResRgb, yResRgb, fxRgb, fyRgb, cxRgb, cyRgb, k1Rgb, k2Rgb, k3Rgb, k4Rgb, Single.NaN, Single.NaN, Single.NaN, Single.NaN, 0, Double.NaN );
				} else {
					intDataRgb = new IntrinsicData( xResRgb, yResRgb, fxRgb, fyRgb, cxRgb, cyRgb, k1Rgb, k2Rgb, k3Rgb, Single.NaN, Single.NaN, Single.NaN, p1Rgb, p2Rgb, 0, Double.NaN );
				}
			}
			if( (dataSetsPresent & 0x0010) > 0 ) { // extData Tof present
				extDataTof = ExtrinsicData.fromRotTrlMat( rotTrlMatTof );
			}
			if( (dataSetsPresent & 0x0020) > 0 ) { // extData Rgb present
				extDataRgb = ExtrinsicData.fromRotTrlMat( rotTrlMatRgb );
			}
			// The inverse block is used only when the forward flag is clear. A file from
			// writeGeomModel sets both flags, so it always yields the forward matrix.
			if( extDataTof == null && (dataSetsPresent & 0x0040) > 0 ) { // inverted extData Tof present
				extDataTof = ExtrinsicData.fromRotTrlMatInv( rotTrlMatTofInv );
			}
			if( extDataRgb == null && (dataSetsPresent & 0x0080) > 0 ) { // inverted extData Rgb present
				extDataRgb = ExtrinsicData.fromRotTrlMatInv( rotTrlMatRgbInv );
			}
		}

		/// <summary>
		/// Both intrinsic sets are required; unlike writeGeomModel, there is no zero-filled
		/// fallback for a null set.
		/// </summary>
		internal static void writeOverlaycalib( BatchWorkerWindow bww, IntrinsicData intDataTof, IntrinsicData intDataRgb, BucketLut bucketLut, string filename ) {
			Log.beginAction( bww, "Saving overlayCalib to " + filename );
			filename = bww.resultFilename + filename;
			// Header.
			var list = new List<byte>();
			list.AddRange( BitConverter.GetBytes( (ushort)0x6F76 ) ); // magic number
			list.AddRange( BitConverter.GetBytes( (ushort)0x6C61 ) );
			list.AddRange( BitConverter.GetBytes( (ushort)1 ) ); // format version
			// The field of view is rounded with Math.Round's default to-even rule before the
			// ushort cast, so 70.5 is stored as 70 and 71.5 as 72.
			list.AddRange( BitConverter.GetBytes( (ushort)Math.Round( intDataTof.fovHor ) ) );
			list.AddRange( BitConverter.GetBytes( (ushort)Math.Round( intDataRgb.fovHor ) ) );
			list.AddRange( BitConverter.GetBytes( (ushort)intDataTof.xRes ) );
			list.AddRange( BitConverter.GetBytes( (ushort)intDataTof.yRes ) );
			list.AddRange( BitConverter.GetBytes( (ushort)intDataRgb.xRes ) );
			list.AddRange( BitConverter.GetBytes( (ushort)intDataRgb.yRes ) );
			// The depth range and bucket size come from BucketLut static fields, not from the
			// bucketLut argument. The same bucket size fills all three size slots.
			list.AddRange( BitConverter.GetBytes( BucketLut.lensCalibDepthMinMm_ ) ); // depthMinMm
			list.AddRange( BitConverter.GetBytes( BucketLut.lensCalibDepthMaxMm_ ) ); // depthMaxMm
			list.AddRange( BitConverter.GetBytes( BucketLut.lensCalibBucketSize_ ) ); // bucketSizeCenter
			list.AddRange( BitConverter.GetBytes( BucketLut.lensCalibBucketSize_ ) ); // bucketSizeBorder
			list.AddRange( BitConverter.GetBytes( BucketLut.lensCalibBucketSize_ ) ); // bucketSizeCorner
			// fill to 64 bytes header
			for( int i = 0; i < 17; i++ ) {
				list.AddRange( BitConverter.GetBytes( (ushort)0 ) );
			}
			// Nine ushorts, five constants and 17 padding ushorts reach 62 bytes before the CRC16
			// only if each of the five constants is two bytes wide.
			var crc16 = new CRCTool();
			ushort headerChecksum = crc16.crctable16( list.ToArray(), 0, list.Count );
			list.AddRange( BitConverter.GetBytes( headerChecksum ) );
			// data.
			for( int iBucket = 0; iBucket < bucketLut.centerToRight.Length; iBucket++ ) {
				// Each table is flattened with the last index innermost, in the order right,
				// bottom, left, top. The file stores no table dimensions.
				for( int xBucket = 0; xBucket < bucketLut.centerToRight[iBucket].Length; xBucket++ ) {
					for( int yBucket = 0; yBucket < bucketLut.centerToRight[iBucket][xBucket].Length; yBucket++ ) {
						list.AddRange( BitConverter.GetBytes( bucketLut.centerToRight[iBucket][xBucket][yBucket] ) );
					}
				}
			}
			for( int iBucket = 0; iBucket < bucketLut.centerToBottom.Length; iBucket++ ) {
				for( int xBucket = 0; xBucket < bucketLut.centerToBottom[iBucket].Length; xBucket++ ) {
					for( int yBucket = 0; yBucket < bucketLut.centerToBottom[iBucket][xBucket].Length; yBucket++ ) {
						list.AddRange( BitConverter.GetBytes( bucketLut.centerToBottom[iBucket][xBucket][yBucket] ) );
					}
				}
			}
			for( int iBucket = 0; iBucket < bucketLut.centerToLeft.Length; iBucket++ ) {
				for( int xBucket = 0; xBucket < bucketLut.centerToLeft[iBucket].Length; xBucket++ ) {
					for( int yBucket = 0; yBucket < bucketLut.centerToLeft[iBucket][xBucket].Length; yBucket++ ) {
						list.AddRange( BitConverter.GetBytes( bucketLut.centerToLeft[iBucket][xBucket][yBucket] ) );
					}
				}
			}
			for( int iBucket = 0; iBucket < bucketLut.centerToTop.Length; iBucket++ ) {
				for( int xBucket = 0; xBucket < bucketLut.centerToTop[iBucket].Length; xBucket++ ) {
					for( int yBucket = 0; yBucket < bucketLut.centerToTop[iBucket][xBucket].Length; yBucket++ ) {
						list.AddRange( BitConverter.GetBytes( bucketLut.centerToTop[iBucket][xBucket][yBucket] ) );
					}
				}
			}
			// crc32
			var crcTool = new CRCTool();
			// The CRC32 covers the header, its checksum and all table data.
			crcTool.Init( CRCTool.CRCCode.CRC_32 );
			uint crc32 = (uint)crcTool.crctablefast( list.ToArray() );
			list.AddRange( BitConverter.GetBytes( (uint)crc32 ) );
			System.IO.File.WriteAllBytes( filename, list.ToArray() );
			Log.appendOk( bww );
		}

		internal static void appendCsv( BatchWorkerWindow bww, string line, string filename, LogEn logEn = LogEn.Off ) {
			if( logEn == LogEn.On ) Log.beginAction( bww, "Appending a CSV line to " + filename );
			filename = bww.resultFilename + filename;
			// AppendAllText creates the file when it is absent and adds the platform newline after
			// each line. Logging is off by default so that per-row appends stay out of the log.
			System.IO.File.AppendAllText( filename, line + Environment.NewLine );
			if( logEn == LogEn.On ) Log.appendOk( bww );
		}
	}
}
