/*
 * Runs four calibration-related jobs from a batch window: intrinsic lens calibration from many
 * chessboard views, extrinsic calibration of one chessboard against four corner coordinates typed
 * in as millimetres, an overlay lookup table, and a geometry model file. Each job has a showGui
 * method that builds its input form and registers an executor on F5, an execute method that reads
 * those inputs and writes result files, and a cleanUp method that disconnects. The capture jobs
 * take frames either by stepping through a bltstream or live from the device. They feed every
 * frame to a visualizer, overlaying chessboard corners when found, and collect corner sets for the
 * calculation. In live mode keyboard triggers are polled through Gui.triggerPressed and reset with
 * Gui.clearTriggerPressed once handled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using JalveTia;
using static TelbeNix.LabJack;
using Key = JalveTia.Extras.Key;
using InputKey = System.Windows.Input.Key;
using System.Drawing.Drawing2D;
using Emgu.CV;
using Emgu.CV.Structure;
using TelbeNix.Properties;
using static JalveTia.ExtensionMethods;
using static TelbeNix.Config;
using static TelbeNix.Bta;
using static TelbeNix.Cv;
using static TelbeNix.Calibrate;
using static TelbeNix.Gui;
using static TelbeNix.Check;
using static TelbeNix.Executor;
using static TelbeNix.Log;
using static TelbeNix.Frame;

namespace TelbeNix {
  /// <summary>
  /// Holds only static job methods; the show, execute and cleanUp methods of each job are tied
  /// together by the addExecutor call in its show method.
  /// </summary>
  static class JobLensCalib {
    /// <summary>
    /// Builds the intrinsic calibration form with defaults of 7 by 4 chessboard edges and 59 mm
    /// squares. Combo index 0 preselects TOF, and index 1 preselects "false" for the fisheye model
    /// and for bltstream input.
    /// </summary>
    internal static void showGuiLensCalibrationIntrinsicManual(
      BatchWorkerWindow bww
    ) {
      // The entries are ChannelId names, which the execute method reads back with
      // getInput<ChannelId>.
      addComboBox(
        bww, Key.VisualizerChannelId, "Input channel id",
        new[] { ChannelId.TOF.ToString(), ChannelId.RGB.ToString() }, 0);
      addTextBox(bww, Key.EdgeCountHorizontal,
                 "Chessboards' horizontal edge count", "7");
      addTextBox(bww, Key.EdgeCountVertical,
                 "Chessboards' vertical edge count", "4");
      addTextBox(bww, Key.SquareSizeMm,
                 "Chessboards' square size in [mm]", "59");
      addTextBox(bww, Key.RgbResolutionIndex, "RGB resolution index", "1");
      addComboBox(bww, Key.IntrinsicIsFisheye, "Use fisheye model",
                  new[] { "true", "false" }, 1);
      // There is no default; the value is read as an int and becomes part of the lenscalib and pt
      // file names.
      addTextBox(bww, Key.LensId, "Lens id (hardware config)");
      addComboBox(bww, Key.UseBltstreamAsInput, "Automatically process frames "
                  + "(using bltstream)",
                  new[] { "true", "false" }, 1);
      addLabel(bww, "- Press start");
      addLabel(bww, "- Take ~80 pictures of the chessboard");
      addLabel(bww, "- When ready press calibrate");
      // F5 starts executeLensCalibrationIntrinsicManual, and cleanUpLensCalibrationIntrinsicManual
      // is registered alongside it as the cleanup step.
      addExecutor(bww, "Start", InputKey.F5,
                  executeLensCalibrationIntrinsicManual,
                  cleanUpLensCalibrationIntrinsicManual);
    }

    /// <summary>
    /// Starts the job, connects, reads all form inputs and prepares the device. It then loops over
    /// frames, finding chessboard corners and keeping the corner sets that
    /// testFrameForIntrinsicCalibration accepts. When the stream ends or the calibrate trigger
    /// fires, it computes intrinsic data and writes it as JSON, lenscalib and, for the pinhole
    /// model, pt files.
    /// </summary>
    static void executeLensCalibrationIntrinsicManual(
      BatchWorkerWindow bww
    ) {
      var tmp = Path.DirectorySeparatorChar;
      // With '\' as separator this yields resultDirectoryGeneral_ followed by
      // "calibrationIntrinsicManual\".
      var outDirectory = bww.resultDirectoryGeneral_ + "calibration"
        + "IntrinsicManual" + tmp;
      // The pattern gives year-month-day_hourminutesecond plus a trailing underscore, so runs
      // started in different seconds get different prefixes.
      var filenamePrefix = DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_";
      jobStart(bww, outDirectory, filenamePrefix, null);
      connect(bww);
      Log.beginAction(bww, "Parse inputs");
      var channelId = getInput<ChannelId>(bww, Key.VisualizerChannelId);
      var w = getInput<int>(bww, Key.EdgeCountHorizontal);
      var h = getInput<int>(bww, Key.EdgeCountVertical);
      var squareSizeMm = getInput<float>(bww, Key.SquareSizeMm);
      var useFisheyeModel = getInput<bool>(bww, Key.IntrinsicIsFisheye);
      var lensId = getInput<int>(bww, Key.LensId);
      var useBltstreamAsInput = getInput<bool>(bww, Key.UseBltstreamAsInput);
      var rgbResolutionIndex = getInput<int>(bww, Key.RgbResolutionIndex);
      // The Capture and Calibrate triggers are needed only for live capture; with bltstream input
      // every streamed frame is processed without key presses.
      if (!useBltstreamAsInput) {
        addTrigger(bww, "Capture", InputKey.Space, Key.TriggerSaveBltstreamInput);
        addTrigger(bww, "Calibrate", InputKey.F9, Key.TriggerCalibrate);
      }
      // For example, TOF gives "tof" and RGB with resolution index 1 gives "rgb_res1". Combined
      // with cameraModel this gives names such as "rgb_res1_pinhole_intrinsic.json".
      var tofOrRgb = channelId == ChannelId.TOF ? "tof"
                                                : $"rgb_res{rgbResolutionIndex}";
      var cameraModel = useFisheyeModel ? "fisheye" : "pinhole";
      beginAction(bww, "Prepare");
      // Register setup depends on the device interface flag cyveTro.interfaceBltstream rather than
      // on the form's bltstream choice.
      if (!bww.cyveTro.interfaceBltstream) {
        if (channelId == ChannelId.RGB) {
          // The JpegMiscSetting register is read, three fields are changed and it is written back
          // whole, so its other fields keep their values. After a 250 ms pause, 0 is written to
          // ClearBufferStatus and only then is the frame mode set to ContinouesMax.
          var setting = readRegister(bww, LorvedorRegisterName.JpegMiscSetting);
          setting["JpegEnable"] = 0;
          setting["Resolution"] = rgbResolutionIndex;
          setting["FrameRate"] = 0;
          writeRegister(bww, setting);
          Thread.Sleep(250);
          writeRegister(bww, LorvedorRegisterName.ClearBufferStatus,
                        new double[]{0});
          setBasics(bww, frameMode: FrameMode.ContinouesMax);
        }
        if (channelId == ChannelId.TOF) {
          // For TOF the basics are set with 10 and on-demand frame mode instead of continuous
          // mode.
          setBasics(bww, 10, FrameMode.OnDemand);
        }
      }
      beginAction(bww, "Capture");
      var deviceInfo = getDeviceInfo(bww);
      // The adapter is the visualizer's data source; frames passed to ba.feed are what the window
      // shows.
      var ba = new LorvedorTofApiDataAdapter(deviceInfo.deviceType);
      var extras = new Extras();
      // These extras choose a pixel view of the selected channel with the Jet palette, keeping the
      // aspect ratio.
      extras.set(Key.SortOfVisualizer, "ViewPixels");
      extras.set(Key.Flags, "");
      extras.set(Key.VisualizerChannelId, channelId);
      extras.set(Key.VisualizerPalette, LorvedorColorPalette.Jet);
      extras.set(Key.VisualizerPaletteSource, "default");
      extras.set(Key.VisualizerResizingMethod, ColorMapAdaption.KeepRatio);
      extras.set(Key.VisualizerDrawAsRectangle, false);
      var visualizerWindow = showVisualizer(bww, ba, extras);
      // Each entry is one accepted corner set; testFrameForIntrinsicCalibration sees this list
      // when judging a new frame, and calcIntrinsicData uses all of it.
      var lastCornersList = new List<PointF[]>();
      {
        // -1 marks that no frame has been seen yet. The first frame fixes the resolution, and any
        // later frame with a different xRes or yRes aborts the job with TestFailedException.
        int lastXRes = -1;
        int lastYRes = -1;
        if (useBltstreamAsInput) {
          var frameCount = 0;
          var foundNoChessboard = 0;
          // Runs until the stream yields no frame; that case computes and writes the results and
          // breaks out.
          while (true) {
            LorvedorFrame frameTemp = null;
            try {
              // The callback writes 1 to StreamPosIncrement through the raw API and checks the
              // returned status. A TestFailedException from getFrame is swallowed, which leaves
              // frameTemp null and ends the loop through the else branch; other exception types
              // propagate.
              frameTemp = getFrame(bww, 1000, () => {
                var status = bww.lorvedorTofApi.writeRegister(
                  LorvedorRegisterName.StreamPosIncrement.ToString(),
                  new double[] { 1 });
                Check.status(bww, status,
                             "getFrame: can't write streamPosIncrement: "
                             + status);
              }, LogEn.Off);
            } catch (TestFailedException) {}
            if (frameTemp != null) {
              ++frameCount;
              // retain is given the chosen channel id, and channels[0] of the result is the
              // channel searched for the board.
              frameTemp = retain(bww, frameTemp, channelId, LogEn.Off);
              var channel = frameTemp.channels[0];
              if (lastXRes == -1 || lastYRes == -1) {
                lastXRes = channel.xRes;
                lastYRes = channel.yRes;
              }
              if (channel.xRes != lastXRes || channel.yRes != lastYRes) {
                throw new TestFailedException("The image stream dimension or "
                                              + "unit changed midst "
                                              + "calibration");
              }
              // Returns null when no board is found; otherwise w by h corners, for example 28 for
              // the default 7 by 4.
              var corners = findChessBoardCorners(channel, w, h);
              if (corners != null) {
                // A copy of the channel carries the corners as green overlay metadata so the
                // visualizer can draw them. The -1, Unknown and null arguments appear to mean
                // "keep the original value", since this channel keeps being used for its
                // resolution.
                channel = new LorvedorChannel(
                  channel, id: ChannelId.Unknown,
                  xRes: -1, yRes: -1, unit: Unit.Unknown,
                  metadata: new[] {
                    LorvedorMetadata.fromChessboardCorners(
                      corners, Color.LawnGreen),
                  });
              } else {
                // This counter is reported in the log line once the stream ends.
                ++foundNoChessboard;
              }
              // Every frame is shown, with the overlaid channel when a board was found and with
              // the plain channel otherwise.
              ba.feed(new LorvedorFrame(frameTemp, new[] {channel}));
              var keepFrame = false;
              if (corners != null) {
                // Only frames with a board are tested, and only those the test accepts are added
                // to lastCornersList.
                keepFrame =
                  testFrameForIntrinsicCalibration(
                    bww, channel.xRes, channel.yRes, corners, lastCornersList,
                    w, h, squareSizeMm, useFisheyeModel);
              }
              if (corners != null && keepFrame) {
                lastCornersList.Add(corners.ToArray());
              }
            } else {
              // The summary reports the total number of frames read and how many had no board.
              Log.beginAction(bww, "Captured " + frameCount
                              + " frames (" + foundNoChessboard
                              + " where missing the board)");
              closeWindow(bww, visualizerWindow);
              setStatus(bww, "Calculating intrinsic parameters");
              // The resolution passed is the one fixed by the first frame; if no frame ever
              // arrived, it is still -1 and the corner list is empty.
              var intrinsicData = calcIntrinsicData(
                bww, lastXRes, lastYRes, w, h, squareSizeMm, lastCornersList,
                useFisheyeModel);
              // With TOF and lens id 3 this writes "tof_pinhole_intrinsic.json" and
              // "lenscalib_tof_3.bin".
              File.writeIntrinsicData(
                bww, intrinsicData,
                tofOrRgb + "_" + cameraModel + "_" + "intrinsic.json");
              File.writeLenscalib(
                bww, intrinsicData, lensId,
                "lenscalib_" + tofOrRgb + "_" + lensId + ".bin");
              if (!useFisheyeModel) {
                // The pt file is written only for the pinhole model; it gets w*h (28 for 7 by 4),
                // zeros and empty points for its remaining fields, and a file name without the
                // channel part.
                File.writePt(
                  bww, intrinsicData, DateTime.Now, "BBT_lenscalib",
                  Point.Empty, PointF.Empty,
                  0, 0, 0, 0, 0, 0,
                  PointF.Empty, w*h, 0,
                  "lenscalib_" + lensId + ".pt");
              }
              break;
            }
          }
        } else {
          // Live loop: any exception from getFrame is swallowed, so a failed read only skips that
          // frame while the trigger checks below still run.
          while (true) {
            LorvedorFrame frameTemp = null;
            try {
              frameTemp = getFrame(bww, 1000, null, LogEn.Off);
            } catch {}
            if (frameTemp != null) {
              frameTemp = retain(bww, frameTemp, channelId, LogEn.Off);
              var channel = frameTemp.channels[0];
              if (lastXRes == -1 || lastYRes == -1) {
                lastXRes = channel.xRes;
                lastYRes = channel.yRes;
              }
              if (channel.xRes != lastXRes || channel.yRes != lastYRes) {
                throw new TestFailedException("The image stream dimension or "
                                              + "unit changed midst "
                                              + "calibration");
              }
              var corners = findChessBoardCorners(channel, w, h);
              if (corners != null) {
                channel = new LorvedorChannel(
                  channel, id: ChannelId.Unknown,
                  xRes: -1, yRes: -1, unit: Unit.Unknown,
                  metadata: new[] {
                    LorvedorMetadata.fromChessboardCorners(
                      corners, Color.LawnGreen),
                  });
                // Unlike the bltstream path, the frame is rebuilt only when corners were found;
                // otherwise the original frame is fed unchanged.
                frameTemp = new LorvedorFrame(frameTemp, new[] {channel});
              }
              ba.feed(frameTemp);
              // The corners tested here come from the frame grabbed before the 750 ms pause.
              if (Gui.triggerPressed == Key.TriggerSaveBltstreamInput) {
                Thread.Sleep(750);
                var keepFrame = false;
                if (corners != null) {
                  keepFrame = testFrameForIntrinsicCalibration(
                    bww, lastXRes, lastYRes, corners, lastCornersList,
                    w, h, squareSizeMm, useFisheyeModel);
                }
                if (corners != null && keepFrame) {
                  lastCornersList.Add(corners.ToArray());
                  // Only accepted frames are passed to saveBltstream. The click sound and the
                  // status count confirm an accepted frame; the ding marks a missing board or a
                  // rejected frame.
                  File.saveBltstream(
                    bww, tofOrRgb + "_intrinsic" + ".bltstream", frameTemp,
                    LogEn.Off);
                  Utils.play(Resources.click);
                  setStatus(bww, "Captured: " + lastCornersList.Count);
                } else {
                  Utils.play(Resources.ding);
                }
                // The loop polls triggerPressed on every pass, so resetting it after handling
                // keeps one press to one evaluated frame.
                Gui.clearTriggerPressed(bww);
              }
            }
            // This is checked even when no frame was read in this pass. Pressing Calibrate before
            // any frame arrived passes a resolution of -1 and an empty list.
            if (Gui.triggerPressed == Key.TriggerCalibrate) {
              closeWindow(bww, visualizerWindow);
              setStatus(bww, "Calculating intrinsic parameters");
              var intrinsicData = calcIntrinsicData(
                bww, lastXRes, lastYRes, w, h, squareSizeMm, lastCornersList,
                useFisheyeModel);
              File.writeIntrinsicData(
                bww, intrinsicData,
                tofOrRgb + "_" + cameraModel + "_" + "intrinsic.json");
              File.writeLenscalib(
                bww, intrinsicData, lensId,
                "lenscalib_" + tofOrRgb + "_" + lensId + ".bin");
              if (!useFisheyeModel) {
                File.writePt(
                  bww, intrinsicData, DateTime.Now, "BBT_lenscalib",
                  Point.Empty, PointF.Empty,
                  0, 0, 0, 0, 0, 0,
                  PointF.Empty, w*h, 0,
                  "lenscalib_" + lensId + ".pt");
              }
              // Resets the trigger before leaving so the Calibrate key does not carry over to a
              // later job reading triggerPressed.
              Gui.clearTriggerPressed(bww);
              break;
            }
          }
        }
      }
    }
    /// <summary>
    /// Disconnects whatever jobException holds, including when it is null.
    /// </summary>
    static void cleanUpLensCalibrationIntrinsicManual(
      BatchWorkerWindow bww, Exception jobException
    ) {
      disconnect(bww);
    }
    /// <summary>
    /// Builds the extrinsic form. It takes the intrinsic JSON, the board's edge counts, and four
    /// corner positions in mm written as "x; y; z". The RGB resolution index defaults to 2 here,
    /// against 1 in the intrinsic form.
    /// </summary>
    internal static void showGuiExtrinsicManual(
      BatchWorkerWindow bww
    ) {
      addComboBox(
        bww, Key.VisualizerChannelId, "Input channel",
        new[] { ChannelId.TOF.ToString(), ChannelId.RGB.ToString() }, 0);
      addFilenameInput(
        bww, Key.IntrinsicResultFilename,
        "JSON file from the intrinsic calibration", "JSON file (*.json)|*.json");
      addTextBox(bww, Key.EdgeCountHorizontal,
                 "Chessboards' horizontal edge count", "7");
      addTextBox(bww, Key.EdgeCountVertical,
                 "Chessboards' vertical edge count", "4");
      addTextBox(bww, Key.Corner1, "Corner 1 coordinate [mm]", "15; 105; 360");
      addTextBox(bww, Key.Corner2, "Corner 2 coordinate [mm]", "-339; 105; 360");
      addTextBox(bww, Key.Corner3, "Corner 3 coordinate [mm]", "15; -72; 360");
      addTextBox(bww, Key.Corner4, "Corner 4 coordinate [mm]", "-339; -72; 360");
      addTextBox(bww, Key.RgbResolutionIndex, "RGB resolution index", "2");
      addComboBox(bww, Key.UseBltstreamAsInput, "Use bltstream as input",
                  new[] { "true", "false" }, 1);
      addLabel(bww, "- Press start");
      addLabel(bww, "- When ready press capture and calibrate");
      addExecutor(bww, "Start", InputKey.F5,
                  executeExtrinsicManual,
                  cleanUpExtrinsicManual);
    }

    /// <summary>
    /// Reads inputs and the intrinsic JSON, prepares the device, and collects chessboard corner
    /// sets from frames. It then computes extrinsic data against the four typed corners and writes
    /// "&lt;channel&gt;_extrinsic.json". The bltstream path collects until the stream ends; the
    /// live path stops after ten captured sets.
    /// </summary>
    static void executeExtrinsicManual(
      BatchWorkerWindow bww
    ) {
      var tmp = Path.DirectorySeparatorChar;
      var outDirectory = bww.resultDirectoryGeneral_ + "calibration"
        + "ExtrinsicManual" + tmp;
      var filenamePrefix = DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_";
      jobStart(bww, outDirectory, filenamePrefix, null);
      connect(bww);
      Log.beginAction(bww, "Parse inputs");
      var channelId = getInput<ChannelId>(bww, Key.VisualizerChannelId);
      var intrinsicDataFilename = getInput<string>(
        bww, Key.IntrinsicResultFilename);
      var w = getInput<int>(bww, Key.EdgeCountHorizontal);
      var h = getInput<int>(bww, Key.EdgeCountVertical);
      var rgbResolutionIndex = getInput<int>(bww, Key.RgbResolutionIndex);
      var useBltstreamAsInput = getInput<bool>(bww, Key.UseBltstreamAsInput);
      var tofOrRgb = channelId == ChannelId.TOF ? "tof"
                                                : $"rgb_res{rgbResolutionIndex}";
      // Each corner string is parsed by getInputList<float> and converted to an Emgu 3D float
      // point.
      var corner1 = getInputList<float>(bww, Key.Corner1).toMCvPoint3D32f();
      var corner2 = getInputList<float>(bww, Key.Corner2).toMCvPoint3D32f();
      var corner3 = getInputList<float>(bww, Key.Corner3).toMCvPoint3D32f();
      var corner4 = getInputList<float>(bww, Key.Corner4).toMCvPoint3D32f();
      beginAction(bww, "Reading intrinsic data from file");
      // The intrinsic file is read before any register is written, so a failed read stops the job
      // before the device is changed.
      var intrinsicData = File.readIntrinsicData(bww, intrinsicDataFilename);
      // Here register setup follows the form's bltstream choice, not the device interface flag
      // used in the intrinsic job.
      if (!useBltstreamAsInput) {
        if (channelId == ChannelId.RGB) {
          var setting = readRegister(bww, LorvedorRegisterName.JpegMiscSetting);
          setting["JpegEnable"] = 0;
          setting["Resolution"] = rgbResolutionIndex;
          setting["FrameRate"] = 0;
          writeRegister(bww, setting);
          Thread.Sleep(250);
          writeRegister(bww, LorvedorRegisterName.ClearBufferStatus,
                        new double[]{0});
          setBasics(bww, frameMode: FrameMode.ContinouesMax);
        }
        if (channelId == ChannelId.TOF) {
          setBasics(bww, 10, FrameMode.OnDemand);
        }
      }
      beginAction(bww, "Capturing");
      // Reference for resolution and unit. In live mode it comes from a single frame grabbed right
      // after the trigger is added. In bltstream mode it comes from the first streamed frame.
      LorvedorChannel firstChannel = null;
      if (!useBltstreamAsInput) {
        addTrigger(bww, "Capture and calibrate",
                   InputKey.Space, Key.TriggerCaptureAndCalibrate);
        var frame = getFrame(bww, 1000, null, LogEn.Off);
        frame = retain(bww, frame, channelId, LogEn.Off);
        firstChannel = frame.channels[0];
      }
      var deviceInfo = getDeviceInfo(bww);
      var ba = new LorvedorTofApiDataAdapter(deviceInfo.deviceType);
      var extras = new Extras();
      extras.set(Key.SortOfVisualizer, "ViewPixels");
      extras.set(Key.Flags, "");
      extras.set(Key.VisualizerChannelId, channelId);
      extras.set(Key.VisualizerPalette, LorvedorColorPalette.Jet);
      extras.set(Key.VisualizerPaletteSource, "default");
      extras.set(Key.VisualizerResizingMethod, ColorMapAdaption.KeepRatio);
      extras.set(Key.VisualizerDrawAsRectangle, false);
      var visualizerWindow = showVisualizer(bww, ba, extras);
      // The capacity of 10 matches the count at which the live path calculates.
      var cornersList = new List<PointF[]>(10);
      // Every streamed frame with a board is collected without any acceptance test. When a frame
      // is missing, the results are computed from what was collected and the loop breaks.
      if (useBltstreamAsInput) {
        while (true) {
          setStatus(bww, "Captured: " + cornersList.Count);
          LorvedorFrame frameTemp = null;
          try {
            frameTemp = getFrame(bww, 1000, () => {
              var status = bww.lorvedorTofApi.writeRegister(
                LorvedorRegisterName.StreamPosIncrement.ToString(),
                new double[] { 1 });
              Check.status(bww, status,
                           "getFrame: can't write streamPosIncrement: "
                           + status);
            }, LogEn.Off);
          } catch {}
          if (frameTemp != null) {
            frameTemp = retain(bww, frameTemp, channelId, LogEn.Off);
            if (firstChannel == null) {
              firstChannel = frameTemp.channels[0];
            }
            var channel = frameTemp.channels[0];
            // Unlike the intrinsic job, the unit is compared as well as the resolution.
            if (channel.xRes != firstChannel.xRes
                || channel.yRes != firstChannel.yRes
                || channel.unit != firstChannel.unit) {
              throw new TestFailedException("The image stream dimension or "
                                            + "unit changed midst "
                                            + "calibration");
            }
            var corners = findChessBoardCorners(channel, w, h);
            if (corners != null) {
              channel = new LorvedorChannel(
                channel, id: ChannelId.Unknown,
                xRes: -1, yRes: -1, unit: Unit.Unknown,
                metadata: new[] {
                  LorvedorMetadata.fromChessboardCorners(
                    corners, Color.LawnGreen),
                });
            }
            ba.feed(new LorvedorFrame(frameTemp, new[] {channel}));
            if (corners != null) {
              cornersList.Add(corners.ToArray());
              Utils.play(Resources.click);
            } else {
              Utils.play(Resources.ding);
            }
            // Jumps back to read the next frame, so the calculation below runs only when getFrame
            // produced no frame.
            continue;
          }
          // The bltstream path passes 1 here, where the live path passes 2.
          var extrinsicData = calcExtrinsicData(
            bww, firstChannel.xRes, firstChannel.yRes, w, h,
            cornersList, 1,
            corner1, corner2, corner3, corner4,
            intrinsicData);
          File.writeExtrinsicResult(
            bww, extrinsicData, tofOrRgb + "_extrinsic.json");
          break;
        }
      } else {
        // Here getFrame is not wrapped in try, so a failed read ends the job through the
        // exception.
        while (true) {
          var frameTemp = getFrame(bww, 1000, null, LogEn.Off);
          frameTemp = retain(bww, frameTemp, channelId, LogEn.Off);
          var channel = frameTemp.channels[0];
          if (channel.id == ChannelId.TOF) {
            // TOF channels are brightened with brightenRadial(5, 0.5, 0.5) before the resolution
            // check and the corner search.
            channel = channel.brightenRadial(5, 0.5, 0.5);
          }
          if (channel.xRes != firstChannel.xRes
              || channel.yRes != firstChannel.yRes
              || channel.unit != firstChannel.unit) {
            throw new TestFailedException("The image stream dimension or "
                                          + "unit changed midst "
                                          + "calibration");
          }
          var corners = findChessBoardCorners(channel, w, h);
          // The trigger is cleared only once ten sets exist. While it stays set, each following
          // frame with a board is captured, and frames without a board only ring the ding and are
          // not shown.
          if (Gui.triggerPressed == Key.TriggerCaptureAndCalibrate) {
            if (corners == null) {
              Utils.play(Resources.ding);
            } else {
              channel = new LorvedorChannel(
                channel, id: ChannelId.Unknown,
                xRes: -1, yRes: -1, unit: Unit.Unknown,
                metadata: new[] {
                  LorvedorMetadata.fromChessboardCorners(
                    corners, Color.LawnGreen),
                });
              frameTemp = new LorvedorFrame(frameTemp, new[] {channel});
              ba.feed(frameTemp);
              cornersList.Add(corners.ToArray());
              File.saveBltstream(
                bww, tofOrRgb + "_extrinsic" + ".bltstream", frameTemp,
                LogEn.Off);
              Utils.play(Resources.click);
              // The tenth set closes the visualizer and triggers the calculation with the typed
              // corners.
              if (cornersList.Count == 10) {
                closeWindow(bww, visualizerWindow);
                var extrinsicData = calcExtrinsicData(
                  bww, firstChannel.xRes, firstChannel.yRes, w, h,
                  cornersList, 2,
                  corner1, corner2, corner3, corner4,
                  intrinsicData);
                File.writeExtrinsicResult(
                  bww, extrinsicData,
                  tofOrRgb + "_extrinsic" + ".json");
                Gui.clearTriggerPressed(bww);
                break;
              }
            }
          } else {
            // Without the trigger, frames are only previewed, with the corner overlay when a board
            // is visible.
            if (corners != null) {
              channel = new LorvedorChannel(
                channel, id: ChannelId.Unknown,
                xRes: -1, yRes: -1, unit: Unit.Unknown,
                metadata: new[] {
                  LorvedorMetadata.fromChessboardCorners(
                    corners, Color.LawnGreen),
                });
              frameTemp = new LorvedorFrame(frameTemp, new[] {channel});
            }
            ba.feed(frameTemp);
          }
        }
      }
    }
    /// <summary>
    /// Disconnects whatever jobException holds, including when it is null.
    /// </summary>
    static void cleanUpExtrinsicManual(
      BatchWorkerWindow bww, Exception jobException
    ) {
      disconnect(bww);
    }
    /// <summary>
    /// Asks for the four JSON results, intrinsic and extrinsic for both ToF and RGB, that the
    /// overlay calculation needs.
    /// </summary>
    internal static void showGuiCalcOverlay(
      BatchWorkerWindow bww
    ) {
      addFilenameInput(
        bww, Key.TofIntrinsicfilename,
        "JSON file from the ToF intrinsic calibration", "JSON file (*.json)|*.json");
      addFilenameInput(
        bww, Key.TofExtrinsicFilename,
        "JSON file from the ToF extrinsic calibration", "JSON file (*.json)|*.json");
      addFilenameInput(
        bww, Key.RgbIntrinsicFilename,
        "JSON file from the RGB intrinsic calibration", "JSON file (*.json)|*.json");
      addFilenameInput(
        bww, Key.RgbExtrinsicFilename,
        "JSON file from the RGB extrinsic calibration", "JSON file (*.json)|*.json");
      addLabel(bww, "- Press start");
      addExecutor(bww, "Start", InputKey.F5,
                  executeCalcOverlay,
                  cleanUpCalcOverlay);
    }

    /// <summary>
    /// Works from files only: it never connects to the device, yet its cleanup still calls
    /// disconnect.
    /// </summary>
    static void executeCalcOverlay(
      BatchWorkerWindow bww
    ) {
      var tmp = Path.DirectorySeparatorChar;
      var outDirectory = bww.resultDirectoryGeneral_ + "calcOverlay" + tmp;
      var filenamePrefix = DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_";
      jobStart(bww, outDirectory, filenamePrefix, null);
      Log.beginAction(bww, "Parse inputs");
      var tofJsonFilename = getInput<string>(bww, Key.TofIntrinsicfilename);
      var tofExtrinsicFilename = getInput<string>(bww, Key.TofExtrinsicFilename);
      var rgbJsonFilename = getInput<string>(bww, Key.RgbIntrinsicFilename);
      var rgbExtrinsicFilename = getInput<string>(bww, Key.RgbExtrinsicFilename);
      var tofIntrinsicData = File.readIntrinsicData(bww, tofJsonFilename);
      var tofExtrinsicData = File.readExtrinsicResult(bww, tofExtrinsicFilename);
      var rgbIntrinsicData = File.readIntrinsicData(bww, rgbJsonFilename);
      var rgbExtrinsicData = File.readExtrinsicResult(bww, rgbExtrinsicFilename);
      // createLut returns both remapLut and bucketLut, but only bucketLut and the two intrinsic
      // data sets go into overlayCalib.bin.
      createLut(bww,
                tofIntrinsicData, rgbIntrinsicData,
                tofExtrinsicData, rgbExtrinsicData,
                out var remapLut, out var bucketLut);
      File.writeOverlaycalib(bww,
                             tofIntrinsicData, rgbIntrinsicData,
                             bucketLut, "overlayCalib.bin");
    }
    static void cleanUpCalcOverlay(
      BatchWorkerWindow bww, Exception jobException
    ) {
      disconnect(bww);
    }

    /// <summary>
    /// Like the overlay form but with a lens id for each camera; the execute method treats each
    /// input as optional.
    /// </summary>
    internal static void showGuiCalcGeomModel(
      BatchWorkerWindow bww
    ) {
      addTextBox(bww, Key.TofLensId, "Lens ID of ToF");
      addFilenameInput(
        bww, Key.TofIntrinsicfilename,
        "JSON file from the ToF intrinsic calibration", "JSON file (*.json)|*.json");
      addFilenameInput(
        bww, Key.TofExtrinsicFilename,
        "JSON file from the ToF extrinsic calibration", "JSON file (*.json)|*.json");
      addTextBox(bww, Key.RgbLensId, "Lens ID of RGB");
      addFilenameInput(
        bww, Key.RgbIntrinsicFilename,
        "JSON file from the RGB intrinsic calibration", "JSON file (*.json)|*.json");
      addFilenameInput(
        bww, Key.RgbExtrinsicFilename,
        "JSON file from the RGB extrinsic calibration", "JSON file (*.json)|*.json");
      addLabel(bww, "- Press start");
      addExecutor(bww, "Start", InputKey.F5,
                  executeCalcGeomModel,
                  cleanUpCalcGeomModel);
    }

    /// <summary>
    /// Each JSON file is read only when its name is non-null; otherwise its data stays null and
    /// writeGeomModel receives the null.
    /// </summary>
    static void executeCalcGeomModel(
      BatchWorkerWindow bww
    ) {
      var tmp = Path.DirectorySeparatorChar;
      var outDirectory = bww.resultDirectoryGeneral_ + "calcGeomModel" + tmp;
      var filenamePrefix = DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_";
      jobStart(bww, outDirectory, filenamePrefix, null);
      Log.beginAction(bww, "Parse inputs");
      // Config.get is given fallbacks of 0 for lens ids and null for file names, unlike the
      // getInput calls of the other jobs.
      var tofLensId = Config.get<int>(Key.TofLensId, bww, 0);
      var tofJsonFilename = Config.get<string>(Key.TofIntrinsicfilename, bww, null);
      var tofExtrinsicFilename = Config.get<string>(Key.TofExtrinsicFilename, bww, null);
      var rgbLensId = Config.get<int>(Key.RgbLensId, bww, 0);
      var rgbJsonFilename = Config.get<string>(Key.RgbIntrinsicFilename, bww, null);
      var rgbExtrinsicFilename = Config.get<string>(Key.RgbExtrinsicFilename, bww, null);
      IntrinsicData tofIntrinsicData = null;
      IntrinsicData rgbIntrinsicData = null;
      ExtrinsicData tofExtrinsicData = null;
      ExtrinsicData rgbExtrinsicData = null;
      if (tofJsonFilename != null) {
        tofIntrinsicData = File.readIntrinsicData(bww, tofJsonFilename);
      }
      if (tofExtrinsicFilename != null) {
        tofExtrinsicData = File.readExtrinsicResult(
          bww, tofExtrinsicFilename);
      }
      if (rgbJsonFilename != null) {
        rgbIntrinsicData = File.readIntrinsicData(bww, rgbJsonFilename);
      }
      if (rgbExtrinsicFilename != null) {
        rgbExtrinsicData = File.readExtrinsicResult(
          bww, rgbExtrinsicFilename);
      }
      // For ToF lens 3, RGB lens 5 and an RGB resolution of 640 by 480 this gives
      // "geomModel_3_5_640_480.bin"; without RGB intrinsic data it gives "geomModel_3_5_0_0.bin".
      var outFilename = "geomModel_" + tofLensId + "_"
                                     + rgbLensId + "_"
                                     + (rgbIntrinsicData == null
                                          ? "0_0"
                                          : rgbIntrinsicData.xRes + "_"
                                            + rgbIntrinsicData.yRes)
                                     + ".bin";
      File.writeGeomModel(
        bww,
        tofLensId, tofIntrinsicData,
        rgbLensId, rgbIntrinsicData,
        tofExtrinsicData, rgbExtrinsicData,
        outFilename);
    }
    /// <summary>
    /// Calls disconnect even though executeCalcGeomModel never connects.
    /// </summary>
    static void cleanUpCalcGeomModel(
      BatchWorkerWindow bww, Exception jobException
    ) {
      disconnect(bww);
    }
  }
}
