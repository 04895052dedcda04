/*
 * Rotates the target's mount, default address 2, about one axis by writing the same port and
 * command registers, using only TILTUP, TILTDOWN or a stop. goAbsolute measures the chessboard
 * orientation from the image points and starts a timed turn covering the shortest signed
 * difference. The caller polls notify, which halts the turn once its deadline passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using JalveTia;

namespace TelbeNix {
internal class PanTiltTarget {

    /// <summary>
    /// Held as double because it is written into the double[] register payload.
    /// </summary>
    double serialPort_;
    int edgeCountHor_;
    int edgeCountVert_;
    double address_;
    double tolerance_;
    double speedFactor_;
    /// <summary>
    /// MinValue means no timed turn is pending.
    /// </summary>
    DateTime timeToStop_;
    BatchWorkerWindow bww_;

    internal PanTiltTarget(BatchWorkerWindow bww, int edgeCountHor, int edgeCountVert, int serialPort, int address = 2, double tolerance = 5, double speedFactor = 1) {

        edgeCountHor_ = edgeCountHor;
        edgeCountVert_ = edgeCountVert;

        serialPort_ = serialPort;
        address_ = address;
        tolerance_ = tolerance;
        speedFactor_ = speedFactor;

        timeToStop_ = DateTime.MinValue;

        bww_ = bww;
    }

    internal void setPreset(int index) {

        Status s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTiltPortname, new double[] { serialPort_ });
        Check.status(bww_, s, "PanTiltTarget: setPreset: open COM" + serialPort_ + ": " + s);

        s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTilt, new double[] { address_, (int)global::JalveTia.JalveTia.PanTiltCommand.SetPreset, index, 0 });
        Check.status(bww_, s, "PanTiltTarget: setPreset: write 2: " + s);
    }

    internal void goToPreset(int index) {
        
        Status s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTiltPortname, new double[] { serialPort_ });
        Check.status(bww_, s, "PanTiltTarget: goToPreset: open COM" + serialPort_ + ": " + s);

        s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTilt, new double[] { address_, (int)global::JalveTia.JalveTia.PanTiltCommand.GoToPreset, index, 0 });
        Check.status(bww_, s, "PanTiltTarget: goToPreset: write 2: " + s);
    }

    internal static void stop(BatchWorkerWindow bww, int serialPort, int address = 2) {

        // Edge counts of 0 are passed because stop never reads them.
        PanTiltTarget p = new PanTiltTarget(bww, 0, 0, serialPort, address, 5, 1);
        p.stop();
    }

    internal void stop() {

        timeToStop_ = DateTime.MinValue;

        turn(0);
    }

    /// <summary>
    /// Wraps the difference into -180..180 degrees. For example, a target of 10 with 350 measured
    /// gives -340, which becomes +20. Differences under 5 become 0, so goRelative starts no turn.
    /// </summary>
    internal void goAbsolute(List<PointF> imagePoints, double angle) {

        double angleAct = Cv.getChessboardOrientation(imagePoints, edgeCountHor_, edgeCountVert_);

        angleAct = angle - angleAct;
        if (angleAct > 180) {

            angleAct -= 360;

        }
        if (angleAct < -180) {

            angleAct += 360;
        }

        if (Math.Abs(angleAct) < 5) {

            angleAct = 0;
        }

        goRelative(angleAct);
    }

    /// <summary>
    /// Turns at full speed for |angle| * factor seconds; 20 gives about 0.64 s.
    /// </summary>
    internal void goRelative(double angleRel) {

        timeToStop_ = DateTime.MinValue;

        if (double.IsNaN(angleRel) || angleRel == 0) return;

        TimeSpan x = TimeSpan
            .FromSeconds(Math.Abs(angleRel) * 0.03194444444444444);

        timeToStop_ = DateTime.Now.Add(x);

        turn(angleRel > 0 ? 1 : -1);
    }

    /// <summary>
    /// Returns true when no turn is pending or its deadline has just passed; it returns false while
    /// the turn is still running.
    /// </summary>
    internal bool notify() {

        if (timeToStop_ != DateTime.MinValue) {

            if (DateTime.Now > timeToStop_) {

                turn(0);
                timeToStop_ = DateTime.MinValue;

                return true;

            } else return false;

        } else return true;
    }

    /// <summary>
    /// Direction is clamped to -1..1. Zero sends a stop with speed 0; otherwise the speed is
    /// round(64 * |direction|).
    /// </summary>
    void turn(double direction) {

        if (direction < -1) direction = -1;
        if (direction > 1) direction = 1;

        JalveTia.PanTiltCommand cmd = JalveTia.PanTiltCommand.STOP_PAN_TILT;

        if (direction < 0) cmd = JalveTia.PanTiltCommand.TILTDOWN;
        else if (direction > 0) cmd = JalveTia.PanTiltCommand.TILTUP;

        double speed = Math.Round(64 * Math.Abs(direction));
        double index = 0;

        Status s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTiltPortname, new double[] { serialPort_ });
        Check.status(bww_, s, "PanTiltTarget: turn: open COM" + serialPort_ + ": " + s);

        s = bww_.lorvedorTofApi.writeRegister(LorvedorRegisterName.PanTilt, new double[] { address_, (int)cmd, speed, index });
        Check.status(bww_, s, "PanTiltTarget: move: write: " + s);
    }
}
}
