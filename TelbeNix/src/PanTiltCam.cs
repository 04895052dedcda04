/*
 * Drives the camera's pan-tilt head by writing a port register and then a command register through
 * bww_.lorvedorTofApi, checking each write with Check.status. It has two kinds of motion. Timed
 * relative moves (goTo with angles, backOff) set a deadline, and notify halts the head once that
 * deadline has passed. Image-tracked moves (goTo with a resolution) store a target pixel position
 * or edge gap; each notify call then compares it with the chessboard measured from the points and
 * sends a proportional move. The caller must keep calling notify until it returns true. The static
 * wrappers build a temporary instance for one-off preset or stop commands.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using JalveTia;

namespace TelbeNix {
internal class PanTiltCam {

    /// <summary>
    /// Fraction of the image resolution used as the dead band by goTo(index): 0.05 * 640 gives 32
    /// px, or 64 px when that axis has no gap target.
    /// </summary>
    const double tolerance = 0.05;
    /// <summary>
    /// Gain applied by notify to the normalised fourth-power horizontal offset; speedY below is the
    /// vertical one.
    /// </summary>
    const double speedX = 100;
    const double speedY = 20;

    /// <summary>
    /// Multiplied by the bearing sign and the caller's scale in backOff to get the relative angle
    /// handed to goTo(angleRelX, angleRelY).
    /// </summary>
    const double angleBackOffX = 4.0;
    const double angleBackOffY = 7.0;

    // x=0..1 y=0..1
    static Tuple<double,double,double,double,double,double>[] positions_ = new Tuple<double, double, double, double, double, double>[12];
    /// <summary>
    /// Gap size as a fraction of the resolution, multiplied by the flag in positions_. It is NaN
    /// for indices 0 and 1, which target only centre coordinates.
    /// </summary>
    static double[] gaps_ = new double[12];

    /// <summary>
    /// Sign per axis for backOff; a NaN axis yields a NaN angle, which goTo(angle) treats as no
    /// motion on that axis.
    /// </summary>
    static Tuple<double,double>[] backOffBearing_ = new Tuple<double, double>[12];

    static double nan = double.NaN;

    /// <summary>
    /// Held as double because it is written directly into the double[] register payload.
    /// </summary>
    double serialPort_;
    double address_;

    /// <summary>
    /// Tracking target in pixels. When all six values are NaN there is no tracked target, and
    /// notify reports completion.
    /// </summary>
    double x_ = double.NaN;
    double y_ = double.NaN;

    double xGapL_ = double.NaN;
    double yGapU_ = double.NaN;
    double xGapR_ = double.NaN;
    double yGapD_ = double.NaN;

    static Random rnd = new Random();

    double toleranceX_;
    double toleranceY_;
    double speedX_;
    double speedY_;

    /// <summary>
    /// Drift sent while the target is lost. It is set from the last seen position (±0.005 near an
    /// edge) or from a small random value.
    /// </summary>
    double recuperationX_ = double.NaN;
    double recuperationY_ = double.NaN;

    int xRes_;
    int yRes_;

    /// <summary>
    /// MinValue means no timed move is pending.
    /// </summary>
    DateTime timeToStop_;
    /// <summary>
    /// Last command per axis, where -1 means none. It is used to skip resending an unchanged
    /// command and to detect when an axis must be stopped.
    /// </summary>
    JalveTia.PanTiltCommand cmdXPrev_;
    JalveTia.PanTiltCommand cmdYPrev_;
    /// <summary>
    /// After this time an unchanged command is sent again; move sets it to 2.5 s after each write.
    /// </summary>
    DateTime timeRepeatCmd_;
    /// <summary>
    /// Time of the first call without points; MinValue means the target is not lost.
    /// </summary>
    DateTime timeTargetLost_;
    /// <summary>
    /// Set once recovery has timed out, so later calls without points only sleep until the points
    /// reappear.
    /// </summary>
    bool targetLostAndStuck_;
    BatchWorkerWindow bww_;

    internal PanTiltCam(BatchWorkerWindow bww, int serialPort, int address = 1) {

        bww_ = bww;

        serialPort_ = serialPort;
        address_ = address;

        timeToStop_ = DateTime.MinValue;
        timeTargetLost_ = DateTime.MinValue;

        // The casts to -1 mean no previous command on either axis.
        cmdXPrev_ = (JalveTia.PanTiltCommand)(-1);
        cmdYPrev_ = (JalveTia.PanTiltCommand)(-1);
        timeRepeatCmd_ = DateTime.MinValue;

        { int a = 0;

            // Entries 0 and 1 are vertically centred at 37% or 63% width. Entries 2-7 pair one
            // centre coordinate with one gap flag. Entries 8-11 pair two gaps.
            positions_[a++] = new Tuple<double, double, double, double, double, double>(0.37, 0.50, nan, nan, nan, nan);
            positions_[a++] = new Tuple<double, double, double, double, double, double>(0.63, 0.50, nan, nan, nan, nan);
            positions_[a++] = new Tuple<double, double, double, double, double, double>(nan, 0.50, nan, nan, 1.0, nan);
            positions_[a++] = new Tuple<double, double, double, double, double, double>(0.63, nan, nan, nan, nan, 1.0);
            positions_[a++] = new Tuple<double, double, double, double, double, double>(0.37, nan, nan, nan, nan, 1.0);
            positions_[a++] = new Tuple<double, double, double, double, double, double>(nan, 0.50, 1.0, nan, nan, nan);
            positions_[a++] = new Tuple<double, double, double, double, double, double>(0.37, nan, nan, 1.0, nan, nan);
            positions_[a++] = new Tuple<double, double, double, double, double, double>(0.63, nan, nan, 1.0, nan, nan);
            positions_[a++] = new Tuple<double, double, double, double, double, double>(nan, nan, nan, 1.0, 1.0, nan);
            positions_[a++] = new Tuple<double, double, double, double, double, double>(nan, nan, nan, nan, 1.0, 1.0);
            positions_[a++] = new Tuple<double, double, double, double, double, double>(nan, nan, 1.0, nan, nan, 1.0);
            positions_[a++] = new Tuple<double, double, double, double, double, double>(nan, nan, 1.0, 1.0, nan, nan);
        }

        { int a = 0;

            gaps_[a++] = nan;
            gaps_[a++] = nan;

            gaps_[a++] = 0.008;
            gaps_[a++] = 0.008;
            gaps_[a++] = 0.008;
            gaps_[a++] = 0.008;
            gaps_[a++] = 0.008;
            gaps_[a++] = 0.008;

            gaps_[a++] = 0.034;
            gaps_[a++] = 0.034;
            gaps_[a++] = 0.034;
            gaps_[a++] = 0.034;
        }

        { int a = 0;

            backOffBearing_[a++] = new Tuple<double, double>(nan, nan);
            backOffBearing_[a++] = new Tuple<double, double>(nan, nan);

            // Indices 2-7 back off along one axis only; indices 8-11 back off diagonally.
            backOffBearing_[a++] = new Tuple<double, double>(1.0f, nan);
            backOffBearing_[a++] = new Tuple<double, double>(nan, 1.0f);
            backOffBearing_[a++] = new Tuple<double, double>(nan, 1.0f);
            backOffBearing_[a++] = new Tuple<double, double>(-1.0f, nan);
            backOffBearing_[a++] = new Tuple<double, double>(nan, -1.0f);
            backOffBearing_[a++] = new Tuple<double, double>(nan, -1.0f);

            backOffBearing_[a++] = new Tuple<double, double>(1.0f, -1.0f);
            backOffBearing_[a++] = new Tuple<double, double>(1.0f, 1.0f);
            backOffBearing_[a++] = new Tuple<double, double>(-1.0f, 1.0f);
            backOffBearing_[a++] = new Tuple<double, double>(-1.0f, -1.0f);
        }
    }

    /// <summary>
    /// The tolerances are in pixels and are compared directly with the offsets in notify; the
    /// speeds scale the command strength.
    /// </summary>
    internal void setParameters(double toleranceX, double toleranceY, double speedX, double speedY) {

        toleranceX_ = toleranceX;
        toleranceY_ = toleranceY;
        speedX_ = speedX;
        speedY_ = speedY;
    }

    /// <summary>
    /// One-shot form: it constructs a fresh instance, which also refills the static tables, and
    /// stores the head's current position as the given preset.
    /// </summary>
    internal static void setPreset(BatchWorkerWindow bww, int index, int serialPort, int address = 1) {

        PanTiltCam p = new PanTiltCam(bww, serialPort, address);
        p.setPreset(index);
    }

    internal void setPreset(int index) {

        // Every command first writes the serial port to PanTiltPortname, then writes the head address
        // and command to PanTilt.
        Status s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTiltPortname, new double[] { serialPort_ });
        Check.status(bww_, s, "PanTiltCam: setPreset: open COM" + serialPort_ + ": " + s);

        // Payload is head address, command, preset index and an unused 0.
        s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTilt, new double[] { address_, (int)global::JalveTia.JalveTia.PanTiltCommand.SetPreset, index, 0 });
        Check.status(bww_, s, "PanTiltCam: setPreset: write 2: " + s);

        Log.beginAction(bww_, "PanTiltCam: setPreset " + index);
    }

    internal static void goToPreset(BatchWorkerWindow bww, int index, int serialPort, int address = 1) {

        PanTiltCam p = new PanTiltCam(bww, serialPort, address);
        p.goToPreset(index);
    }

    internal void goToPreset(int index) {

        // This logs before the writes, whereas setPreset logs after them.
        Log.beginAction(bww_, "PanTiltCam: goToPreset " + index);

        Status s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTiltPortname, new double[] { serialPort_ });
        Check.status(bww_, s, "PanTiltCam: gotoPreset: open COM" + serialPort_ + ": " + s);

        s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTilt, new double[] { address_, (int)global::JalveTia.JalveTia.PanTiltCommand.GoToPreset, index, 0 });
        Check.status(bww_, s, "PanTiltCam: goToPreset: write 2: " + s);
    }

    internal static void stop(BatchWorkerWindow bww, int serialPort, int address = 1) {

        PanTiltCam p = new PanTiltCam(bww, serialPort, address);
        p.stop();
    }

    /// <summary>
    /// Clears the tracking target and the deadline so the next notify returns true; move(0, 0) then
    /// sends a stop for any axis that was moving.
    /// </summary>
    internal void stop() {

        xRes_ = 0;
        yRes_ = 0;
        x_ = double.NaN;
        y_ = double.NaN;
        xGapL_ = double.NaN;
        yGapU_ = double.NaN;
        xGapR_ = double.NaN;
        yGapD_ = double.NaN;

        timeToStop_ = DateTime.MinValue;

        move(0, 0, false);
    }

    /// <summary>
    /// Adds a random offset of 0.06 to 0.11 with a random sign to each centre fraction. For
    /// example, NextDouble 0.8 gives 0.03 + 0.06 = 0.09, and (0.37 + 0.09) * 640 = 294.4 px. NaN
    /// entries stay NaN. Gaps become flag * gap * resolution, so index 8 at 640 px wide gives xGapR
    /// = 0.034 * 640 = 21.76 px.
    /// </summary>
    internal void goTo(int xRes, int yRes, int index) {

        double tx = ((rnd.NextDouble() - 0.5) / 10.0);
        if (tx > 0) tx += 0.06; else tx -= 0.06;
        double ty = ((rnd.NextDouble() - 0.5) / 10.0);
        if (ty > 0) ty += 0.06; else ty -= 0.06;

        double x = (positions_[index].Item1 + tx) * xRes;  
        double y = (positions_[index].Item2 + ty) * yRes;
        double xGapL = positions_[index].Item3 * gaps_[index] * xRes;
        double yGapU = positions_[index].Item4 * gaps_[index] * yRes;
        double xGapR = positions_[index].Item5 * gaps_[index] * xRes;
        double yGapD = positions_[index].Item6 * gaps_[index] * yRes;

        double rtx = 1.0;
        double rty = 1.0;

        // With no gap target on an axis, that axis's tolerance is doubled: 0.05 * 640 * 2 = 64 px.
        if (double.IsNaN(xGapL) && double.IsNaN(xGapR)) {

            rtx = 2.0;
        }

        if (double.IsNaN(yGapU) && double.IsNaN(yGapD)) {

            rty = 2.0;
        }

        setParameters(tolerance * xRes * rtx, tolerance * yRes * rty, speedX, speedY);

        goTo(xRes, yRes, x, y, xGapL, yGapU, xGapR, yGapD);
    }

    /// <summary>
    /// Only stores the target and clears any deadline; no command is sent until notify receives
    /// points.
    /// </summary>
    internal void goTo(int xRes, int yRes, double x, double y, double xGapL, double yGapU, double xGapR, double yGapD) {

        xRes_ = xRes;
        yRes_ = yRes;
        x_ = x;
        y_ = y;
        xGapL_ = xGapL;
        yGapU_ = yGapU;
        xGapR_ = xGapR;
        yGapD_ = yGapD;

        timeToStop_ = DateTime.MinValue;
    }

    /// <summary>
    /// Example: index 8 with default scales gives X = 1 * 4 * 1 = 4 and Y = -1 * 7 * 1 = -7.
    /// </summary>
    internal void backOff(int index, double angleX = 1.0f, double angleY = 1.0f) {

        goTo(backOffBearing_[index].Item1 * angleBackOffX * angleX, backOffBearing_[index].Item2 * angleBackOffY * angleY);
    }

    /// <summary>
    /// Clears any tracking target, then runs a timed move. When both angles are zero or NaN it
    /// returns with no deadline set, so notify returns true at once.
    /// </summary>
    internal void goTo(double angleRelX, double angleRelY) {

        xRes_ = 0;
        yRes_ = 0;
        x_ = double.NaN;
        y_ = double.NaN;
        xGapL_ = double.NaN;
        yGapU_ = double.NaN;
        xGapR_ = double.NaN;
        yGapD_ = double.NaN;

        timeToStop_ = DateTime.MinValue;

        if ((double.IsNaN(angleRelX) || angleRelX == 0) &&
            (double.IsNaN(angleRelY) || angleRelY == 0)) {

            return;
        }

        TimeSpan x = TimeSpan.FromSeconds(0);

        if (!double.IsNaN(angleRelX) && angleRelX != 0) {

            // Each axis's duration is proportional to its angle: X = 4 gives about 0.128 s, and Y
            // = 7 gives 7 * 0.05 = 0.35 s.
            x = TimeSpan
                .FromSeconds(Math.Abs(angleRelX) * 0.03194444444444444);
        }

        TimeSpan y = TimeSpan.FromSeconds(0);

        if (!double.IsNaN(angleRelY) && angleRelY != 0) {

            y = TimeSpan
                .FromSeconds(Math.Abs(angleRelY) * 0.05);
        }

        // A zero or NaN axis gets -1 here, but the ratio below multiplies it by zero seconds.
        double scaleX = angleRelX > 0 ? 1 : -1;
        double scaleY = angleRelY > 0 ? 1 : -1;

        // The longer axis sets the deadline and runs at full scale; the other is scaled down so
        // both finish together. With 0.128 s against 0.35 s, scaleX becomes about 0.365 and scaleY
        // stays -1.
        if (x > y) {

            timeToStop_ = DateTime.Now.Add(x);

            scaleY *= y.TotalSeconds / x.TotalSeconds;

        } else {

            timeToStop_ = DateTime.Now.Add(y);
            scaleX *= x.TotalSeconds / y.TotalSeconds;
        }

        // Diagonal is allowed so both axes can go out as one combined command.
        move(scaleX, scaleY, true);
    }

    /// <summary>
    /// Returns true when the current move is finished. It returns false while a timed move runs,
    /// while tracking is still correcting, or while the target is lost.
    /// </summary>
    internal bool notify(List<PointF> imagePoints) {

        if (timeToStop_ != DateTime.MinValue) {

            if (DateTime.Now > timeToStop_) {

                // Deadline passed: stop() also clears the deadline, so later calls take the
                // no-target branch.
                stop();
                return true;

            } else return false;

        } else if (double.IsNaN(x_) && double.IsNaN(y_) && double.IsNaN(xGapL_) && double.IsNaN(yGapU_) && double.IsNaN(xGapR_) && double.IsNaN(yGapD_)) {

            return true;

        } else {

            if (imagePoints == null) {

                if (targetLostAndStuck_) {

                    // Throttles the caller's loop while waiting for points after the timeout.
                    System.Threading.Thread.Sleep(50);

                } else {

                    // First call without points: halt, choose a drift and start the 5 s clock.
                    if (timeTargetLost_ == DateTime.MinValue) {

                        move(0, 0, false);

                        if (double.IsNaN(recuperationX_) && double.IsNaN(recuperationY_)) {

                            // No edge hint from the last frame, so a random drift within ±0.0025
                            // is used.
                            recuperationX_ = ((rnd.NextDouble() - 0.5) / 200.0);
                            recuperationY_ = ((rnd.NextDouble() - 0.5) / 200.0);

                            Log.beginAction(bww_, "PanTiltCam: lost target  WITHOUT last known position  going " + recuperationX_ + "/" + recuperationY_);

                        } else {

                            Log.beginAction(bww_, "PanTiltCam: lost target  going " + recuperationX_ + "/" + recuperationY_);
                        }
                        
                        timeTargetLost_ = DateTime.Now;
                    
                    } else if (DateTime.Now > timeTargetLost_.Add(TimeSpan.FromSeconds(5))) {

                        // After 5 s the head is halted and sent to preset 1. The stuck flag is set
                        // and false is returned, so the caller keeps polling.
                        Utils.beep(800, 3000);

                        move(0, 0, false);

                        Log.beginAction(bww_, "EVENT WHERE TARGET RECUPERATION took longer than 5 seconds");

                        goToPreset(1);

                        targetLostAndStuck_ = true;

                        return false;
                    }
                    
                    // Keeps drifting on each call during the 5 s window; move negates and clamps
                    // the values.
                    move(recuperationX_, recuperationY_, true);
                }

            } else {

                // Points are visible again, so any stuck or lost state is cleared, halting the
                // drift first if one was running.
                targetLostAndStuck_ = false;

                if (timeTargetLost_ != DateTime.MinValue) {

                    move(0, 0, false);

                    Log.beginAction(bww_, "PanTiltCam: target relocated");

                    timeTargetLost_ = DateTime.MinValue;
                }

                double x, y, xGapL, yGapU, xGapR, yGapD;

                // Measures, from the points, the same centre and gap quantities that the target
                // uses.
                Cv.getChessboardPosition(xRes_, yRes_, imagePoints, out x, out y, out xGapL, out yGapU, out xGapR, out yGapD);

                // Records which edge band the board was last seen in (outer 30%), so a later loss
                // drifts toward that side.
                if (x < 0.3 * xRes_) recuperationX_ = -0.005; else if (x > 0.7 * xRes_) recuperationX_ = 0.005; else recuperationX_ = double.NaN;
                if (y < 0.3 * yRes_) recuperationY_ = -0.005; else if (y > 0.7 * yRes_) recuperationY_ = 0.005; else recuperationY_ = double.NaN;

                double offX = 0;
                double offY = 0;

                // Priority per axis is centre, then left/up gap, then right/down gap. The
                // right/down differences are target minus measured, so the sign means the same
                // direction as the other cases.
                if (!double.IsNaN(x_)) {

                    offX = x - x_;

                } else if (!double.IsNaN(xGapL_)) {

                    offX = xGapL - xGapL_;

                } else if (!double.IsNaN(xGapR_)) {

                    offX = xGapR_ - xGapR;
                }

                if (!double.IsNaN(y_)) {

                    offY = y - y_;

                } else if (!double.IsNaN(yGapU_)) {

                    offY = yGapU - yGapU_;

                } else if (!double.IsNaN(yGapD_)) {

                    offY = yGapD_ - yGapD;
                }

                // Dead band: an offset smaller than the tolerance counts as reached.
                if (Math.Abs(offX) < toleranceX_) {

                    offX = 0;
                }

                if (Math.Abs(offY) < toleranceY_) {

                    offY = 0;
                }

                if (offX == 0 && offY == 0) {

                    stop();
                    return true;
                }

                // Normalises to a fraction, then forms a sign-preserving fourth power times the
                // gain. For example, 64 px of 640 gives 0.1, and 0.1^4 * 100 = 0.01; move turns
                // that into speed round(0.64) = 1.
                offX /= xRes_;
                offY /= yRes_;

                offX *= Math.Abs(offX) * Math.Abs(offX) * Math.Abs(offX) * speedX_;
                offY *= Math.Abs(offY) * Math.Abs(offY) * Math.Abs(offY) * speedY_;

                // No diagonal here, so each axis is sent as its own command.
                move(offX, offY, false);
            }

            return false;
        }
    }

    /// <summary>
    /// Inputs are negated, clamped to -1..1 and NaN becomes 0. The first argument maps to
    /// TILTDOWN/TILTUP and the second to PANLEFT/PANRIGHT, with speeds up to 64 and 32. It returns
    /// true when neither axis has a command.
    /// </summary>
    bool move(double rightNotLeft, double downNotUp, bool allowDiagonal) {

        rightNotLeft = -rightNotLeft;
        downNotUp = -downNotUp;

        if (double.IsNaN(rightNotLeft)) rightNotLeft = 0;
        if (rightNotLeft < -1) rightNotLeft = -1;
        if (rightNotLeft > 1) rightNotLeft = 1;

        if (double.IsNaN(downNotUp)) downNotUp = 0;
        if (downNotUp < -1) downNotUp = -1;
        if (downNotUp > 1) downNotUp = 1;

        JalveTia.PanTiltCommand cmdX = (JalveTia.PanTiltCommand)(-1);

        if (rightNotLeft < 0) cmdX = JalveTia.PanTiltCommand.TILTDOWN;
        else if (rightNotLeft > 0) cmdX = JalveTia.PanTiltCommand.TILTUP;

        // An axis that was moving and now has no command gets a stop.
        if ((int)cmdX == -1 && (cmdXPrev_ == JalveTia.PanTiltCommand.TILTDOWN || cmdXPrev_ == JalveTia.PanTiltCommand.TILTUP)) {

            cmdX = JalveTia.PanTiltCommand.STOP_PAN_TILT;
        }

        JalveTia.PanTiltCommand cmdY = (JalveTia.PanTiltCommand)(-1);

        if (downNotUp < 0) cmdY = JalveTia.PanTiltCommand.PANLEFT;
        else if (downNotUp > 0) cmdY = JalveTia.PanTiltCommand.PANRIGHT;

        if ((int)cmdY == -1 && (cmdYPrev_ == JalveTia.PanTiltCommand.PANLEFT || cmdYPrev_ == JalveTia.PanTiltCommand.PANRIGHT)) {

            cmdY = JalveTia.PanTiltCommand.STOP_PAN_TILT;
        }

        double speedX = Math.Round(64 * Math.Abs(rightNotLeft));
        double speedY = Math.Round(32 * Math.Abs(downNotUp));

        Status s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTiltPortname, new double[] { serialPort_ });
        Check.status(bww_, s, "PanTiltCam: move: open COM" + serialPort_ + ": " + s);

        bool upd = false;
        bool updStop = false;

        // The stop is written twice 2 ms apart. Because it halts the whole head, upd forces any
        // still-active axis command to be resent below.
        if (cmdX == JalveTia.PanTiltCommand.STOP_PAN_TILT || cmdY == JalveTia.PanTiltCommand.STOP_PAN_TILT) {

            s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTilt, new double[] { address_, (int)JalveTia.PanTiltCommand.STOP_PAN_TILT, 0, 0 });
            Check.status(bww_, s, "PanTiltCam: move: write 1: " + address_ + ": " + s);

            Thread.Sleep(2);

            s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTilt, new double[] { address_, (int)JalveTia.PanTiltCommand.STOP_PAN_TILT, 0, 0 });
            Check.status(bww_, s, "PanTiltCam: move: write 5: " + address_ + ": " + s);

            upd = true;
            updStop = true;
        }

        // With both axes active, the two commands are combined with a bitwise OR into one write.
        // The write is sent only when a command changed or the repeat time has passed.
        if (allowDiagonal && (int)cmdX > 0 && (int)cmdY > 0 &&
            (cmdX != cmdXPrev_ || cmdY != cmdYPrev_ || DateTime.Now > timeRepeatCmd_)) {

            JalveTia.PanTiltCommand cmd = cmdX | cmdY;

            s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTilt, new double[] { address_, (int)cmd, speedX, speedY });
            Check.status(bww_, s, "PanTiltCam: move: write 4: " + address_ + ", " + cmd + ", " + speedX + ", " + speedY + ": " + s);
        
            updStop = true;

        } else {

            // Since dir is always true, i = 0 handles X and i = 1 handles Y, in that order.
            bool dir = true;
            for (int i = 0; i < 2; i++) {

                if ((i == 0 && dir) || (i == 1 && !dir)) {

                    if ((int)cmdX > 0 && (upd || cmdX != cmdXPrev_ || DateTime.Now > timeRepeatCmd_)) {

                        s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTilt, new double[] { address_, (int)cmdX, speedX, speedY });
                        Check.status(bww_, s, "PanTiltCam: move: write 2: " + address_ + ", " + cmdX + ", " + speedX + ", " + speedY + ": " + s);

                        updStop = true;
                    }

                } else {

                    if ((int)cmdY > 0 && (upd || cmdY != cmdYPrev_ || DateTime.Now > timeRepeatCmd_)) {

                        s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTilt, new double[] { address_, (int)cmdY, speedX, speedY });
                        Check.status(bww_, s, "PanTiltCam: move: write 3: " + address_ + ", " + cmdY + ", " + speedX + ", " + speedY + ": " + s);

                        updStop = true;
                    }
                }
            }
        }

        // Any write pushes the next forced resend 2.5 s later.
        if (updStop) {

            timeRepeatCmd_ = DateTime.Now.Add(TimeSpan.FromMilliseconds(2500));
        }

        // Stores -1 or STOP as well, so an idle axis is not stopped again on the next call.
        cmdXPrev_ = cmdX;
        cmdYPrev_ = cmdY;

        return (int)cmdX == -1 && (int)cmdY == -1;
    }
}
}
