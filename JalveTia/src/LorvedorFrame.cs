/*
 * Holds one captured frame: a set of sensor channels plus header values (firmware version, three
 * temperatures, counters and timestamps). Methods that change channels never edit this frame; they
 * build a new one through the copy constructor, which keeps the header and swaps in a new channel
 * array. Static helpers pick frames by sequence counter (or take all when it is -1), check that
 * their channel layouts match, and hand per-channel lists to LorvedorChannel for averages and
 * extremes. Frames go to and from a binary form through native calls in LorvedorTofApi, and can
 * also be saved as JPEG, PNG or ASCII PCD files. The draw methods paint shapes into a byte buffer
 * read as one int per pixel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;

namespace JalveTia {
	public class LorvedorFrame {
		/// <summary>
		/// Three version bytes that toFrameC copies into the native struct as they are.
		/// </summary>
		private byte firmwareVersionMajor_;
		private byte firmwareVersionMinor_;
		private byte firmwareVersionNonFunc_;
		/// <summary>
		/// Temperatures are kept as double; empty() sets them to NaN and toFrameC narrows them to
		/// float.
		/// </summary>
		private double mainTemp_;
		private double ledTemp_;
		private double genericTemp_;
		/// <summary>
		/// frameCounter and timeStamp pass unchanged into the native struct; sequenceCounter is the
		/// value the static statistics methods filter on.
		/// </summary>
		private uint frameCounter_;
		private byte sequenceCounter_;
		private uint timeStamp_;

		/// <summary>
		/// Holds the array reference passed to a constructor; methods below build new arrays
		/// instead of writing into this one.
		/// </summary>
		private LorvedorChannel[] channels_;

		/// <summary>
		/// Local wall-clock time of the frame; empty() uses DateTime.MinValue.
		/// </summary>
		private DateTime timeStampLocal_;

		public byte firmwareVersionMajor { get { return firmwareVersionMajor_; } }
		public byte firmwareVersionMinor { get { return firmwareVersionMinor_; } }
		public byte firmwareVersionNonFunc { get { return firmwareVersionNonFunc_; } }
		public double mainTemp { get { return mainTemp_; } }
		public double ledTemp { get { return ledTemp_; } }
		public double genericTemp { get { return genericTemp_; } }
		public uint frameCounter { get { return frameCounter_; } }
		public byte sequenceCounter { get { return sequenceCounter_; } }
		public uint timeStamp { get { return timeStamp_; } }
		/// <summary>
		/// Each access makes a new read-only wrapper over the same array without copying it, so
		/// callers cannot replace elements.
		/// </summary>
		public ReadOnlyCollection<LorvedorChannel> channels { get { return Array.AsReadOnly(channels_); } }
		public DateTime timeStampLocal { get { return timeStampLocal_; } }

		/// <summary>
		/// Returns a placeholder frame with zero counters, NaN temperatures, MinValue time and a
		/// single channel of Unknown id and unit with -1 sizes, so callers get a frame with one
		/// channel rather than null.
		/// </summary>
		public static LorvedorFrame empty() {
			return new LorvedorFrame(0, 0, 0, double.NaN, double.NaN, double.NaN, 0, 0, 0,
				new LorvedorChannel[]{ new LorvedorChannel(null, ChannelId.Unknown, -1, -1, Unit.Unknown, 
									-1, -1, null, null, null) }, DateTime.MinValue);
		}

		public LorvedorFrame(byte firmwareVersionMajor, byte firmwareVersionMinor, byte firmwareVersionNonFunc,
				double mainTemp, double ledTemp, double genericTemp,
				uint frameCounter, byte sequenceCounter, uint timeStamp, 
				LorvedorChannel[] channels, DateTime timeStampLocal) {
			// A null channel array becomes an empty one, so the Length checks in other methods
			// never meet null.
			if(channels == null) channels = new LorvedorChannel[0];
			this.firmwareVersionMajor_ = firmwareVersionMajor;
			this.firmwareVersionMinor_ = firmwareVersionMinor;
			this.firmwareVersionNonFunc_ = firmwareVersionNonFunc;
			this.mainTemp_ = mainTemp;
			this.ledTemp_ = ledTemp;
			this.genericTemp_ = genericTemp;
			this.frameCounter_ = frameCounter;
			this.sequenceCounter_ = sequenceCounter;
			this.timeStamp_ = timeStamp;
			// The caller's array is stored as given, so changing its elements afterwards also
			// changes this frame.
			this.channels_ = channels;
			this.timeStampLocal_ = timeStampLocal;
		}

		/// <summary>
		/// Copies every header field of frame and replaces only the channels; every
		/// channel-changing method returns a frame made here, so the header of the source carries
		/// over unchanged. frame must not be null because its fields are read directly.
		/// </summary>
		public LorvedorFrame(LorvedorFrame frame, params LorvedorChannel[] channels) {
			if(channels == null) channels = new LorvedorChannel[0];
			this.firmwareVersionMajor_ = frame.firmwareVersionMajor_;
			this.firmwareVersionMinor_ = frame.firmwareVersionMinor_;
			this.firmwareVersionNonFunc_ = frame.firmwareVersionNonFunc_;
			this.mainTemp_ = frame.mainTemp_;
			this.ledTemp_ = frame.ledTemp_;
			this.genericTemp_ = frame.genericTemp_;
			this.frameCounter_ = frame.frameCounter_;
			this.sequenceCounter_ = frame.sequenceCounter_;
			this.timeStamp_ = frame.timeStamp_;
			this.channels_ = channels;
			this.timeStampLocal_ = frame.timeStampLocal_;
		}

		/// <summary>
		/// Reads the whole file, has the native layer decode it into an unmanaged frame, then
		/// converts that using the api's ignored values, phase/amplitude, integer-data and
		/// white-wall options. A non-Ok status or any exception gives null.
		/// </summary>
		public static LorvedorFrame deserializeFrame(string filename, ILorvedorTofApi lorvedorTofApi) {
			try {
				byte[] arr = System.IO.File.ReadAllBytes(filename);
				// ptr starts at zero and is filled by the native call; size carries the byte count
				// of the file in.
				IntPtr ptr = IntPtr.Zero;
				uint size = (uint) arr.Length;
				if(LorvedorTofApi.deserializeFrame(ref ptr, arr, ref size) != Status.Ok)
					return null;
				return LorvedorTofApi.toLorvedorFrame(ptr, lorvedorTofApi.valuesToIgnore, 
					lorvedorTofApi.calcPhaseAmplitude, lorvedorTofApi.intData, lorvedorTofApi.alignWhiteWall);
			} catch {
				return null;
			}
		}

		/// <summary>
		/// Builds the native frame copy, asks the native layer for the byte length, allocates
		/// exactly that many bytes and serializes into them. Once the native frame exists it is
		/// freed on every path, and frameSerialized is null whenever a status other than Ok is
		/// returned.
		/// </summary>
		public unsafe Status serializeFrame(out byte[] frameSerialized) {
			//convert the frame to this format first
			LorvedorTofApi.FrameC* outFrameC = toFrameC();
			if(outFrameC == null) {
				frameSerialized = null;
				return Status.RuntimeError;
			}

			uint length = 0;
			Status s = LorvedorTofApi.BTAgetSerializedLength(outFrameC, &length);
			if(s != Status.Ok) {
				LorvedorTofApi.freeFrameMarshal(outFrameC);
				frameSerialized = null;
				return s;
			}

			frameSerialized = new byte[length];
			// The array is pinned so the native code can write through a raw pointer; length is
			// passed by address so the call can update it.
			fixed(byte* outSerialized = frameSerialized) {
				s = LorvedorTofApi.BTAserializeFrame(outFrameC, outSerialized, &length);
			}

			LorvedorTofApi.freeFrameMarshal(outFrameC);
			if(s != Status.Ok) {
				frameSerialized = null;
				return s;
			}

			return Status.Ok;
		}

		/// <summary>
		/// Linear scan that returns the position of the first channel with this id, or -1; later
		/// channels with the same id are not reached.
		/// </summary>
		public int indexOf(ChannelId channelId) {
			for(int i = 0;i < channels_.Length;i++) {
				if(channels_[i].id == channelId)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Checks only the index range, not any channel property; true for 0 up to the channel
		/// count minus one.
		/// </summary>
		public bool contains(int channelNr) {
			return channelNr >= 0 && channelNr < channels_.Length;
		}

		/// <summary>
		/// Copies the channel list, appends the channel and returns a new frame. Example: a frame
		/// with 2 channels yields a new frame with 3 while the original keeps 2.
		/// </summary>
		public LorvedorFrame addChannel(LorvedorChannel channel) {
			List<LorvedorChannel> newChannels = new List<LorvedorChannel>(channels);
			newChannels.Add(channel);
			return new LorvedorFrame(this, newChannels.ToArray());
		}

		/// <summary>
		/// Returns this same object when no channel has the id; otherwise returns a new frame with
		/// every channel of that id removed, so duplicates go too.
		/// </summary>
		public LorvedorFrame removeChannel(ChannelId id) {
			if(indexOf(id) == -1)
				return this;

			List<LorvedorChannel> newChannels = new List<LorvedorChannel>();
			for(int i = 0;i < channels.Count;i++) {
				if(channels[i].id != id)
					newChannels.Add(channels[i]);
			}
			return new LorvedorFrame(this, newChannels.ToArray());
		}

		/// <summary>
		/// An out-of-range number gives a frame with no channels instead of throwing.
		/// </summary>
		public LorvedorFrame retain(int channelNr) {
			if(channelNr >= 0 && channelNr < channels_.Length) {
				return new LorvedorFrame(this, new LorvedorChannel[] { channels_[channelNr] });
			}
			return new LorvedorFrame(this, new LorvedorChannel[0]);
		}

		/// <summary>
		/// Keeps all channels with the id in their original order; if none match, the channel array
		/// is empty.
		/// </summary>
		public LorvedorFrame retain(ChannelId channelId) {
			List<LorvedorChannel> retainedChannels = new List<LorvedorChannel>();
			for(int i = 0; i < channels_.Length; i++) {
				if(channels_[i].id == channelId) {
					retainedChannels.Add(channels_[i]);
				}
			}
			return new LorvedorFrame(this, retainedChannels.ToArray());
		}

		/// <summary>
		/// Each cutToRoi overload applies the matching LorvedorChannel.cutToRoi to every channel
		/// and keeps the channel order and header; how the bounds are read is decided at channel
		/// level.
		/// </summary>
		public LorvedorFrame cutToRoi(int roiStartX, int roiStartY, int roiEndX, int roiEndY) {
			LorvedorChannel[] newChannels = new LorvedorChannel[channels_.Length];
			for(int i = 0;i < channels_.Length;i++) {
				newChannels[i] = channels_[i].cutToRoi(roiStartX, roiStartY, roiEndX, roiEndY);
			}
			return new LorvedorFrame(this, newChannels);
		}

		/// <summary>
		/// Same per-channel loop with double bounds, passed on unchanged.
		/// </summary>
		public LorvedorFrame cutToRoi(double roiStartXd, double roiStartYd, double roiEndXd, double roiEndYd) {
			LorvedorChannel[] newChannels = new LorvedorChannel[channels_.Length];
			for (int i = 0; i < channels_.Length; i++) {
				newChannels[i] = channels_[i].cutToRoi(roiStartXd, roiStartYd, roiEndXd, roiEndYd);
			}
			return new LorvedorFrame(this, newChannels);
		}

		/// <summary>
		/// Takes two values named as resolutions instead of corner coordinates, as doubles.
		/// </summary>
		public LorvedorFrame cutToRoi(double roiResXd, double roiResYd) {
			LorvedorChannel[] newChannels = new LorvedorChannel[channels_.Length];
			for (int i = 0; i < channels_.Length; i++) {
				newChannels[i] = channels_[i].cutToRoi(roiResXd, roiResYd);
			}
			return new LorvedorFrame(this, newChannels);
		}

		/// <summary>
		/// Int form of the resolution-style cut, applied to each channel in turn.
		/// </summary>
		public LorvedorFrame cutToRoi(int roiResX, int roiResY) {
			LorvedorChannel[] newChannels = new LorvedorChannel[channels_.Length];
			for (int i = 0; i < channels_.Length; i++) {
				newChannels[i] = channels_[i].cutToRoi(roiResX, roiResY);
			}
			return new LorvedorFrame(this, newChannels);
		}

		/// <summary>
		/// Copies each channel's own min and max into arrays indexed like the channels; a frame
		/// with no channels gives two empty arrays.
		/// </summary>
		public void getMinMax(out double[] mins, out double[] maxs) {
			mins = new double[channels_.Length];
			maxs = new double[channels_.Length];
			for(int i = 0;i < channels_.Length;i++) {
				mins[i] = channels_[i].min;
				maxs[i] = channels_[i].max;
			}
		}

		/// <summary>
		/// Three parallel arrays, one entry per channel, read from each channel's stored
		/// statistics.
		/// </summary>
		public void getAverage(out double[] avgs, out double[] stdDevs, out int[] sampleCounts) {
			avgs = new double[channels_.Length];
			stdDevs = new double[channels_.Length];
			sampleCounts = new int[channels_.Length];
			for(int i = 0;i < channels_.Length;i++) {
				avgs[i] = channels_[i].avg;
				stdDevs[i] = channels_[i].stdDev;
				sampleCounts[i] = channels_[i].sampleCount;
			}
		}

		/// <summary>
		/// creates a new list where each frames only contains the channel with number "channelNr"
		/// </summary>
		public static List<LorvedorFrame> retain(List<LorvedorFrame> frames, int channelNr) {
			// Capacity is preset to the list size. Each output frame comes from the instance
			// retain, so frames where the number is out of range end up with no channels.
			List<LorvedorFrame> newFrames = new List<LorvedorFrame>(frames.Count());
			foreach(LorvedorFrame frame in frames) {
				newFrames.Add(frame.retain(channelNr));
			}
			return newFrames;
		}

		/// <summary>
		/// creates a new list where each frame only contains channels with id "channelId"
		/// </summary>
		public static List<LorvedorFrame> retain(List<LorvedorFrame> frames, ChannelId channelId) {
			// Output frames keep the input order, and a frame without the id keeps its header but
			// has no channels.
			List<LorvedorFrame> newFrames = new List<LorvedorFrame>(frames.Count());
			foreach(LorvedorFrame frame in frames) {
				newFrames.Add(frame.retain(channelId));
			}
			return newFrames;
		}

		/// <summary>
		/// Applies the int resolution cut to each frame in order.
		/// </summary>
		public static List<LorvedorFrame> cutToRoi(List<LorvedorFrame> frames, int roiResX, int roiResY) {
			List<LorvedorFrame> newFrames = new List<LorvedorFrame>(frames.Count());
			foreach(LorvedorFrame frame in frames) {
				newFrames.Add(frame.cutToRoi(roiResX, roiResY));
			}
			return newFrames;
		}

		/// <summary>
		/// Finds the first frame that matches sequenceNumber (-1 matches any) and requires every
		/// frame in frames, matching or not, to share its channel count, ids and resolutions. It
		/// then averages each channel position across the matching frames only. All outputs are
		/// null when nothing matches, layouts differ, a channel result comes back null or memory
		/// runs out. Example: counters 0,1,0,1 with sequenceNumber 1 take the second frame as
		/// reference and average the second and fourth.
		/// </summary>
		public static void getAverage(IEnumerable<LorvedorFrame> frames, int sequenceNumber, 
				out LorvedorFrame avg, out LorvedorFrame std, out int[][] sampleCounts) {
			try {
				//find first frame with this sequencenumber
				LorvedorFrame referenceFrame = null;
				foreach(LorvedorFrame frame in frames) {
					// -1 is the wildcard; since sequenceCounter_ is a byte, any other value
					// outside 0 to 255 never matches.
					if(sequenceNumber == -1 || frame.sequenceCounter_ == sequenceNumber) {
						referenceFrame = frame;
						break;
					}
				}
				if(referenceFrame == null) {
					avg = null;
					std = null;
					sampleCounts = null;
					return;
				}

				//verify that all frames have the same amount of channels and the same id, yRes and xRes as the first one
				foreach(LorvedorFrame frame in frames) {
					if(frame.channels_.Length != referenceFrame.channels_.Length) {
						avg = null;
						std = null;
						sampleCounts = null;
						return;
					}
					for(int i = 0; i < frame.channels_.Length; i++) {
						if(frame.channels_[i].xRes != referenceFrame.channels_[i].xRes ||
								frame.channels_[i].yRes != referenceFrame.channels_[i].yRes ||
								frame.channels_[i].id != referenceFrame.channels_[i].id) {
							avg = null;
							std = null;
							sampleCounts = null;
							return;
						}
					}
				}

				//gather all data first
				LorvedorChannel[] avgChannels = new LorvedorChannel[referenceFrame.channels_.Length];
				LorvedorChannel[] stdChannels = new LorvedorChannel[referenceFrame.channels_.Length];
				sampleCounts = new int[referenceFrame.channels_.Length][];
				for(int i = 0;i < referenceFrame.channels_.Length;i++) {
					// One list per channel position i, gathering channel i of each matching frame;
					// the layout check above guarantees index i exists in every frame.
					List<LorvedorChannel> bigArr = new List<LorvedorChannel>(frames.Count());
					foreach(LorvedorFrame frame in frames) {
						if(sequenceNumber == -1 || frame.sequenceCounter_ == sequenceNumber)
							bigArr.Add(frame.channels_[i]);
					}
					// LorvedorChannel returns the average and deviation as whole channels and an
					// int array of counts for this position.
					LorvedorChannel.getAverage(bigArr, out avgChannels[i], out stdChannels[i], out sampleCounts[i]);
					if(avgChannels[i] == null || stdChannels[i] == null || sampleCounts == null) {
						avg = null;
						std = null;
						sampleCounts = null;
						return;
					}
				}

				// Both result frames take the reference frame's header, so their counters and
				// timestamps are those of the first matching frame.
				avg = new LorvedorFrame(referenceFrame, avgChannels);
				std = new LorvedorFrame(referenceFrame, stdChannels);
			} catch(System.OutOfMemoryException) {
				avg = null;
				std = null;
				sampleCounts = null;
			}
		}

		public LorvedorFrame brightenRadial(ChannelId channelId, double upscaleFactorAtCenter, double x0, double y0) {
			LorvedorChannel[] newChannels = new LorvedorChannel[channels_.Length];
			for(int i = 0; i < channels_.Length; i++) {
				if(channels_[i].id == ChannelId.Amplitude) //only works for greyscale channels
					newChannels[i] = channels_[i].brightenRadial(upscaleFactorAtCenter, x0, y0);
				else
					newChannels[i] = channels_[i];
			}
			// Channels not replaced are the same objects as in this frame and are shared by both
			// frames.
			return new LorvedorFrame(this, newChannels);
		}

		/// <summary>
		/// Same reference search and layout checks as the overload that returns frames, but each
		/// channel position is reduced to single numbers avg[i], std[i] and sampleCounts[i]. The
		/// outputs are null on no match, a layout mismatch or running out of memory.
		/// </summary>
		public static void getAverage(IEnumerable<LorvedorFrame> frames, int sequenceNumber,
				out double[] avg, out double[] std, out int[] sampleCounts) {
			try {
				//find first frame with this sequencenumber
				LorvedorFrame referenceFrame = null;
				foreach(LorvedorFrame frame in frames) {
					if(sequenceNumber == -1 || frame.sequenceCounter_ == sequenceNumber) {
						referenceFrame = frame;
						break;
					}
				}
				if(referenceFrame == null) {
					avg = null;
					std = null;
					sampleCounts = null;
					return;
				}

				//verify that all frames have the same amount of channels and the same id, yRes and xRes as the first one
				foreach(LorvedorFrame frame in frames) {
					if(frame.channels_.Length != referenceFrame.channels_.Length) {
						avg = null;
						std = null;
						sampleCounts = null;
						return;
					}
					for(int i = 0; i < referenceFrame.channels_.Length; i++) {
						if(frame.channels_[i].xRes != referenceFrame.channels_[i].xRes ||
								frame.channels_[i].yRes != referenceFrame.channels_[i].yRes ||
								frame.channels_[i].id != referenceFrame.channels_[i].id) {
							avg = null;
							std = null;
							sampleCounts = null;
							return;
						}
					}
				}

				//gather all data first
				avg = new double[referenceFrame.channels_.Length];
				std = new double[referenceFrame.channels_.Length];
				sampleCounts = new int[referenceFrame.channels_.Length];
				for(int i = 0;i < referenceFrame.channels_.Length;i++) {
					// frames is enumerated again for every channel, so it must yield the same
					// sequence each time; Count() also walks it once more unless it is a
					// collection.
					List<LorvedorChannel> bigArr = new List<LorvedorChannel>(frames.Count());
					foreach(LorvedorFrame frame in frames) {
						if(sequenceNumber == -1 || frame.sequenceCounter_ == sequenceNumber)
							bigArr.Add(frame.channels_[i]);
					}
					LorvedorChannel.getAverage(bigArr, out avg[i], out std[i], out sampleCounts[i]);
				}
			} catch(System.OutOfMemoryException) {
				avg = null;
				std = null;
				sampleCounts = null;
			}
		}

		/// <summary>
		/// Reduces each channel position to one minimum and one maximum over all matching frames,
		/// after the same reference search and layout checks; both arrays are null on failure.
		/// </summary>
		public static void getMinMax(IEnumerable<LorvedorFrame> frames, int sequenceNumber, out double[] mins, out double[] maxs) {
			try {
				//find first frame with this sequencenumber
				LorvedorFrame referenceFrame = null;
				foreach(LorvedorFrame frame in frames) {
					if(sequenceNumber == -1 || frame.sequenceCounter_ == sequenceNumber) {
						referenceFrame = frame;
						break;
					}
				}
				if(referenceFrame == null) {
					mins = null;
					maxs = null;
					return;
				}

				//verify that all frames have the same amount of channels and the same id, yRes and xRes as the first one
				foreach(LorvedorFrame frame in frames) {
					if(frame.channels_.Length != referenceFrame.channels_.Length) {
						mins = null;
						maxs = null;
						return;
					}
					for(int i = 0; i < frame.channels_.Length; i++) {
						if(frame.channels_[i].xRes != referenceFrame.channels_[i].xRes ||
								frame.channels_[i].yRes != referenceFrame.channels_[i].yRes ||
								frame.channels_[i].id != referenceFrame.channels_[i].id) {
							mins = null;
							maxs = null;
							return;
						}
					}
				}

				//gather all data first
				mins = new double[referenceFrame.channels_.Length];
				maxs = new double[referenceFrame.channels_.Length];
				for(int i = 0; i < referenceFrame.channels_.Length; i++) {
					List<LorvedorChannel> channelList = new List<LorvedorChannel>(frames.Count());
					foreach(LorvedorFrame frame in frames) {
						if(sequenceNumber == -1 || frame.sequenceCounter_ == sequenceNumber)
							channelList.Add(frame.channels_[i]);
					}
					// LorvedorChannel.getMinMax combines the gathered channels for position i into
					// one min and one max.
					LorvedorChannel.getMinMax(channelList, out mins[i], out maxs[i]);
				}
			} catch(System.OutOfMemoryException) {
				mins = null;
				maxs = null;
			}
		}

		/// <summary>
		/// Gets the maximum sequence number from a set of captured frames.
		/// </summary>
		public static byte getMaxSequenceNumber(List<LorvedorFrame> frames) {
			// Starts at 0, so an empty list and a list where every counter is 0 both return 0.
			byte maxSequenceNumber = 0;
			foreach(LorvedorFrame frame in frames) {
				if(frame.sequenceCounter_ > maxSequenceNumber)
					maxSequenceNumber = frame.sequenceCounter_;
			}
			return maxSequenceNumber;
		}

		/// <summary>
		/// Saves an RGB (8-bit per channel) picture to a JPEG file.
		/// </summary>
		/// <param name="colorData">data to save to file, encoded in BGR, 3 bytes per pixel, scanline order (first line top)</param>
		/// <param name="xRes">width of image</param>
		/// <param name="yRes">height of image</param>
		/// <param name="filename">file to write to</param>
		/// <returns>Status.Ok if data was successfully written to file, else an error status</returns>
		public static Status saveToJpgFile(byte[] colorData, int xRes, int yRes, string filename) {
			try {
				Bitmap bmOut = new Bitmap(xRes, yRes, PixelFormat.Format24bppRgb);
				// The bitmap is 24 bits per pixel, and colorData is copied row by row, since each
				// bitmap row may be padded so that the stride is a multiple of 4.
				BitmapData dataOut = bmOut.LockBits(new Rectangle(0, 0, xRes, yRes), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
				// Example: xRes 5 gives 15 source bytes per row, while a 5-pixel 24-bit bitmap has
				// a stride of 16, so each destination row starts at row*16 and one padding byte
				// per row is left untouched.
				for(int row = 0; row < yRes; row++)
					Marshal.Copy(colorData, row * xRes * 3, IntPtr.Add(dataOut.Scan0, row * dataOut.Stride), xRes * 3);
				bmOut.UnlockBits(dataOut);
				bmOut.Save(filename, ImageFormat.Jpeg);
				return Status.Ok;
			} catch(ArgumentException) {
				return Status.OutOfMemory;
			} catch (System.OutOfMemoryException) {
				return Status.OutOfMemory;
			}
		}

		/// <summary>
		/// Copies colorData into the locked bitmap as one block starting at Scan0, then encodes it
		/// as PNG; failures map to OutOfMemory as in saveToJpgFile.
		/// </summary>
		public static Status saveToPngFile(byte[] colorData, int xRes, int yRes, string filename) {
			try {
				Bitmap bmOut = new Bitmap(xRes, yRes, PixelFormat.Format24bppRgb);
				BitmapData dataOut = bmOut.LockBits(new Rectangle(0, 0, xRes, yRes), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
				Marshal.Copy(colorData, 0, dataOut.Scan0, colorData.Length);
				bmOut.UnlockBits(dataOut);
				bmOut.Save(filename, ImageFormat.Png);
				return Status.Ok;
			} catch(ArgumentException) {
				return Status.OutOfMemory;
			} catch(System.OutOfMemoryException) {
				return Status.OutOfMemory;
			}
		}

		/// <summary>
		/// Writes an ASCII PCD file from the channels with ids X, Y and Z, which must all exist and
		/// share one resolution. If colors is given, it needs exactly one int per point and adds an
		/// rgb field. Points whose Z value is in the Z channel's valuesToIgnore are written as NaN
		/// in every field, so the point count stays xRes*yRes. Returns IllegalOperation on missing
		/// or mismatched channels and RuntimeError if writing fails.
		/// </summary>
		public Status saveToPcdFile(string filename, int[] colors, ILorvedorTofApi lorvedorTofApi) {
			int xChannelNr = -1, yChannelNr = -1, zChannelNr = -1;
			//try to find x, y and z channels
			for(int i = 0;i < channels_.Length;i++) {
				if(channels_[i].id == ChannelId.X)
					xChannelNr = i;
				if(channels_[i].id == ChannelId.Y)
					yChannelNr = i;
				if(channels_[i].id == ChannelId.Z)
					zChannelNr = i;
			}
			if(xChannelNr < 0 || yChannelNr < 0 || zChannelNr < 0)
				return Status.IllegalOperation;  //these channels could not be found
			//verify that they have the same x and y resolution as each other
			if(channels_[xChannelNr].xRes != channels_[yChannelNr].xRes || channels_[xChannelNr].xRes != channels_[zChannelNr].xRes ||
					channels_[xChannelNr].yRes != channels_[yChannelNr].yRes || channels_[xChannelNr].yRes != channels_[zChannelNr].yRes)
				return Status.IllegalOperation;
			//verify that the colors array, if not null, is of the correct size
			if(colors != null && colors.Length != channels_[xChannelNr].xRes * channels_[xChannelNr].yRes)
				return Status.IllegalOperation;

			List<string> l = new List<string>();
			// Lines starting with # are PCD comments; this header takes device identity and
			// firmware from lorvedorTofApi, not from this frame's own firmware fields.
			l.Add("# " + DateTime.Now.ToString());
			l.Add("# PON:           " + lorvedorTofApi.pon);
			l.Add("# Device type:   " + lorvedorTofApi.deviceType.getName());
			l.Add("# Serial number: " + lorvedorTofApi.sequentialNr);
			l.Add("# Firmware       v" + lorvedorTofApi.firmwareVersionMajor + "." + lorvedorTofApi.firmwareVersionMinor + "." + lorvedorTofApi.firmwareVersionNonFunc);
			l.Add("# .PCD v.7 - Point Cloud Data file format");
			l.Add("VERSION .7");
			// FIELDS, SIZE, TYPE and COUNT must list the same number of entries, so each branch
			// keeps its four lines in step, with four-byte float entries.
			if(colors == null) {
				l.Add("FIELDS x y z");
				l.Add("SIZE 4 4 4");
				l.Add("TYPE F F F");
				l.Add("COUNT 1 1 1");
			} else {
				l.Add("FIELDS x y z rgb");
				l.Add("SIZE 4 4 4 4");
				l.Add("TYPE F F F F");
				l.Add("COUNT 1 1 1 1");
			}
			// WIDTH and HEIGHT keep the grid layout, and POINTS must equal their product.
			l.Add("WIDTH " + channels_[xChannelNr].xRes);
			l.Add("HEIGHT " + channels_[xChannelNr].yRes);
			l.Add("POINTS " + channels_[xChannelNr].xRes*channels_[xChannelNr].yRes);
			l.Add("DATA ascii");

			// Points are written in data index order, one line each; all three channels are
			// indexed with the same i, which relies on the equal resolutions checked above.
			for(int i = 0;i < channels_[xChannelNr].xRes*channels_[xChannelNr].yRes;i++) {
				if(channels_[zChannelNr].valuesToIgnore.Contains(channels_[zChannelNr].data[i])) {
					if(colors == null)
						l.Add("NaN NaN NaN");
					else
						l.Add("NaN NaN NaN NaN");
				} else {
					if(colors == null) {
						// Numbers are joined with the invariant culture, so the decimal separator
						// is always a point.
						l.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
							channels_[xChannelNr].data[i],
							channels_[yChannelNr].data[i],
							channels_[zChannelNr].data[i]));
					} else {
						// colors[i] is written as a decimal integer in the rgb column.
						l.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}",
							channels_[xChannelNr].data[i],
							channels_[yChannelNr].data[i],
							channels_[zChannelNr].data[i],
							colors[i]));
					}
				}
			}

			// All lines are built in memory first and written in one call, so no file is created
			// when validation fails.
			try {
				System.IO.File.WriteAllLines(filename, l);
				return Status.Ok;
			} catch {
				return Status.RuntimeError;
			}
		}

		/// <summary>
		/// Serializes the frame and writes the bytes to one file, overwriting any existing file.
		/// The suffix test has no dot, so a name already ending in bltframe is kept; example: data
		/// becomes data.bltframe.
		/// </summary>
		public Status saveToBltframe(string filename) {
			byte[] serialized;
			Status s = serializeFrame(out serialized);
			if(s != Status.Ok)
				return s;

			try {
				if(!filename.EndsWith("bltframe"))
					filename += ".bltframe";
				System.IO.File.WriteAllBytes(filename, serialized);
				return Status.Ok;
			} catch {
				return Status.RuntimeError;
			}
		}

		public Status saveToBltstream(string filename, DeviceType deviceType, string pon, uint sequentialNr) {
			// Null or blank names are rejected before the disk is touched.
			if(string.IsNullOrWhiteSpace(filename))
				return Status.InvalidParameter;

			//create new header if not yet exist
			if(!File.Exists(filename)) {
				StreamWriter stream;
				try {
					stream = new StreamWriter(filename);
				} catch(Exception) {
					return Status.RuntimeError;
				}
				// The text header is written only when the file is new; the version comes from the
				// executing assembly, and firmware is always written as unknown.
				stream.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
				stream.WriteLine("File format: v2");
				stream.WriteLine("Grabbed with Logger v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
				stream.WriteLine("Original filename: " + filename);
				stream.WriteLine("PON: " + pon);
				stream.WriteLine("Serial number: " + sequentialNr);
				stream.WriteLine("Device type: 0x" + ((int) deviceType).ToString("x4"));
				stream.WriteLine("Firmware: unknown");
				// Twelve zero digits give the count a fixed width, so later rewrites replace the
				// same number of bytes and never shift the frame data.
				stream.WriteLine("Total frame count: 000000000000");
				stream.WriteLine("----------------------------------------------------------------------------------------------");
				stream.Close();
			}

			//serialize frame
			byte[] serialized;
			// Serialization runs after the header exists, so a failed serialization leaves a
			// header without frames.
			Status s = serializeFrame(out serialized);
			if(s != Status.Ok)
				return s;

			//append to file
			using(var fs = new FileStream(filename, FileMode.Append)) {
				//write the length of the frame before and after the frame data
				fs.Write(BitConverter.GetBytes((uint) serialized.Length), 0, 4);
				fs.Write(serialized, 0, serialized.Length);
				// Example: a 1000-byte frame becomes 4 length bytes, 1000 data bytes and 4 more
				// length bytes, 1008 in all, with lengths in the machine byte order BitConverter
				// uses.
				fs.Write(BitConverter.GetBytes((uint) serialized.Length), 0, 4);
			}

			//go to total frame count and write new total frame count
			using(var fs = new FileStream(filename, FileMode.Open, FileAccess.ReadWrite)) {
				string line;
				long position;
				// Reads line by line from the start, remembering where each line began, until the
				// count line is found; the header must contain that line.
				do {
					position = fs.Position;
					line = Utils.readLine(fs);
				} while(!line.StartsWith("Total frame count: "));
				// Example: 000000000004 parses to 4, plus one gives 5, padded back to 000000000005
				// and written at the same start position.
				long totalFrameCount = long.Parse(line.Substring("Total frame count: ".Length)) + 1;
				line = "Total frame count: " + totalFrameCount.ToString().PadLeft(12, '0');
				fs.Position = position;
				// While the count stays below twelve digits, the new text has the same width as
				// the old one and covers exactly the old line text.
				Utils.write(fs, line);
			}

			return Status.Ok;
		}

		/// <summary>
		/// Mirrors every channel through its own method and keeps the header.
		/// </summary>
		internal LorvedorFrame mirrorAtYZPlane() {
			LorvedorChannel[] channels = new LorvedorChannel[channels_.Length];
			for(int i = 0;i < channels_.Length;i++) {
				channels[i] = channels_[i].mirrorAtYZPlane();
			}
			return new LorvedorFrame(this, channels);
		}

		/// <summary>
		/// Rotates every channel through its own method and keeps the header and channel order.
		/// </summary>
		internal LorvedorFrame rotate180AroundZ() {
			LorvedorChannel[] channels = new LorvedorChannel[channels_.Length];
			for (int i = 0; i < channels_.Length; i++) {
				channels[i] = channels_[i].rotate180AroundZ();
			}
			return new LorvedorFrame(this, channels);
		}

		/// <summary>
		/// Allocates an unmanaged FrameC with AllocHGlobal, fills it from the header and narrows
		/// the temperatures to float. It then allocates a pointer array holding one converted
		/// channel per entry. The caller owns all of this memory, which serializeFrame releases
		/// through LorvedorTofApi.freeFrameMarshal.
		/// </summary>
		internal unsafe LorvedorTofApi.FrameC* toFrameC() {
			LorvedorTofApi.FrameC* frameC = (LorvedorTofApi.FrameC*) (IntPtr) Marshal.AllocHGlobal(sizeof(LorvedorTofApi.FrameC));
			frameC->firmwareVersionMajor = firmwareVersionMajor;
			frameC->firmwareVersionMinor = firmwareVersionMinor;
			frameC->firmwareVersionNonFunc = firmwareVersionNonFunc;
			frameC->mainTemp = (float) mainTemp;
			frameC->ledTemp = (float) ledTemp;
			frameC->genericTemp = (float) genericTemp;
			frameC->frameCounter = frameCounter;
			frameC->timeStamp = timeStamp;
			// channelsLen is a byte, so the cast keeps only the low byte of the count; example: 3
			// channels store 3.
			frameC->channelsLen = (byte) channels_.Length;
			frameC->sequenceCounter = sequenceCounter;
			// A frame with no channels gets a null channel pointer instead of a zero-length
			// allocation.
			if(channels_.Length == 0)
				frameC->channels = null;
			else {
				frameC->channels = (LorvedorTofApi.ChannelC**) (IntPtr) Marshal.AllocHGlobal(channels_.Length*sizeof(LorvedorTofApi.ChannelC*));
				for(int i = 0;i < channels_.Length;i++) {
					frameC->channels[i] = channels_[i].toChannelC();
				}
			}
			return frameC;
		}

		internal unsafe void freeFrameC(LorvedorTofApi.FrameC* frameC) {
			for(int i = 0;i < frameC->channelsLen;i++) {
			}
		}

		/// <summary>
		/// Draws the four sides as separate lines, each starting one pixel past the previous corner
		/// so that no corner is painted twice: top to x1, right side down to y1, bottom back to x0,
		/// left side up to y0.
		/// </summary>
		public static void drawRectangle(ref byte[] pic, int xRes, int yRes, int x0, int y0, int x1, int y1, int c) {
			drawLine(ref pic, xRes, yRes, x0 + 1, y0, x1, y0, c); //interior corner #1 (top left) (inclusive)
			drawLine(ref pic, xRes, yRes, x1, y0 + 1, x1, y1, c);
			drawLine(ref pic, xRes, yRes, x1 - 1, y1, x0, y1, c);
			drawLine(ref pic, xRes, yRes, x0, y1 - 1, x0, y0, c);
		}

		/// <summary>
		/// Integer line drawing in Bresenham style: the axis with the larger span is stepped once
		/// per iteration, and iError adds up the minor span, taking a diagonal step whenever it
		/// reaches the major span. Each step paints through drawPoint, so the line is as thick as
		/// drawPoint's square. Example: (0,0) to (4,2) has dxabs 4, dyabs 2 and iError starting at
		/// 2, and draws (0,0), (1,1), (2,1), (3,2), (4,2).
		/// </summary>
		public static void drawLine(ref byte[] pic, int xRes, int yRes, int x0, int y0, int x1, int y1, int c) {
			int dx = x1 - x0;
			int dy = y1 - y0;
			int xs = 0, ys = 0, dx1 = 0, dy1 = 0;

			// xs and ys are the signs of the diagonal step; dx1 and dy1 are the straight step
			// along the main axis.
			if(dx < 0)
				xs = -1;
			else if(dx > 0)
				xs = 1;
			if(dy < 0)
				ys = -1;
			else if(dy > 0)
				ys = 1;
			if(dx < 0)
				dx1 = -1;
			else if(dx > 0)
				dx1 = 1;

			int dxabs = Math.Abs(dx);
			int dyabs = Math.Abs(dy);

			// When y spans at least as much as x, the spans are swapped so y becomes the main axis
			// and the straight step moves only in y. A zero-length line also takes this branch and
			// draws one point.
			if(dxabs <= dyabs) {
				dxabs = Math.Abs(dy);
				dyabs = Math.Abs(dx);
				if(dy < 0)
					dy1 = -1;
				else if(dy > 0)
					dy1 = 1;
				dx1 = 0;
			}

			// Starting the error at half the major span rounds each minor step to the nearest
			// pixel.
			int iError = dxabs >> 1;

			for(int i = 0; i <= dxabs; i++) {
				drawPoint(ref pic, xRes, yRes, x0, y0, c);
				iError += dyabs;
				if(iError >= dxabs) {
					iError -= dxabs;
					x0 += xs;
					y0 += ys;
				} else {
					x0 += dx1;
					y0 += dy1;
				}
			}
		}

		/// <summary>
		/// Paints four bars around (x, y) as int pixels in row-major order and leaves the centre
		/// pixel unpainted. The horizontal bars span barLength pixels left and right of x over rows
		/// y±boxRadius, and the vertical bars span barLength above and below y over columns
		/// x±boxRadius. Pixels outside xRes by yRes are skipped. Example: xRes 1300 gives boxRadius
		/// 2 and barLength 13.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void drawCrossHair(ref byte[] pic, int xRes, int yRes, int x, int y, int c) {
			int boxRadius = (int) Math.Round(xRes / 650.0), barLength = (int) Math.Round(xRes / 100.0);
			fixed (byte* pics = pic) {
				// The byte buffer is read as ints, so each pixel takes four bytes and c is written
				// whole; pic needs at least 4*xRes*yRes bytes.
				int* data = (int*) pics;
				// In this first pair of loops xx runs over rows and yy over columns; the second
				// pair swaps those roles.
				for(int xx = y - boxRadius; xx <= y + boxRadius; xx++) {
					for(int yy = x - barLength; yy <= x - 1; yy++) {
						if(yy >= 0 && xx >= 0 && yy < xRes && xx < yRes)
							data[yy + xx * xRes] = c;
					}
					for(int yy = x + 1; yy <= x + barLength; yy++) {
						if(yy >= 0 && xx >= 0 && yy < xRes && xx < yRes)
							data[yy + xx * xRes] = c;
					}
				}
				for(int xx = x - boxRadius; xx <= x + boxRadius; xx++) {
					for(int yy = y - barLength; yy <= y - 1; yy++) {
						if(xx >= 0 && yy >= 0 && xx < xRes && yy < yRes)
							data[xx + yy * xRes] = c;
					}
					for(int yy = y + 1; yy <= y + barLength; yy++) {
						if(xx >= 0 && yy >= 0 && xx < xRes && yy < yRes)
							data[xx + yy * xRes] = c;
					}
				}
			}
		}

		/// <summary>
		/// Squares both radii, then tests every offset in a square of ±radiusOuter (already
		/// squared) and paints pixels whose squared distance lies between the squared radii
		/// inclusive, through drawPixel. Example: radii 2 and 3 become 4 and 9, so offsets from -9
		/// to 9 are tested; (3,0) with distance 9 is painted and (1,1) with 2 is not.
		/// </summary>
		public static void drawRing(ref byte[] pic, int xRes, int yRes, int x, int y, int radiusInner, int radiusOuter, int c) {
			radiusInner *= radiusInner;
			radiusOuter *= radiusOuter;
			for(int y1 = -radiusOuter; y1 <= radiusOuter; y1++) {
				for(int x1 = -radiusOuter; x1 <= radiusOuter; x1++) {
					int dist = x1 * x1 + y1 * y1;
					if(dist >= radiusInner && dist <= radiusOuter)
						drawPixel(ref pic, xRes, yRes, x + x1, y + y1, c);
				}
			}
		}

		/// <summary>
		/// Midpoint circle: walks one eighth of the circle from (radius, 0) while x1 &gt;= y1 and
		/// mirrors each point into all eight octants with drawPoint. A negative f keeps x1,
		/// otherwise x1 shrinks. Example: radius 3 starts with f = -2 and visits (3,0), (3,1) and
		/// (2,2) before stopping.
		/// </summary>
		public static void drawCircle(ref byte[] pic, int xRes, int yRes, int x, int y, int radius, int c) {
			int x1 = radius;
			int y1 = 0;
			int f = 1 - x1;

			while(x1 >= y1) {
				drawPoint(ref pic, xRes, yRes, x + x1, y + y1, c);
				drawPoint(ref pic, xRes, yRes, x + y1, y + x1, c);
				drawPoint(ref pic, xRes, yRes, x - x1, y + y1, c);
				drawPoint(ref pic, xRes, yRes, x - y1, y + x1, c);
				drawPoint(ref pic, xRes, yRes, x - x1, y - y1, c);
				drawPoint(ref pic, xRes, yRes, x - y1, y - x1, c);
				drawPoint(ref pic, xRes, yRes, x + x1, y - y1, c);
				drawPoint(ref pic, xRes, yRes, x + y1, y - x1, c);
				y1++;
				if(f < 0) {
					f += 2 * y1 + 1;
				} else {
					x1--;
					f += 2 * (y1 - x1 + 1);
				}
			}
		}

		/// <summary>
		/// Fills a square of side 2*boxRadius+1 centred on (x, y), clipped to the image; example:
		/// xRes 640 gives boxRadius 6, a 13 by 13 square.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void drawBox(ref byte[] pic, int xRes, int yRes, int x, int y, int c) {
			int boxRadius = (int) Math.Round(xRes / 100.0);
			fixed (byte* pics = pic) {
				int* data = (int*) pics;
				for(int xx = y - boxRadius; xx <= y + boxRadius; xx++) {
					for(int yy = x - boxRadius; yy <= x + boxRadius; yy++) {
						if(yy >= 0 && xx >= 0 && yy < xRes && xx < yRes)
							data[yy + xx * xRes] = c;
					}
				}
			}
		}

		/// <summary>
		/// Same clipped square fill with a radius of xRes/750 rounded: for width 320 that is 0,
		/// which paints only the pixel itself, and at 1500 it is 2, a 5 by 5 square.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void drawPoint(ref byte[] pic, int xRes, int yRes, int x, int y, int c) {
			int pointRadius = (int) Math.Round(xRes / 750.0);
			fixed (byte* pics = pic) {
				int* data = (int*) pics;
				for(int xx = y - pointRadius; xx <= y + pointRadius; xx++) {
					for(int yy = x - pointRadius; yy <= x + pointRadius; yy++) {
						if(yy >= 0 && xx >= 0 && yy < xRes && xx < yRes)
							data[yy + xx * xRes] = c;
					}
				}
			}
		}

		/// <summary>
		/// Pins the array on each call and writes one int pixel at x + y*xRes only when the point
		/// lies inside the image; otherwise nothing changes.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void drawPixel(ref byte[] pic, int xRes, int yRes, int x, int y, int c) {
			fixed (byte* pics = pic) {
				int* data = (int*) pics;
				if(x >= 0 && y >= 0 && x < xRes && y < yRes)
					data[x + y * xRes] = c;
			}
		}
	}
}
