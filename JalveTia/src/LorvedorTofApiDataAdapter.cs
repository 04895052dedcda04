/*
 * Accepts frames pushed in from outside and runs them through the base class's frame-rate
 * statistics and frame-delivery path, so getCurrentFrame, getNextFrame(s) and frameArrived
 * subscribers see them as if a device had produced them. Fed frames go into a queue and are
 * drained on a thread-pool worker, one at a time and in feed order. The device identity properties
 * report null or 0, and isConnected and isRunning report true. The remaining device, register,
 * flash and lens members return Status.NotSupported with null or zero outputs, return null or
 * defaults, or throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using JalveTia;
using ProgressReport = global::JalveTia.JalveTia.ProgressReport;

namespace JalveTia {
    /*
     * This class is an data adapter to directly put the 
     * frame data into the api for processing
     *
     */
    public class LorvedorTofApiDataAdapter : LorvedorTofApiBase, ILorvedorTofApi {
        private DeviceType deviceType_;
        public DeviceType deviceType => this.deviceType_;
        public string pon => null;
        public uint sequentialNr => 0;
        public uint firmwareVersionMajor => 0;
        public uint firmwareVersionMinor => 0;
        public uint firmwareVersionNonFunc => 0;
        public System.Net.NetworkInformation.PhysicalAddress deviceMacAddr => null;

        /// <summary>
        /// The device type given here is the only device-specific value the adapter keeps, and
        /// deviceType reports it unchanged.
        /// </summary>
        public LorvedorTofApiDataAdapter(DeviceType deviceType) {
            this.deviceType_ = deviceType;
            raiseConnectionModeChangedEvent();
            return;
        }

        /// <summary>
        /// Both report true unconditionally, so callers that wait for a connected, running source
        /// can proceed as soon as frames are fed.
        /// </summary>
        public bool isConnected => true;
        public bool isRunning => true;
        public Dictionary<ChannelId, double[]> valuesToIgnore => null;
        /// <summary>
        /// The getters report fixed defaults, but assigning calcPhaseAmplitude, intData or
        /// alignWhiteWall throws NotSupportedException, so callers must read these properties and
        /// never set them on this adapter.
        /// </summary>
        public bool calcPhaseAmplitude {
            get {
                return false;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public IntrinsicData intData {
            get {
                return null;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public bool alignWhiteWall {
            get {
                return false;
            }
            set {
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Holds fed frames that have not yet been passed to the base class; every access happens
        /// under a lock on this queue.
        /// </summary>
        private readonly Queue<LorvedorFrame> pendingFrames_ = new Queue<LorvedorFrame>();
        /// <summary>
        /// True from the moment a feed call schedules a worker until that worker finds the queue
        /// empty; it is read and written only under the pendingFrames_ lock.
        /// </summary>
        private bool draining_;
        /// <summary>
        /// Replaces the base feed so the caller returns after queuing instead of running statistics
        /// and frameArrived handlers on its own thread.
        /// </summary>
        public override void feed(LorvedorFrame frame)
        {
            if (frame == null) {
                return;
            }
            // Frames are queued and drained by a single work item at a time, so they are
            // processed one after another in the order they were fed.
            lock (pendingFrames_) {
                pendingFrames_.Enqueue(frame);
                // If a worker is already draining, it will pick up this frame, so no second worker
                // starts. For example, feeding A then B quickly: A starts a worker, B is only
                // enqueued, and the worker processes A, then B, then stops.
                if (draining_) {
                    return;
                }
                draining_ = true;
            }
            // The worker clears draining_ in the same lock where it finds the queue empty, so a
            // frame enqueued right after that check starts a new worker and is not left waiting.
            ThreadPool.QueueUserWorkItem(c => {
                while (true) {
                    LorvedorFrame next;
                    lock (pendingFrames_) {
                        if (pendingFrames_.Count == 0) {
                            draining_ = false;
                            return;
                        }
                        next = pendingFrames_.Dequeue();
                    }
                    // Runs outside the lock so feed callers are not blocked during processing;
                    // because only one worker runs at a time, the unlocked statistics fields in
                    // the base are touched by a single thread. Statistics come first so the rate
                    // properties already include this frame when base.feed raises frameArrived,
                    // which also applies mirroring or rotation.
                    feedStatistics(next);
                    base.feed(next);
                }
            });
        }
        public Status flashRead(ref FlashConfig flashUpdateConfig, ProgressReport progressReport) {
            return Status.NotSupported;
        }
        public Status flashUpdate(FlashConfig flashUpdateConfig, ProgressReport progressReport)
        {
            return Status.NotSupported;
        }
        public Status fpnUpdate(string filename)
        {
            return Status.NotSupported;
        }
        public Status fppnUpdate(string filename)
        {
            return Status.NotSupported;
        }
        public DeviceInfo getDeviceInfo()
        {
            return null;
        }
        /// <summary>
        /// Reports 0 with NotSupported because no configured rate exists; the base class's
        /// receivedFrameRate and producedFrameRate still reflect the frames actually fed.
        /// </summary>
        public Status getFrameRate(out float frameRate)
        {
            frameRate = 0;
            return Status.NotSupported;
        }
        public Status getGlobalOffset(out float offset)
        {
            offset = 0;
            return Status.NotSupported;
        }
        public Status getIntegrationTime(ref uint integrationTime)
        {
            return Status.NotSupported;
        }
        public Status getModulationFrequency(out uint modulationFrequency)
        {
            modulationFrequency = 0;
            return Status.NotSupported;
        }
        public List<string> getRegisterNames()
        {
            return null;
        }
        public LorvedorRegister newLorvedorRegister(string nameOrAddress)
        {
            return null;
        }
        public LorvedorRegister newLorvedorRegister(int registerAddress, ulong rawValue = 0)
        {
            return null;
        }
        public LorvedorRegister newLorvedorRegister(string name, double[] value)
        {
            return null;
        }
        /// <summary>
        /// This private overload is separate from the explicit
        /// ILorvedorTofApi.newLorvedorRegister(int) below, which is the one interface callers
        /// reach.
        /// </summary>
        private LorvedorRegister newLorvedorRegister(int address)
        {
            return null;
        }
        public LorvedorRegister newLorvedorRegister(string nameOrAddress, ulong rawValue = 0)
        {
            return null;
        }
        public Status readRegister(int address, out LorvedorRegister register)
        {
            register = null;
            return Status.NotSupported;
        }
        public Status readRegister(string registerName, out LorvedorRegister register)
        {
            register = null;
            return Status.NotSupported;
        }
        public Status readRegisters(int address, int count, out LorvedorRegister[] registers)
        {
            registers = null;
            return Status.NotSupported;
        }
        public Status restoreDefaultRegMap()
        {
            return Status.NotSupported;
        }
        public Status sendReset()
        {
            return Status.NotSupported;
        }
        public Status setFrameMode(FrameMode frameMode)
        {
            return Status.NotSupported;
        }
        public Status setFrameRate(float frameRate)
        {
            return Status.NotSupported;
        }
        public Status setGlobalOffset(float offset)
        {
            return Status.NotSupported;
        }
        public Status setIntegrationTime(uint integrationTime)
        {
            return Status.NotSupported;
        }
        public Status setModulationFrequency(uint modulationFrequency)
        {
            return Status.NotSupported;
        }
        public Status wigglingUpdate(string filename)
        {
            return Status.NotSupported;
        }
        public Status writeRegister(LorvedorRegister register)
        {
            return Status.NotSupported;
        }
        public Status writeRegister(string registerName, ulong rawValue)
        {
            return Status.NotSupported;
        }
        public Status writeRegisters(LorvedorRegister[] registers)
        {
            return Status.NotSupported;
        }
        public Status writeRegMapToNvm()
        {
            return Status.NotSupported;
        }
        /// <summary>
        /// Explicit interface implementation, so it is reached only through an ILorvedorTofApi
        /// reference; like the other register factories it returns null.
        /// </summary>
        LorvedorRegister ILorvedorTofApi.newLorvedorRegister(int address) {
            return null;
        }
        public Status readRegister(LorvedorRegisterName nameOrAddress, out LorvedorRegister register) {
            register = null;
            return Status.NotSupported;
        }
        public Status writeRegister(uint address, ulong rawValue) {
            return Status.NotSupported;
        }
        public Status writeRegister(LorvedorRegisterName registerName, double[] values) {
            return Status.NotSupported;
        }
        public Status writeRegister(string registerName, double[] values) {
            return Status.NotSupported;
        }
        public Status writeRegister(LorvedorRegisterName registerName, ulong rawValue) {
            return Status.NotSupported;
        }
        public Status startGrabbing(GrabbingConfig config) {
            return Status.NotSupported;
        }
        public Status stopGrabbing() {
            return Status.NotSupported;
        }
        /// <summary>
        /// Unlike the Status-returning members, this throws NotSupportedException instead of
        /// returning a status.
        /// </summary>
        public List<LorvedorRegister> parseBltregFile(string filename) {
            throw new NotSupportedException();
        }
        public Status flashUpdateFactoryConfigBf537(IEnumerable<LorvedorRegister> registers, ProgressReport progressReport) {
            return Status.NotSupported;
        }
        public Status getLensParameters(out List<IntrinsicData> intData, out List<ExtrinsicData> extData) {
            intData = null;
            extData = null;
            return Status.NotSupported;
        }
    }
}
