using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;

namespace JalveTia
{
    /// <summary>
    /// basic functionality which is common for all thinks which produce frames, no matter if they are real (devices) 
    /// or virtual (file reader)
    /// </summary>
    public class LorvedorTofApiBase
    {
        public delegate void FrameArrivedHandler(LorvedorFrame frame);
        public delegate void InfoEventHandler(Status status, string msg);
        public delegate void ConnectionModeChangedEventHandler();

        public event ConnectionModeChangedEventHandler connectionModeChangedEvent;

        public event FrameArrivedHandler frameArrived;

        public event InfoEventHandler infoEvent;

        protected void raiseConnectionModeChangedEvent()
        {
            connectionModeChangedEvent?.Invoke();
        }

        protected void raiseInfoEvent(Status status, string msg)
        {
            infoEvent?.Invoke(status, msg);
        }

        /// <summary>
        /// This property might be used to check if the (maybe virtual) frame rate of the 
        /// incoming frames from the device / frame producer is similar 
        ///  to the configured one (see getFrameRate method).
        /// If this is not the case, the device is being overloaded
        /// because some consumer (maybe virtual) slows it down.
        /// </summary>
        public float receivedFrameRate
        {
            get
            {
                // Despite its name this accumulates frame durations in seconds; 1 / average
                // duration gives the rate.
                float fps = 0;
                int frameCount = 0;
                try
                {
                    // Snapshotting with ToArray avoids iterating the live queue, which
                    // feedStatistics changes under a lock this getter does not take.
                    float[] arr = receivedFrameTimes_.ToArray();
                    for (int i = 0; i < arr.Length; i++)
                    {
                        float t = arr[i];
                        fps += t;
                        frameCount += 1;
                        // Stops once at least five samples have been summed and they span more
                        // than one second, so the average covers recent frames. Example: 30 fps
                        // durations of 0.033 s run through about 31 samples.
                        if ((fps > 1) && (i >= 4))
                            break;
                    }
                }
                catch
                {
                    //in some rare cases the collection might be updated
                    // by another thread while we are doing some calculation on it
                }
                if (frameCount == 0)
                {
                    //no frame received at all
                    return 0;
                }
                float frameTime = fps / frameCount;
                float timespanSinceLastFrameUpdate = (float)DateTime.Now.Subtract(receiverFrameTimesUpdated_).TotalSeconds;
                // If no frame arrived for more than five average frame times, the rate decays as 1
                // / silence so a stalled source trends toward 0. Example: 0.033 s frames with 2 s
                // of silence report 0.5 fps.
                if (timespanSinceLastFrameUpdate > 5 * frameTime)
                {
                    return 1 / timespanSinceLastFrameUpdate;
                }
                return 1 / frameTime;
            }
        }

        /// <summary>
        ///  This property is only valid if the frames are produced by an InputFile.
        ///  In this case, the InputFile and the Reader will try to read the data as fast as possible. 
        ///  Therefore, this property might be used to get the frame frame rate of the underlying file.
        /// </summary>
        public float producedFrameRate
        {
            get
            {
                // Same averaging as receivedFrameRate, but over device timestamp deltas rather
                // than local arrival times.
                float fps = 0;
                int frameCount = 0;
                try
                {
                    float[] arr = producerFrameTimes_.ToArray();
                    for (int i = 0; i < arr.Length; i++)
                    {
                        float t = arr[i];
                        fps += t;
                        frameCount += 1;
                        if ((fps > 1) && (i >= 4))
                            break;
                    }
                }
                catch
                {
                    //in some rare cases the collection might be updated
                    // by another thread while we are doing some calculation on it
                }
                if (frameCount == 0)
                {
                    //no frame received at all
                    return 0;
                }
                float frameTime = fps / frameCount;
                float timespanSinceLastFrameUpdate = (float)DateTime.Now.Subtract(producerFrameTimesUpdated_).TotalSeconds;
                if (timespanSinceLastFrameUpdate > 5 * frameTime)
                {
                    //even though frames are defined to be created, they did not arrive
                    // here for some time. therefore we assume some error situation here.
                    return 1 / timespanSinceLastFrameUpdate;
                }
                return 1 / frameTime;
            }
        }
        private Queue<float> producerFrameTimes_ = new Queue<float>();
        private DateTime producerFrameTimesUpdated_ = DateTime.Now;

        private Queue<float> receivedFrameTimes_ = new Queue<float>();
        private DateTime receiverFrameTimesUpdated_ = DateTime.Now;

        /// <summary>
        /// Holds DateTime ticks (100 ns units), matching timeStampLocal.Ticks in feedStatistics.
        /// </summary>
        private long timeStampLocalLast_ = DateTime.Now.Ticks;
        /// <summary>
        /// The first frame has no predecessor, so feedStatistics invents one exactly one frame
        /// counter and one second earlier.
        /// </summary>
        private bool initFpsStatistics_ = true;

        /// <summary>
        /// Both queues are trimmed to this many durations, so averages only ever see the latest 50
        /// frames.
        /// </summary>
        private const int frameTimeMaxCount_ = 50;

        protected LorvedorFrame frame_ = null;

        /// <summary>
        /// This method will return a LorvedorFrame which has been created by the device.
        /// Depending on the configured frame rate (see getFrameRate method)
        /// you might get the same LorvedorFrame several times because the method will not block until a new frame arrives.
        /// In cases, where this method is called very often (or very fast) in comparison to the configured frame rate,
        /// it is guaranteed, to get the same LorvedorFrame back (according to the property LorvedorFrame.frameCounter).
        /// In these cases it might be beneficial to use the getNextFrame methods instead to only get frames which have been 
        /// newly created (according to the property LorvedorFrame.frameCounter).
        /// </summary>
        /// <returns> the last LorvedorFrame which has been produced by the device. </returns>
        public LorvedorFrame getCurrentFrame()
        {
            return frame_;
        }

        /// <summary>
        /// This method will wait until new frame is available, i.e. this method will only return a frame which has been newly produced by the device (according to the property LorvedorFrame.frameCounter). Note: If the frame rate is very low in comparison to the speed of loop which consumes the frames, this might result in a significant delay between the time the frame has been produced in the device and the time this method will return the frame.
        /// </summary>
        /// <param name="millisecondsTimeout">The maximum time in ms to wait for the next frame</param>
        /// <returns>
        /// the LorvedorFrame which has been produced as next after the last LorvedorFrame which has been retrieved from this method.
        /// if no new frame arrived within the given time, the method will return null
        /// </returns>
        public LorvedorFrame getNextFrame(int millisecondsTimeout, Action trigger = null)
        {
            // Progress is detected by a change in timeStampLocal, so a source that repeats the
            // same timestamp is never reported as new.
            var lastFrame = frame_;
            DateTime timeout = DateTime.Now.Add(TimeSpan.FromMilliseconds(millisecondsTimeout));

            if (trigger != null)
            {
                trigger();
            }

            while (true)
            {
                // frame_ is read once per pass into a local, since a feeding thread can replace it
                // between the null check and the comparison.
                var frame = frame_;
                if (frame != null)
                {
                    // With no frame seen at call time, any frame that appears counts as new, even
                    // one fed before the trigger ran.
                    if (lastFrame == null)
                    {
                        return frame;
                    }
                    else
                    {
                        if (lastFrame.timeStampLocal != frame.timeStampLocal)
                        {
                            //now we have got a newly created frame by the device
                            return frame;
                        }
                    }
                }

                //if there is not yet a frame available, we should wait until such a frame is available
                //we wait 20 ms between two tries. this might reduce the
                // timing constraints on the underlying device and might
                // reduce the CPU usage, without creating a too big delay in time in comparison to the 
                // time the frame rate is configured (e.g. 33 frames are generated per second => time between frames: 30ms)

                if (DateTime.Now > timeout)
                {
                    //the timeout is reached. the application should check the availibility of the device and might decide to close and open the device again so that an error recovery take place.
                    return null;
                }

                //here we wait only shortly to give the looping application a fast chance
                // to use the frame (see hint above)
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Analog to getNextFrame(millisecondsTimeout) but will return more than on frame which is configured by the count parameter.
        /// </summary>
        /// <param name="count"> the count of LorvedorFrames which should be retrieved in a list. </param>
        /// <param name="millisecondsTimeout"> The maximum time in ms to wait for the next frame </param>
        /// <param name="trigger"> an optional callback which will be called very soon after the method has been invoked. this might be useful to trigger a frame, e.g. when the device / virtual frame producer is configured in SingleFrame mode (see setFrameMode method). </param>
        /// <returns> a list with several frames or null in the case of a timeout. </returns>
        public List<LorvedorFrame> getNextFrames(int count, int millisecondsTimeout, Action trigger = null)
        {
            // Each collected frame becomes the new reference, so the list holds distinct frames in
            // arrival order. Frames replaced in frame_ between two polls are skipped, not queued.
            var lastFrame = frame_;
            List<LorvedorFrame> list = new List<LorvedorFrame>();
            DateTime timeout = DateTime.Now.Add(TimeSpan.FromMilliseconds(millisecondsTimeout));

            if (trigger != null)
            {
                trigger();
            }

            while (true)
            {
                // A count of 0 returns an empty list at once; a negative count never matches and
                // ends only by timeout.
                if (list.Count == count)
                {
                    return list;
                }
                var frame = frame_;
                if (lastFrame == null && frame != null)
                {
                    list.Add(frame);
                    lastFrame = frame;

                    // The trigger fires again after each frame so that a source producing one
                    // frame per trigger can deliver the rest.
                    if (trigger != null)
                    {
                        trigger();
                    }
                }
                else if (lastFrame != null && frame != null && lastFrame.timeStampLocal != frame.timeStampLocal)
                {
                    list.Add(frame);
                    lastFrame = frame;

                    if (trigger != null)
                    {
                        trigger();
                    }
                }
                else
                {
                    // The timeout is absolute from the call, not per frame, so frames already
                    // collected are dropped and null returned when it expires.
                    if (DateTime.Now > timeout)
                    {
                        //the timeout is reached. the application should check the availibility of the device and might decide to close and open the device again so that an error recovery take place.
                        return null;
                    }

                    //here we wait only shortly to give the looping application a fast chance
                    // to use the frame (see hint above)
                    Thread.Sleep(2);
                }
            }
        }

        public virtual void feed(LorvedorFrame frame)
        {
            if (frame == null)
            {
                return;
            }

            // These are static flags, so they affect every source in the process. The reassignment
            // means frame_ and subscribers receive the transformed frame.
            if (mirrorData)
            {
                frame = frame.mirrorAtYZPlane();
            }
            if (rotate180Data)
            {
                frame = frame.rotate180AroundZ();
            }

            // frame_ is set before the event runs, so handlers calling getCurrentFrame already see
            // this frame.
            frame_ = frame;
            try
            {
                // A handler exception is reported through infoEvent with RuntimeError instead of
                // propagating back into the feeding thread.
                frameArrived?.Invoke(frame);
            }
            catch (Exception ex)
            {
                infoEvent?.Invoke(Status.RuntimeError, "in frameArrived:" + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Feed a LorvedorFrame to the API. Feeding a frame means to calculate the producerFrameRate and receiverFrameRate. If the frames are being read from a file or memory (virtual), the producerFrameRate should be equal to the receiverFrameRate. The receiverFrameRate should not go to 0, otherwise there is no activity.
        /// </summary>
        /// <param name="frame"> a LorvedorFrame. </param>
        protected void feedStatistics(LorvedorFrame frame)
        {
            // Only the first frame ever fed seeds the baselines; later calls never reset this
            // flag.
            if (initFpsStatistics_)
            {
                initFpsStatistics_ = false;
                // The first local duration becomes exactly 1 s, and the first produced duration is
                // derived from a counter delta of 1 and a timestamp delta of 1,000,000 device
                // units.
                timeStampLocalLast_ = frame.timeStampLocal.Subtract(TimeSpan.FromSeconds(1)).Ticks;
                timeStampLast_ = frame.timeStamp - (1000 * 1000);
                frameCounterLast_ = frame.frameCounter - 1;
            }

            //the receiverFrameTimes-collection might be read by another thread
            lock (receivedFrameTimes_)
            {
                // A tick difference divided by 1e7 gives seconds. Example: 333,333 ticks gives
                // 0.0333 s.
                receivedFrameTimes_.Enqueue(((frame.timeStampLocal.Ticks - timeStampLocalLast_) / 1e7f));
                while (receivedFrameTimes_.Count > frameTimeMaxCount_)
                {
                    receivedFrameTimes_.Dequeue();
                }
                receiverFrameTimesUpdated_ = frame.timeStampLocal;
                timeStampLocalLast_ = frame.timeStampLocal.Ticks;
            }

            lock (producerFrameTimes_)
            {
                // uint subtraction cast to int, so a counter that went backwards shows up as a
                // non-positive count.
                int frameCount = (int)(frame.frameCounter - frameCounterLast_);
                // A repeated or backwards counter adds no sample and just re-bases on this frame.
                if (frameCount <= 0)
                {
                    /*
                        * this is the normal case: The device is sending data faster than we are 
                        * reading the frames via getNextFrame()...
                        * as a result we can not add new times to producerFrameTimes-collection.
                        * we need to wait until we received a new frame (with a newer frame counter value)
                        */
                    timeStampLast_ = frame.timeStamp;
                    frameCounterLast_ = frame.frameCounter;
                    return;
                }
                else if (frameCount < 10)
                {
                    //take an average from several frames in case the distance is more  than 1 frame
                    float average = ((frame.timeStamp - timeStampLast_) / 1e6f) / frameCount;
                    for (int i = 0; i < frameCount; i++)
                    {
                        producerFrameTimes_.Enqueue(average);
                    }
                    while (producerFrameTimes_.Count > frameTimeMaxCount_)
                    {
                        producerFrameTimes_.Dequeue();
                    }
                    // Uses the wall clock, not the frame's local timestamp as the received
                    // statistics do.
                    producerFrameTimesUpdated_ = DateTime.Now;
                }
                timeStampLast_ = frame.timeStamp;
                frameCounterLast_ = frame.frameCounter;
            }
        }

        public static bool mirrorData;

        public static bool rotate180Data;

        /// <summary>
        /// Holds device timestamps and counters, whose uint differences wrap cleanly across
        /// overflow.
        /// </summary>
        private uint timeStampLast_;
        private uint frameCounterLast_;
    }
}
