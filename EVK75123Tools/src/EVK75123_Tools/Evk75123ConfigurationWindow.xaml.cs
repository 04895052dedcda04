/*
 * Lets a user read and change device settings through the ILorvedorTofApi given to the
 * constructor, and shows periodic status and per-frame diagnostic metadata. Click, Enter-key and
 * combo handlers run on the UI thread and call the API or ZalrorelHelper synchronously, reporting
 * failures in message boxes and successes through signal. Most frame-table setters share one
 * sequence: copyActiveFrameTable, read the partner table's word, change a few bits, write it under
 * the returned number, then switchTable. The timer callback tick and the decode loop
 * queueRunFunction run on their own threads and reach controls only through
 * Dispatcher.BeginInvoke. Window_Loaded subscribes to the API's events and starts the timer and
 * decode thread; Window_Closing disposes the timer, aborts the thread and unsubscribes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalveTia;
using DrateNo;

namespace EVK75123_Tools {
    /// <summary>
    /// Interaktionslogik für EVK75123ConfigurationWindow.xaml
    /// </summary>
    public partial class Evk75123ConfigurationWindow : Window, NorneRex.WindowInterface {
        /// <summary>
        /// Configuration window for the EVK75123. Each Get button reads one device setting, and
        /// each Set button, Enter key or combo selection writes it back. A timer polls the
        /// temperature, calibration and error registers, and a background thread decodes frame
        /// metadata for display.
        /// </summary>
        private ILorvedorTofApi lorvedorTofApi_;
        /// <summary>
        /// Supplies the window placement in Window_Loaded and is returned unchanged by getExtras.
        /// This window only reads from it and never writes to it.
        /// </summary>
        private Extras extras_;

        /// <summary>
        /// Created in Window_Loaded and again each time periodic reading is resumed, and disposed
        /// on closing and on pause. Only the latest instance is referenced, so a pause disposes the
        /// timer that was created most recently.
        /// </summary>
        private System.Threading.Timer logTimer_;
        /// <summary>
        /// Filled by frameArrivedHandler and drained by the decode thread.
        /// </summary>
        private ConcurrentQueue<LorvedorFrame> queue_;
        /// <summary>
        /// Runs queueRunFunction. It is started once in Window_Loaded and ended only by the Abort
        /// in Window_Closing, because its loop has no exit condition of its own.
        /// </summary>
        private Thread thread_;

        /// <summary>
        /// Only stores the two references. Event subscriptions, the timer, the queue and the decode
        /// thread are all set up later in Window_Loaded, so queue_, thread_ and logTimer_ stay null
        /// until the window has loaded.
        /// </summary>
        public Evk75123ConfigurationWindow(ILorvedorTofApi jalveTia, Extras extras) {
            // InitializeComponent must run first because it assigns the XAML title, which the next
            // statement extends with the assembly version.
            InitializeComponent();
            // Version.ToString(3) gives major.minor.build, for example "1.2.3".
            Title = Title + " V"
                         + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            lorvedorTofApi_ = jalveTia;
            extras_ = extras;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            {
                try {
                    // Any failure while restoring the placement is swallowed, leaving the XAML
                    // size and position. Values come from extras_, with the saved settings passed
                    // as defaults.
                    WindowState = (WindowState)extras_.get<
                        int>(Extras.Key.WindowState, EVK75123_Tools.Properties.Settings.Default.evkWindowState);
                    // The five reads run in order. If one of them throws, the properties set
                    // before it keep their restored values and the rest keep their XAML values.
                    Left = extras_.get<double>(Extras.Key.WindowLeft, EVK75123_Tools.Properties.Settings.Default.evkPosX);
                    Top = extras_.get<double>(Extras.Key.WindowTop, EVK75123_Tools.Properties.Settings.Default.evkPosY);
                    Width = extras_.get<double>(Extras.Key.WindowWidth, EVK75123_Tools.Properties.Settings.Default.evkWidth);
                    Height = extras_.get<double>(Extras.Key.WindowHeight, EVK75123_Tools.Properties.Settings.Default.evkHeight);
                } catch {}
            }

            // Through these delegates the API holds a reference to this window until
            // Window_Closing removes them. Frames and connection changes reach the window only
            // from this point on.
            lorvedorTofApi_.frameArrived +=
                new LorvedorTofApiBase.FrameArrivedHandler(frameArrivedHandler);
            lorvedorTofApi_.connectionModeChangedEvent +=
                new LorvedorTofApiBase.ConnectionModeChangedEventHandler(
                    connectionModeChangedEvent);

            // Called once so the gain controls match the current connection. Its work is queued
            // with BeginInvoke, so it runs after this method returns and after the hide at its
            // end.
            connectionModeChangedEvent();

            // System.Threading.Timer calls tick on a thread-pool thread after 2 s and then every 5
            // s, and tick reaches the labels only through the Dispatcher. A tick that runs longer
            // than 5 s can overlap the next one.
            logTimer_ = new Timer(new TimerCallback(tick), null, 2000, 5000);
            // Created just before the consumer thread starts, so queueRunFunction finds it
            // non-null on its first TryDequeue.
            queue_ = new ConcurrentQueue<LorvedorFrame>();
            thread_ = new Thread(queueRunFunction);
            // The name only labels the thread, for example in a debugger's thread list.
            thread_.Name = "ZalrorelQueue";
            // IsBackground stays at its default of false, so this is a foreground thread. It keeps
            // running until the Abort in Window_Closing ends it.
            thread_.Start();

            // An empty string clears any status text the XAML holds and starts a fade with nothing
            // visible.
            signal("");
            // The gain controls start hidden; the queued check above runs later and may show them.
            lbGainMode.Visibility = Visibility.Hidden;
            bttnGetGainMode.Visibility = Visibility.Hidden;
            comboGainMode.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Order: stop polling, end the decode thread, detach from the API events, then save the
        /// placement.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Disposing stops further callbacks. A tick that is already running on a pool thread
            // may still finish and queue its label update.
            logTimer_.Dispose();

            // Abort raises ThreadAbortException inside queueRunFunction, and its outer catch
            // absorbs it, so the decode thread ends without an unhandled exception.
            thread_.Abort();

            // Removing a new delegate instance works because delegates compare equal on target and
            // method.
            lorvedorTofApi_.frameArrived -=
                new LorvedorTofApiBase.FrameArrivedHandler(frameArrivedHandler);
            lorvedorTofApi_.connectionModeChangedEvent -=
                new LorvedorTofApiBase.ConnectionModeChangedEventHandler(
                    connectionModeChangedEvent);
            // Runs while the window still has its final state and bounds, which are the values
            // saveGuiInputs reads.
            saveGuiInputs();
        }

        /// <summary>
        /// Called by the API for each frame. It only enqueues, so the raising thread is not held up
        /// by the decode.
        /// </summary>
        public void frameArrivedHandler(LorvedorFrame frame) {
            // Frames are dropped while ten are waiting, so the decoder never falls further behind
            // and memory stays bounded when decoding is slower than the frame rate.
            if (queue_.Count < 10) {
                // The queue has no bound of its own, so the count check above is the only limit. A
                // frame that is dropped is simply not enqueued, and nothing reports it.
                queue_.Enqueue(frame);
            }
        }

        /// <summary>
        /// Also called directly from Window_Loaded. The queued action reads sequentialNr when it
        /// runs on the UI thread, not at the moment the event was raised.
        /// </summary>
        private void connectionModeChangedEvent() {
            // BeginInvoke lets the API raise this event from any thread.
            Dispatcher.BeginInvoke(new Action(() => {
                // The gain controls are visible only while sequentialNr is strictly between 30000
                // and 30500; at either bound they are hidden.
                if (lorvedorTofApi_.sequentialNr > 30000 && lorvedorTofApi_.sequentialNr < 30500) {
                    lbGainMode.Visibility = Visibility.Visible;
                    bttnGetGainMode.Visibility = Visibility.Visible;
                    comboGainMode.Visibility = Visibility.Visible;
                } else {
                    lbGainMode.Visibility = Visibility.Hidden;
                    bttnGetGainMode.Visibility = Visibility.Hidden;
                    comboGainMode.Visibility = Visibility.Hidden;
                }
            }));
        }

        /// <summary>
        /// Runs on the "ZalrorelQueue" thread for the life of the window. Each pass polls the queue,
        /// decodes the diagnostic metadata of one frame into text columns (one column per channel)
        /// and posts the result to the UI thread. Only ThreadAbortException is caught, so any other
        /// exception in the decode leaves the loop.
        /// </summary>
        private void queueRunFunction() {
            // The try encloses the whole endless loop, so the ThreadAbortException raised from
            // Window_Closing leaves the loop and lands in the catch at the bottom.
            try {
                // The loop has no exit of its own, and each pass handles exactly one dequeued
                // frame.
                while (true) {
                    LorvedorFrame frame;
                    // Polls instead of blocking; an empty queue costs a 50 ms sleep per check.
                    while (!queue_.TryDequeue(out frame)) {
                        // The 50 ms sleep bounds how long a queued frame waits before decoding
                        // starts. A shorter sleep reacts faster but wakes the thread more often.
                        Thread.Sleep(50);
                    }

                    // Fresh builders per frame, so each frame's text replaces the previous one.
                    // sb2 needs 11 fixed rows plus 64 user rows, 75 in all.
                    StringBuilder[] sb1 = new StringBuilder[32];
                    // Set when any channel carries a diagnostics 1 block. It chooses between the
                    // decoded table and the "not present" line, and together with meta2Present it
                    // decides whether the panel is shown.
                    bool meta1Present = false;
                    StringBuilder[] sb2 = new StringBuilder[75];
                    // Collects the raw dumps of every channel, and these go after both decoded
                    // sections in the final text.
                    StringBuilder hexSb = new StringBuilder();
                    bool meta2Present = false;

                    // Each row gets its own builder, because each row grows by one padded column
                    // per channel and then ends with its label.
                    for (int i = 0; i < sb1.Length; i++) {
                        sb1[i] = new StringBuilder();
                    }

                    for (int i = 0; i < sb2.Length; i++) {
                        sb2[i] = new StringBuilder();
                    }

                    // metadata
                    for (int c = 0; c < frame.channels.Count; c++) {
                        // The channel index c also serves as the column number: the padding after
                        // each decoded block and the header of each raw dump both use it. An entry
                        // whose id matches none of the tests below adds nothing.
                        foreach (LorvedorMetadata lorvedorMd in frame.channels[c].metadata) {
                            // Copied to an array so BitConverter can index it by byte offset.
                            byte[] data = lorvedorMd.data.ToArray<byte>();

                            if (lorvedorMd.id == MetadataId.communication_diagnostics1) {
                                meta1Present = true;
                                // Only bits 4–11 of each 16-bit word are kept: the shift drops the
                                // low four bits and the byte cast drops anything above bit 11. For
                                // example, word 0x0AB0 gives 0xAB, and word 0x1230 gives 0x123,
                                // cut to 0x23. The payload must hold at least 94 bytes (47 words);
                                // a shorter one makes BitConverter throw.
                                byte[] decoded = new byte[47];
                                // Words are read at byte offsets 0, 2, and so on up to 92, one
                                // word per decoded byte.
                                for (int i = 0; i < 47; i++) {
                                    // BitConverter reads in the machine's byte order, which is
                                    // little-endian on x86 and x64, so the first byte of each pair
                                    // is the low byte of the word.
                                    decoded[i] = (byte)(BitConverter.ToUInt16(data, i * 2) >> 4);
                                }

                                // Two-byte fields are rebuilt high byte first; decoded 0x12 and
                                // 0x34 give 0x1234 = 4660.
                                sb1[0].Append((decoded[0] << 8) | decoded[1]);
                                // Single-byte fields print as plain decimal, from 0 to 255.
                                sb1[1].Append(decoded[2]);
                                sb1[2].Append((decoded[3] << 8) | decoded[4]);
                                // Bit-field rows print their sub-fields comma-separated, in the
                                // order the label row names them. Example: decoded[5] = 0x2B
                                // (binary 101011) prints "5, 3".
                                sb1[3].Append(((decoded[5] >> 3) & 0x7) + ", " + (decoded[5] & 0x7));
                                // Rows 4 to 7 are four single bytes in sequence, decoded[6] to
                                // decoded[9].
                                sb1[4].Append(decoded[6]);
                                sb1[5].Append(decoded[7]);
                                sb1[6].Append(decoded[8]);
                                sb1[7].Append(decoded[9]);
                                // Three sub-fields of decoded[10]: bit 6, bits 1–5 and bit 0; bit
                                // 7 is not shown. Example: 0x45 (binary 1000101) prints "1, 2, 1".
                                sb1[8].Append(((decoded[10] >> 6) & 0x1) + ", "
                                              + ((decoded[10] >> 1) & 0x1F) + ", "
                                              + (decoded[10] & 0x1));
                                // Bits 6, 5, 3 and 2 print as flags and bits 0–1 as a number; bits
                                // 4 and 7 are not shown. Example: 0x6E (binary 1101110) prints "1,
                                // 1, 1, 1, 2".
                                sb1[9].Append(((decoded[11] >> 6) & 0x1) + ", "
                                              + ((decoded[11] >> 5) & 0x1) + ", "
                                              + ((decoded[11] >> 3) & 0x1) + ", "
                                              + ((decoded[11] >> 2) & 0x1) + ", "
                                              + (decoded[11] & 0x3)
                                    );
                                // Bits 6–7, 4–5 and 0–2; bit 3 is not shown. Example: 0x9B (binary
                                // 10011011) prints "2, 1, 3".
                                sb1[10].Append(((decoded[12] >> 6) & 0x3) + ", "
                                               + ((decoded[12] >> 4) & 0x3) + ", "
                                               + (decoded[12] & 0x7));
                                // Rows 11 and 12 are two-byte fields from bytes 13–14 and 15–16,
                                // high byte first as in row 0.
                                sb1[11].Append((decoded[13] << 8) | decoded[14]);
                                sb1[12].Append((decoded[15] << 8) | decoded[16]);
                                // The third value takes the low four bits of decoded[17], shifts
                                // them up by three, and joins them with bits 6–7 of decoded[18].
                                // Example: decoded[17] = 0xB3 and decoded[18] = 0xC0 print "5, 1,
                                // 27", since (3 << 3) | 3 = 27.
                                sb1[13].Append(((decoded[17] >> 5) & 0x7) + ", "
                                               + ((decoded[17] >> 4) & 0x1) + ", "
                                               + (((decoded[17] & 0xF) << 3) | ((decoded[18] >> 6) & 0x3)));
                                // Uses the rest of decoded[18], bits 2–5 and bits 0–1, so bits 6–7
                                // appear only in the row above. Example: 0x36 prints "13, 2".
                                sb1[14].Append(((decoded[18] >> 2) & 0xF) + ", "
                                               + (decoded[18] & 0x3));
                                // Another two-byte field, from bytes 19 and 20, followed by four
                                // single bytes on rows 16 to 19.
                                sb1[15].Append((decoded[19] << 8) | decoded[20]);
                                sb1[16].Append(decoded[21]);
                                sb1[17].Append(decoded[22]);
                                sb1[18].Append(decoded[23]);
                                sb1[19].Append(decoded[24]);
                                // Bits 4–6, 1–3 and 0; bit 7 is not shown. Example: 0x5B (binary
                                // 1011011) prints "5, 5, 1".
                                sb1[20].Append(((decoded[25] >> 4) & 0x7) + ", "
                                               + ((decoded[25] >> 1) & 0x7) + ", "
                                               + (decoded[25] & 0x1));
                                // Bits 7, 6 and 4 print as flags and bits 0–3 as a number; bit 5
                                // is not shown. Example: 0xD9 (binary 11011001) prints "1, 1, 1,
                                // 9".
                                sb1[21].Append(((decoded[26] >> 7) & 0x1) + ", "
                                               + ((decoded[26] >> 6) & 0x1) + ", "
                                               + ((decoded[26] >> 4) & 0x1) + ", "
                                               + (decoded[26] & 0xF));
                                // Rows 22 to 31 are ten two-byte fields taken in pairs from
                                // decoded[27] to decoded[46], which uses all 47 decoded bytes.
                                sb1[22].Append((decoded[27] << 8) | decoded[28]);
                                sb1[23].Append((decoded[29] << 8) | decoded[30]);
                                sb1[24].Append((decoded[31] << 8) | decoded[32]);
                                sb1[25].Append((decoded[33] << 8) | decoded[34]);
                                sb1[26].Append((decoded[35] << 8) | decoded[36]);
                                sb1[27].Append((decoded[37] << 8) | decoded[38]);
                                sb1[28].Append((decoded[39] << 8) | decoded[40]);
                                sb1[29].Append((decoded[41] << 8) | decoded[42]);
                                sb1[30].Append((decoded[43] << 8) | decoded[44]);
                                sb1[31].Append((decoded[45] << 8) | decoded[46]);
                                // Pads every row, not only the rows written here, so that channel
                                // c ends at column (c+1)*15. For example, "1234" from channel 0
                                // gets 11 spaces. A channel without this block adds no padding, so
                                // a later channel's values move left into its column. Each value
                                // must fit in 15 characters; a row already longer makes the count
                                // negative and Append throws ArgumentOutOfRangeException.
                                for (int i = 0; i < sb1.Length; i++) {
                                    sb1[i].Append(' ', (c + 1) * 15 - sb1[i].Length);
                                }
                            }

                            // Handled like diagnostics 1 but with its own flag and rows. A channel
                            // can carry both blocks, and each block fills its own set of builders.
                            if (lorvedorMd.id == MetadataId.communication_diagnostics2) {
                                meta2Present = true;
                                // Words 0 to 19 (bytes 0–39) go through the same
                                // shift-and-truncate step as in diagnostics 1.
                                byte[] decoded = new byte[20];
                                for (int i = 0; i < 20; i++) {
                                    decoded[i] = (byte)(BitConverter.ToUInt16(data, i * 2) >> 4);
                                }

                                // Words 20 to 83 are taken whole, without the shift, so a
                                // diagnostics 2 payload needs at least 168 bytes (84 words).
                                UInt16[] user = new UInt16[64];
                                // Word i sits at byte offset 2 × i, so this loop reads bytes 40 to
                                // 167, and user[0] is word 20.
                                for (int i = 20; i < 20 + 64; i++) {
                                    user[i - 20] = BitConverter.ToUInt16(data, i * 2);
                                }
                                // Two shifted bytes, high byte first, as in diagnostics 1.
                                sb2[0].Append((decoded[0] << 8) | decoded[1]);
                                // Three bytes form a 21-bit count: the low 5 bits of the first
                                // byte, then two full bytes. Example: 0x01, 0x02, 0x03 give
                                // 0x010203 = 66051.
                                sb2[1].Append(((decoded[2] & 0x1F) << 16) | (decoded[3] << 8) | decoded[4]);
                                // The same 21-bit layout, taken from bytes 5–7, gives the second
                                // count.
                                sb2[2].Append(((decoded[5] & 0x1F) << 16) | (decoded[6] << 8) | decoded[7]);
                                // Two 12-bit test pixels share three bytes. Because >> binds
                                // tighter than |, this is (d8 << 4) | ((d9 & 0xF0) >> 4). Example:
                                // d8 = 0xAB, d9 = 0xC5, d10 = 0x67 give 0xABC = 2748 on this row
                                // and 0x567 = 1383 on the next.
                                sb2[3].Append(((decoded[8] << 4) | (decoded[9] & 0xF0) >> 4));
                                // The second pixel of a pair: the low nibble of the middle byte
                                // forms the top four bits, followed by the whole third byte.
                                sb2[4].Append(((decoded[9] & 0x0F) << 8) | decoded[10]);
                                // The pattern repeats for three more pairs at bytes 11–13, 14–16
                                // and 17–19. This fills rows 5 to 10 and uses all 20 decoded
                                // bytes.
                                sb2[5].Append(((decoded[11] << 4) | (decoded[12] & 0xF0) >> 4));
                                sb2[6].Append(((decoded[12] & 0x0F) << 8) | decoded[13]);
                                sb2[7].Append(((decoded[14] << 4) | (decoded[15] & 0xF0) >> 4));
                                sb2[8].Append(((decoded[15] & 0x0F) << 8) | decoded[16]);
                                sb2[9].Append(((decoded[17] << 4) | (decoded[18] & 0xF0) >> 4));
                                sb2[10].Append(((decoded[18] & 0x0F) << 8) | decoded[19]);

                                // User words print unshifted as decimal, from 0 to 65535, so they
                                // take at most five characters of the 15-character column.
                                for (int i = 0; i < 64; i++) {
                                    sb2[11 + i].Append(user[i]);
                                }
                                // Pads all 75 rows so the next channel's column starts at
                                // (c+1)*15, as for block 1.
                                for (int i = 0; i < sb2.Length; i++) {
                                    sb2[i].Append(' ', (c + 1) * 15 - sb2[i].Length);
                                }
                            }

                            if (lorvedorMd.id == MetadataId.communication_diagnostics_end_cycles || lorvedorMd.id == MetadataId.communication_diagnostics_independent) {
                                // These two block ids are not decoded; they are dumped as raw
                                // words under a header naming the id and the channel.
                                hexSb.Append(Environment.NewLine + lorvedorMd.id.ToString() + " ch" + c + ":" + Environment.NewLine);

                                // Stops at Length - 1, so a trailing odd byte is skipped. Words
                                // are printed unshifted in at least three lowercase hex digits, so
                                // 0x0ab0 prints as "ab0".
                                for (int i = 0; i < data.Length - 1; i = i + 2) {
                                    // "x3" sets a minimum of three digits. A word above 0xfff
                                    // prints with four digits, for example 0x1abc as "1abc".
                                    hexSb.Append(BitConverter.ToUInt16(data, i).ToString("x3") + " ");
                                }
                                // The dump ends with a line break, and the next header begins with
                                // another, so consecutive dumps are separated by a blank line.
                                hexSb.Append(Environment.NewLine);
                            }

                        }
                    }

                    // Labels are appended after all channel columns, so each row reads values
                    // first and name last. Index i here must name the same field that index i
                    // holds in the decode above.
                    sb1[0].Append("diagnostics");
                    sb1[1].Append("magic_number");
                    sb1[2].Append("frame_number");
                    sb1[3].Append("phase_number, read_out_number");
                    sb1[4].Append("test_row_y1");
                    sb1[5].Append("test_row_x1");
                    sb1[6].Append("test_row_y2");
                    sb1[7].Append("test_row_x2");
                    sb1[8].Append("en_prog_delay, prog_delay, frame_table");
                    sb1[9].Append("tx_en_test_adc, tx_en_test_row, tx_2nd_metadata_on, tx_1st_metadata_on, reserved");
                    sb1[10].Append("tx_flip_mirror, tx_quiet_define, tx_phase_count");
                    sb1[11].Append("tx_frame_idle_0");
                    sb1[12].Append("tx_frame_idle_1");
                    sb1[13].Append("tx_mod_duty_cycle, tx_pll1_low_freq, tx_pll1_mode");
                    sb1[14].Append("tx_ism_mode, tx_trigger_mode");
                    sb1[15].Append("tx_frame_count");
                    sb1[16].Append("tx_y_start");
                    sb1[17].Append("tx_x_start");
                    sb1[18].Append("tx_roi_y_size");
                    sb1[19].Append("tx_roi_x_size");
                    sb1[20].Append("tx_py_nb_read, tx_py_output_mode, tx_py_dmix_static_on");
                    sb1[21].Append("tx_py_dmix_disable, tx_py_cp_quiet, tx_py_led_enable, tx_py_phase_shift");
                    sb1[22].Append("tx_py_tint_0");
                    sb1[23].Append("tx_py_tint_1");
                    sb1[24].Append("tx_py_tpreheat");
                    sb1[25].Append("tx_py_tpremix");
                    sb1[26].Append("tx_py_tpidle");
                    sb1[27].Append("tx_py_tsetup");
                    // The last four rows are labelled user0 to user3 and hold the two-byte fields
                    // from decoded[39] to decoded[46].
                    sb1[28].Append("user0");
                    sb1[29].Append("user1");
                    sb1[30].Append("user2");
                    sb1[31].Append("user3");

                    // metadata
                    sb2[0].Append("btx_diagnostics");
                    // These two rows hold the 21-bit counts from bytes 2–4 and 5–7.
                    sb2[1].Append("nr_pixels_above");
                    sb2[2].Append("nr_pixels_below");
                    // The four test_pixel_1 rows take the first two 12-bit pairs (bytes 8–13), and
                    // the four test_pixel_2 rows take the last two (bytes 14–19).
                    sb2[3].Append("test_pixel_1ch0");
                    sb2[4].Append("test_pixel_1ch1");
                    sb2[5].Append("test_pixel_1ch2");
                    sb2[6].Append("test_pixel_1ch3");
                    sb2[7].Append("test_pixel_2ch0");
                    sb2[8].Append("test_pixel_2ch1");
                    sb2[9].Append("test_pixel_2ch2");
                    sb2[10].Append("test_pixel_2ch3");
                    // Rows 11 to 74 name the 64 user words taken above.
                    for (int i = 0; i < 64; i++) {
                        // The names run from delay_line_pixel0 to delay_line_pixel63, matching
                        // user[0] to user[63].
                        sb2[11 + i].Append("delay_line_pixel" + i);
                    }

                    // The sections come in this order: block 1, block 2, then the raw dumps. An
                    // absent block is replaced by a single "not present" line, so the text always
                    // has at least two lines.
                    StringBuilder metadataText = new StringBuilder();
                    if (meta1Present) {
                        metadataText.Append("Metadata 1:" + Environment.NewLine);
                        for (int i = 0; i < sb1.Length; i++) {
                            // Each row holds one padded column per channel, followed by its label.
                            metadataText.Append(sb1[i].ToString() + Environment.NewLine);
                        }
                    } else {
                        metadataText.Append("Metadata 1 not present" + Environment.NewLine);
                    }
                    if (meta2Present) {
                        // The leading line break separates the two tables. The "not present" line
                        // for block 2 has no such break before it.
                        metadataText.Append(Environment.NewLine + "Metadata 2:" + Environment.NewLine);
                        for (int i = 0; i < sb2.Length; i++) {
                            metadataText.Append(sb2[i].ToString() + Environment.NewLine);
                        }
                    } else {
                        metadataText.Append("Metadata 2 not present" + Environment.NewLine);
                    }
                    // The raw dumps are added whether or not a decoded block was found.
                    metadataText.Append(hexSb.ToString());

                    // The text is built off the UI thread and only the finished string is handed
                    // over. The hex dump alone does not make the panel visible; it appears only
                    // when block 1 or 2 was present.
                    Dispatcher.BeginInvoke(new Action(() => {
                        // The non-short-circuit | gives the same result as || here, because both
                        // operands are plain bools. When neither block is present, tbMetadata
                        // keeps the text of the last frame that had one, while the panel and the
                        // copy button are hidden.
                        if (meta1Present | meta2Present) {
                            tbMetadata.Text = metadataText.ToString();
                            bttnCopyMetadata.Visibility = Visibility.Visible;
                            svMetadata.Visibility = Visibility.Visible;
                        } else {
                            bttnCopyMetadata.Visibility = Visibility.Hidden;
                            svMetadata.Visibility = Visibility.Hidden;
                        }
                    }));
                }
            }
            catch (ThreadAbortException) { }
        }

        /// <summary>
        /// Copies the metadata text exactly as shown. The button is visible only while the metadata
        /// panel is visible.
        /// </summary>
        private void bttnCopyMetadata_Click(object sender, RoutedEventArgs e) {
            // copy = true keeps the text on the clipboard after the application exits.
            Clipboard.SetDataObject(tbMetadata.Text, true);
        }

        /// <summary>
        /// Has no effect in this window, and the program mode passed in is ignored.
        /// </summary>
        public void setProgramMode(ProgramMode programMode) {
        }

        /// <summary>
        /// Returns the same Extras instance that was passed to the constructor.
        /// </summary>
        public Extras getExtras() {
            return extras_;
        }

        /// <summary>
        /// Writes the placement only to user settings; Window_Loaded passes these as defaults when
        /// reading extras_.
        /// </summary>
        private void saveGuiInputs() {
            // Stored as int, the type that Window_Loaded reads back and casts to WindowState.
            EVK75123_Tools.Properties.Settings.Default.evkWindowState = (int)WindowState;
            EVK75123_Tools.Properties.Settings.Default.evkPosX = Left;
            EVK75123_Tools.Properties.Settings.Default.evkPosY = Top;
            EVK75123_Tools.Properties.Settings.Default.evkWidth = Width;
            EVK75123_Tools.Properties.Settings.Default.evkHeight = Height;
            // Save writes the user-scoped settings, so the next Window_Loaded can fall back on
            // them.
            EVK75123_Tools.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Runs on the timer thread: ten register reads, then one queued UI update. When
        /// disconnected it resets every status label to grey "N.a." and reads nothing.
        /// </summary>
        private void tick(object state) {
            // Declared before the branch so the lambda queued below can capture the values filled
            // in by the reads.
            LorvedorRegister regMainboardTemp;
            LorvedorRegister regLedboardTemp;
            LorvedorRegister regBaseboardTemp;
            LorvedorRegister regProcessorStatus;
            LorvedorRegister regImgProcConfig;
            LorvedorRegister regCalibStatus;
            LorvedorRegister regImageDataFormat;
            LorvedorRegister regCalibStatus2;
            LorvedorRegister regStatus;
            LorvedorRegister regStatus2;

            // Checked once per tick. If the connection drops during the reads, each read that
            // fails shows its status text instead of "N.a.".
            if (!lorvedorTofApi_.isConnected) {
                Dispatcher.BeginInvoke(new Action(() => {
                    // The chained assignments give all four temperature labels the same text,
                    // opacity and colour.
                    lbTempSensor.Content = lbTempTofCc.Content = lbTempIllumination.Content = lbTempProcessor.Content = "N.a.";
                    lbTempSensor.Opacity = lbTempTofCc.Opacity = lbTempIllumination.Opacity = lbTempProcessor.Opacity = 0.3;
                    lbTempSensor.Foreground = lbTempTofCc.Foreground = lbTempIllumination.Foreground = lbTempProcessor.Foreground = Brushes.Black;
                    // The calibration and error labels keep their text, and only their colour and
                    // opacity are reset.
                    lbCalibFppn.Foreground = lbCalibLens.Foreground = lbCalibWiggling.Foreground = Brushes.Black;
                    lbCalibFppn.Opacity = lbCalibLens.Opacity = lbCalibWiggling.Opacity = 0.3;
                    lbErrorIllumination.Foreground = lbErrorTofcc.Foreground = lbErrorSerdes.Foreground = lbErrorCapture.Foreground = lbErrorTemp.Foreground = Brushes.Black;
                    lbErrorIllumination.Opacity = lbErrorTofcc.Opacity = lbErrorSerdes.Opacity = lbErrorCapture.Opacity = lbErrorTemp.Opacity = 0.3;
                }));
                return;
            }

            // The ten reads run one after another on the timer thread, so the device traffic of a
            // tick does not block the UI thread.
            Status statusMainboardTemp = lorvedorTofApi_.readRegister("MainBoardTemp", out regMainboardTemp);
            Status statusLedboardTemp = lorvedorTofApi_.readRegister("LedBoardTemp", out regLedboardTemp);
            Status statusBaseboardTemp = lorvedorTofApi_.readRegister("BaseBoardTemp", out regBaseboardTemp);
            Status statusProcessorStatus = lorvedorTofApi_.readRegister("ProcessorStatus", out regProcessorStatus);
            Status statusCalibStatus = lorvedorTofApi_.readRegister("CalibStatus", out regCalibStatus);
            Status statusCalibStatus2 = lorvedorTofApi_.readRegister("CalibStatus2", out regCalibStatus2);
            Status statusProcConfig = lorvedorTofApi_.readRegister("ImgProcConfig", out regImgProcConfig);
            Status statusImageDataFormat = lorvedorTofApi_.readRegister("ImageDataFormat", out regImageDataFormat);
            lorvedorTofApi_.readRegister("Status", out regStatus);
            Status statusStatus2 = lorvedorTofApi_.readRegister("Status2", out regStatus2);

            // A single queued action updates every label, so all results of a tick appear
            // together.
            Dispatcher.BeginInvoke(new Action(() => {
                if (statusMainboardTemp == Status.Ok) {
                    // Exactly -0.01 is treated as no reading; any other value is shown in both
                    // units.
                    if (regMainboardTemp.value == -0.01) {
                        lbTempSensor.Content = "N.a.";
                        lbTempSensor.Opacity = 0.3;
                        lbTempSensor.Foreground = Brushes.Black;
                    } else {
                        // °F = 1.8 × °C + 32, so 80.0 °C shows "80.0°C  (176.0°F)". Values of 80
                        // °C and above turn red.
                        lbTempSensor.Content = regMainboardTemp.value.ToString("F1") + "°C  (" + (1.8 * regMainboardTemp.value + 32).ToString("F1") + "°F)";
                        lbTempSensor.Opacity = 1;
                        if (regMainboardTemp.value >= 80) {
                            lbTempSensor.Foreground = Brushes.Red;
                        } else
                            lbTempSensor.Foreground = Brushes.Black;
                    }
                } else {
                    // When a read fails, the label shows the Status value itself, dimmed.
                    lbTempSensor.Content = statusMainboardTemp;
                    lbTempSensor.Opacity = 0.3;
                    lbTempSensor.Foreground = Brushes.Black;
                }
                // LedBoardTemp feeds lbTempIllumination under the same rules as the mainboard
                // reading.
                if (statusLedboardTemp == Status.Ok) {
                    if (regLedboardTemp.value == -0.01) {
                        lbTempIllumination.Content = "N.a.";
                        lbTempIllumination.Opacity = 0.3;
                        lbTempIllumination.Foreground = Brushes.Black;
                    } else {
                        lbTempIllumination.Content = regLedboardTemp.value.ToString("F1") + "°C  (" + (1.8 * regLedboardTemp.value + 32).ToString("F1") + "°F)";
                        lbTempIllumination.Opacity = 1;
                        if (regLedboardTemp.value >= 80) {
                            lbTempIllumination.Foreground = Brushes.Red;
                        } else
                            lbTempIllumination.Foreground = Brushes.Black;
                    }
                } else {
                    lbTempIllumination.Content = statusLedboardTemp;
                    lbTempIllumination.Opacity = 0.3;
                    lbTempIllumination.Foreground = Brushes.Black;
                }
                // BaseBoardTemp feeds lbTempTofCc under the same rules.
                if (statusBaseboardTemp == Status.Ok) {
                    if (regBaseboardTemp.value == -0.01) {
                        lbTempTofCc.Content = "N.a.";
                        lbTempTofCc.Opacity = 0.3;
                        lbTempTofCc.Foreground = Brushes.Black;
                    } else {
                        lbTempTofCc.Content = regBaseboardTemp.value.ToString("F1") + "°C  (" + (1.8 * regBaseboardTemp.value + 32).ToString("F1") + "°F)";
                        lbTempTofCc.Opacity = 1;
                        if (regBaseboardTemp.value >= 80) {
                            lbTempTofCc.Foreground = Brushes.Red;
                        } else
                            lbTempTofCc.Foreground = Brushes.Black;
                    }
                } else {
                    lbTempTofCc.Content = statusBaseboardTemp;
                    lbTempTofCc.Opacity = 0.3;
                    lbTempTofCc.Foreground = Brushes.Black;
                }
                // The processor temperature comes from a named field of ProcessorStatus rather
                // than from a whole register value.
                if (statusProcessorStatus == Status.Ok) {
                    // UInt16.MaxValue >> 8 is 255; a processor temperature field of 255 is treated
                    // as no reading.
                    if (regProcessorStatus["Temperature [°C]"] == UInt16.MaxValue >> 8) {
                        lbTempProcessor.Content = "N.a.";
                        lbTempProcessor.Opacity = 0.3;
                        lbTempProcessor.Foreground = Brushes.Black;
                    } else {
                        // The field is formatted and checked against the threshold like the three
                        // board temperatures: one decimal, the Fahrenheit conversion, and red from
                        // 80 °C upward.
                        lbTempProcessor.Content = regProcessorStatus["Temperature [°C]"].ToString("F1") + "°C  (" + (1.8 * regProcessorStatus["Temperature [°C]"] + 32).ToString("F1") + "°F)";
                        lbTempProcessor.Opacity = 1;
                        if (regProcessorStatus["Temperature [°C]"] >= 80) {
                            lbTempProcessor.Foreground = Brushes.Red;
                        } else
                            lbTempProcessor.Foreground = Brushes.Black;
                    }
                } else {
                    lbTempProcessor.Content = statusProcessorStatus;
                    lbTempProcessor.Opacity = 0.3;
                    lbTempProcessor.Foreground = Brushes.Black;
                }
                // The calibration labels need all four reads (CalibStatus, CalibStatus2,
                // ImgProcConfig, ImageDataFormat) to succeed; otherwise all three go grey. Each
                // label is grey when its gating condition is off, red when its status bit is set,
                // and green otherwise.
                if (statusCalibStatus == Status.Ok) {
                    // These are nested checks, so any failed read drops to one of the identical
                    // else branches below.
                    if (statusCalibStatus2 == Status.Ok) {
                        if (statusProcConfig == Status.Ok) {
                            if (statusImageDataFormat == Status.Ok) {
                                // FPPN is rated only while ImgProcConfig bit 7 is set; CalibStatus
                                // bit 12 then turns it red.
                                if ((regImgProcConfig.rawValue & (1 << 7)) != 0) {
                                    if ((regCalibStatus.rawValue & (1 << 12)) != 0) {
                                        lbCalibFppn.Foreground = Brushes.Red;
                                        lbCalibFppn.Opacity = 1;
                                    } else {
                                        lbCalibFppn.Foreground = Brushes.LimeGreen;
                                        lbCalibFppn.Opacity = 1;
                                    }
                                } else {
                                    lbCalibFppn.Foreground = Brushes.Black;
                                    lbCalibFppn.Opacity = 0.3;
                                }

                                // The format code sits in bits 3–10 of ImageDataFormat; for
                                // example, raw 0x28 gives 5. Lens is rated only for XYZ, XYZAmp,
                                // DistXYZ and XAmp, and CalibStatus bit 14 turns it red.
                                UInt64 value = regImageDataFormat.rawValue >> 3;
                                // The mask keeps only the 8-bit code, so bits above bit 10 of the
                                // raw word do not affect the comparison.
                                value &= 0xFF;
                                // Each enum member is cast to int and compared with the UInt64
                                // code.
                                if (value == (int)LorvedorDataFormat.XYZ
                                    || value == (int)LorvedorDataFormat.XYZAmp
                                    || value == (int)LorvedorDataFormat.DistXYZ
                                    || value == (int)LorvedorDataFormat.XAmp
                                   ) {
                                    if ((regCalibStatus.rawValue & (1 << 14)) != 0) {
                                        lbCalibLens.Foreground = Brushes.Red;
                                        lbCalibLens.Opacity = 1;
                                    } else {
                                        lbCalibLens.Foreground = Brushes.LimeGreen;
                                        lbCalibLens.Opacity = 1;
                                    }
                                } else {
                                    lbCalibLens.Foreground = Brushes.Black;
                                    lbCalibLens.Opacity = 0.3;
                                }

                                // Wiggling is rated only while ImgProcConfig bit 6 is set;
                                // CalibStatus2 bit 0 then turns it red.
                                if ((regImgProcConfig.rawValue & (1 << 6)) != 0) {
                                    if ((regCalibStatus2.rawValue & (1 << 0)) != 0) {
                                        lbCalibWiggling.Foreground = Brushes.Red;
                                        lbCalibWiggling.Opacity = 1;
                                    } else {
                                        lbCalibWiggling.Foreground = Brushes.LimeGreen;
                                        lbCalibWiggling.Opacity = 1;
                                    }
                                } else {
                                    lbCalibWiggling.Foreground = Brushes.Black;
                                    lbCalibWiggling.Opacity = 0.3;
                                }
                            } else {
                                // This branch and the three below it are identical: all three
                                // calibration labels turn grey.
                                lbCalibFppn.Foreground = lbCalibLens.Foreground = lbCalibWiggling.Foreground = Brushes.Black;
                                lbCalibFppn.Opacity = lbCalibLens.Opacity = lbCalibWiggling.Opacity = 0.3;
                            }
                        } else {
                            lbCalibFppn.Foreground = lbCalibLens.Foreground = lbCalibWiggling.Foreground = Brushes.Black;
                            lbCalibFppn.Opacity = lbCalibLens.Opacity = lbCalibWiggling.Opacity = 0.3;
                        }
                    } else {
                        lbCalibFppn.Foreground = lbCalibLens.Foreground = lbCalibWiggling.Foreground = Brushes.Black;
                        lbCalibFppn.Opacity = lbCalibLens.Opacity = lbCalibWiggling.Opacity = 0.3;
                    }
                } else {
                    lbCalibFppn.Foreground = lbCalibLens.Foreground = lbCalibWiggling.Foreground = Brushes.Black;
                    lbCalibFppn.Opacity = lbCalibLens.Opacity = lbCalibWiggling.Opacity = 0.3;
                }

                // This block is gated on the CalibStatus and Status2 read results. Status bit 11
                // marks illumination and bit 15 TofCC. Status2 bit 0 marks SerDes and bit 1
                // capture. Any of Status bits 3, 4 or 14 (mask 0x4018) marks temperature.
                if (statusCalibStatus == Status.Ok) {
                    // The error labels have only two states: red at full opacity when the bit is
                    // set, and black at 0.3 otherwise. They have no green state like the
                    // calibration labels.
                    if (statusStatus2 == Status.Ok) {
                        if ((regStatus.rawValue & (1 << 11)) != 0) {
                            lbErrorIllumination.Foreground = Brushes.Red;
                            lbErrorIllumination.Opacity = 1;
                        } else {
                            lbErrorIllumination.Foreground = Brushes.Black;
                            lbErrorIllumination.Opacity = 0.3;
                        }
                        if ((regStatus.rawValue & (1 << 15)) != 0) {
                            lbErrorTofcc.Foreground = Brushes.Red;
                            lbErrorTofcc.Opacity = 1;
                        } else {
                            lbErrorTofcc.Foreground = Brushes.Black;
                            lbErrorTofcc.Opacity = 0.3;
                        }
                        if ((regStatus2.rawValue & (1 << 0)) != 0) {
                            lbErrorSerdes.Foreground = Brushes.Red;
                            lbErrorSerdes.Opacity = 1;
                        } else {
                            lbErrorSerdes.Foreground = Brushes.Black;
                            lbErrorSerdes.Opacity = 0.3;
                        }
                        if ((regStatus2.rawValue & (1 << 1)) != 0) {
                            lbErrorCapture.Foreground = Brushes.Red;
                            lbErrorCapture.Opacity = 1;
                        } else {
                            lbErrorCapture.Foreground = Brushes.Black;
                            lbErrorCapture.Opacity = 0.3;
                        }
                        // Example: a raw Status of 0x0010 (only bit 4) turns the temperature label
                        // red, while 0x0020 does not.
                        if ((regStatus.rawValue & ((1 << 3) | (1 << 4) | (1 << 14))) != 0) {
                            lbErrorTemp.Foreground = Brushes.Red;
                            lbErrorTemp.Opacity = 1;
                        } else {
                            lbErrorTemp.Foreground = Brushes.Black;
                            lbErrorTemp.Opacity = 0.3;
                        }
                    } else {
                        // A failed gate read greys all five error labels.
                        lbErrorIllumination.Foreground = lbErrorTofcc.Foreground = lbErrorSerdes.Foreground = lbErrorCapture.Foreground = lbErrorTemp.Foreground = Brushes.Black;
                        lbErrorIllumination.Opacity = lbErrorTofcc.Opacity = lbErrorSerdes.Opacity = lbErrorCapture.Opacity = lbErrorTemp.Opacity = 0.3;
                    }
                } else {
                    lbErrorIllumination.Foreground = lbErrorTofcc.Foreground = lbErrorSerdes.Foreground = lbErrorCapture.Foreground = lbErrorTemp.Foreground = Brushes.Black;
                    lbErrorIllumination.Opacity = lbErrorTofcc.Opacity = lbErrorSerdes.Opacity = lbErrorCapture.Opacity = lbErrorTemp.Opacity = 0.3;
                }
            }));
        }

        /// <summary>
        /// Every handler below sets the wait cursor and restores it in finally, so early returns
        /// restore it too. Each one checks the connection before touching the device.
        /// </summary>
        private void bttnGetIntegrationTime_Click(object sender, RoutedEventArgs e) {
            // Get handlers first clear their control, so a failed read leaves it blank instead of
            // showing an old value.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                tbIntegrationTime.Text = "";

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                UInt32[] integrationTimes;
                // The helper fills the array with the times it reports, and the scan below
                // compares neighbouring entries.
                Status status = ZalrorelHelper.getIntegrationTimes(lorvedorTofApi_, out integrationTimes);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " in getIntegrationTime", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                bool differ = false;
                // Shows one number when all times are equal and all of them space-separated
                // otherwise: "500 500" shows "500", "500 300" shows "500 300". The helper must
                // return at least one value for the [0] below.
                for (int i = 1; i < integrationTimes.Length; i++) {
                    // Comparing neighbours is enough, because if every adjacent pair matches,
                    // every value equals the first one.
                    if (integrationTimes[i - 1] != integrationTimes[i]) {
                        differ = true;
                        break;
                    }
                }

                if (differ) {
                    // Join prints each UInt32 in decimal, separated by single spaces.
                    tbIntegrationTime.Text = string.Join(" ", integrationTimes);
                } else {
                    tbIntegrationTime.Text = integrationTimes[0].ToString();
                }
                // Reached only after a successful read, because every failure path returns before
                // it.
                signal("Integration time read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// This handler does not clear the text box, so the user's entry stays in place on every
        /// failure.
        /// </summary>
        private void bttnSetIntegrationTime_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                UInt32 integrationTime;
                // Only a single unsigned number parses, so a multi-value readout from Get must be
                // replaced by one value before Set.
                if (!UInt32.TryParse(tbIntegrationTime.Text, out integrationTime)) {
                    MessageBox.Show("Please enter a valid integration time", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Accepts 0 to 600 µs inclusive.
                if (integrationTime > 600) {
                    MessageBox.Show("Please enter a valid integration time below 600µs", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The single parsed value is passed to the helper, and a non-OK status is shown
                // together with the call's name.
                Status status = ZalrorelHelper.setIntegrationTime(lorvedorTofApi_, integrationTime);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " in setIntegrationTime", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                signal("Integration time written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnGetContinuousMode_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                // Clearing the selection here raises SelectionChanged while the handler is still
                // attached. The handler returns at its null check, so nothing is written.
                comboContinuousMode.SelectedItem = null;

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                bool isContinuousMode;
                Status status = ZalrorelHelper.getContinuousMode(lorvedorTofApi_, out isContinuousMode);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " in getContinuousMode", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The handler is detached while the selection is set from the device, so showing a
                // read value does not write it straight back.
                comboContinuousMode.SelectionChanged -= comboContinuousMode_SelectionChanged;
                if (isContinuousMode) {
                    // Index 0 means continuous and index 1 means not continuous, the same mapping
                    // comboContinuousMode_SelectionChanged uses when it writes.
                    comboContinuousMode.SelectedIndex = 0;
                } else {
                    comboContinuousMode.SelectedIndex = 1;
                }
                comboContinuousMode.SelectionChanged += comboContinuousMode_SelectionChanged;
                signal("Continuous mode read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Runs for every selection change while the handler is attached, including a choice the
        /// user makes in the list.
        /// </summary>
        private void comboContinuousMode_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (comboContinuousMode.SelectedItem == null) {
                    return;
                }

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Clearing the selection raises SelectionChanged again; the null check at the
                    // top makes that nested call return at once.
                    comboContinuousMode.SelectedItem = null;
                    return;
                }

                // Index 0 writes true (continuous), and any other index writes false.
                Status status = ZalrorelHelper.setContinuousMode(lorvedorTofApi_, comboContinuousMode.SelectedIndex == 0);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " in setContinuousMode", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // A failed write clears the selection, so the combo does not show a value the
                    // device did not accept.
                    comboContinuousMode.SelectedItem = null;
                    return;
                }

                signal("Continuous mode written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnGetFrameRate_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                tbFrameRate.Text = "";

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                float frameRate;
                Status status = ZalrorelHelper.getFrameRate(lorvedorTofApi_, out frameRate);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " in getFrameRate", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // G4 keeps four significant digits, so 12.3456 fps shows "12.35".
                tbFrameRate.Text = frameRate.ToString("G4");
                signal("Frame rate read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnSetFrameRate_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                float frameRate;
                // Parsing uses the current culture and no range check follows, so any float that
                // parses is passed on.
                if (!Single.TryParse(tbFrameRate.Text, out frameRate)) {
                    MessageBox.Show("Please choose a valid frame rate", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status = ZalrorelHelper.setFrameRate(lorvedorTofApi_, frameRate);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " in setFrameRate", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                signal("Frame rate written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Reads Mode0, sets its SoftwareTrigger field and writes the word back. The device
        /// receives the trigger only through this write.
        /// </summary>
        private void bttnTrigger_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LorvedorRegister reg;
                // Mode0 is read first so that setting SoftwareTrigger keeps its other
                // fields.
                var status = lorvedorTofApi_.readRegister(LorvedorRegisterName.Mode0, out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                try {
                    // The field is set by name through the register's indexer. An exception there
                    // is only reported, and the write below still runs.
                    reg["SoftwareTrigger"] = 1;
                }
                catch (Exception ex) {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                status = lorvedorTofApi_.writeRegister(reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                signal("Trigger written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Runs each time the list opens, before the user picks, so the items reflect what the
        /// device reports at that moment.
        /// </summary>
        private void comboModulationFrequency_DropDownOpened(object sender, EventArgs e) {
            if (!lorvedorTofApi_.isConnected) {
                MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                comboModulationFrequency.IsDropDownOpen = false;
                return;
            }

            // Each returned entry carries modulationFrequency in Hz, which is converted below for
            // display.
            var possibilities = ZalrorelHelper.getAllPossibleModulationFrequencies(lorvedorTofApi_);

            if (possibilities == null) {
                return;
            }

            // The list is rebuilt from the device each time it opens, with the handler detached so
            // clearing Items writes nothing. A null list keeps the previous items.
            comboModulationFrequency.SelectionChanged -= comboModulationFrequency_SelectionChanged;

            object selectedBackup = comboModulationFrequency.SelectedItem;
            comboModulationFrequency.Items.Clear();
            comboModulationFrequency.SelectedItem = selectedBackup;
            foreach (var possibility in possibilities) {
                // Hz are shown in MHz with one decimal, so 20000000 shows as "20.0".
                comboModulationFrequency.Items.Add((possibility.modulationFrequency / 1000000.0).ToString("F1"));
            }

            // Reattached after the items are in place, so only a later choice by the user writes a
            // frequency.
            comboModulationFrequency.SelectionChanged += comboModulationFrequency_SelectionChanged;
        }

        private void bttnGetModulationFrequency_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                comboModulationFrequency.SelectedItem = null;

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                UInt32 modFreq;
                int rDiv, nDiv;
                // Besides the frequency in Hz, the helper returns two dividers as out values.
                var status = ZalrorelHelper.getModulationFrequency(lorvedorTofApi_, out modFreq, out rDiv, out nDiv);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " in getModulationFrequency", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                comboModulationFrequency.SelectionChanged -= comboModulationFrequency_SelectionChanged;
                // Until the list is reopened it holds only the value just read, selected at index
                // 0.
                comboModulationFrequency.Items.Clear();
                comboModulationFrequency.Items.Add((modFreq / 1000000.0).ToString("F1"));
                comboModulationFrequency.SelectedIndex = 0;
                comboModulationFrequency.SelectionChanged += comboModulationFrequency_SelectionChanged;
                // rDiv and nDiv are shown only in the tooltip.
                comboModulationFrequency.ToolTip = "rDiv=" + rDiv + ", nDiv=" + nDiv;

                signal("Modulation frequency read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void comboModulationFrequency_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                // The null check also stops the nested call that is raised when this handler
                // clears the selection after a failure.
                if (comboModulationFrequency.SelectedItem == null) {
                    return;
                }

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboModulationFrequency.SelectedItem = null;
                    return;
                }

                double modFreq;
                // SelectedItem is cast to string, which holds because every item added by this
                // window is a string.
                if (!Double.TryParse((string)comboModulationFrequency.SelectedItem, out modFreq)) {
                    MessageBox.Show("Please choose a valid modulation frequency", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboModulationFrequency.SelectedItem = null;
                    return;
                }

                int rDiv, nDiv;
                // The F1 text is turned back into Hz: "20.0" gives 20000000, and the cast
                // truncates toward zero. Formatting and parsing both use the current culture, so
                // the round trip matches.
                var status = ZalrorelHelper.setModulationFrequency(lorvedorTofApi_, (uint)(modFreq * 1000000), out rDiv, out nDiv);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " in setModulationFrequency", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboModulationFrequency.SelectedItem = null;
                    return;
                }

                // The tooltip shows the dividers returned for the frequency just set.
                comboModulationFrequency.ToolTip = "rDiv=" + rDiv + ", nDiv=" + nDiv;

                signal("Modulation frequency written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnGetIlluminationPower_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                tbIlluminationPower.Text = "";

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Requests a redraw of the cleared box before the register read runs.
                tbIlluminationPower.InvalidateVisual();

                LorvedorRegister reg;
                // IllPower is read by name, and reg.value is the register's value field rather
                // than its raw word.
                var status = lorvedorTofApi_.readRegister("IllPower", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The value is printed in its default format, without rounding.
                tbIlluminationPower.Text = reg.value.ToString();
                signal("Illumination power read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnSetIlluminationPower_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                double illuminationPower;
                // Parses with the current culture, and the range check below limits the result.
                if (!Double.TryParse(tbIlluminationPower.Text, out illuminationPower)) {
                    MessageBox.Show("Please choose a valid illumination power", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Accepts 0 to 100 inclusive.
                if (illuminationPower > 100 || illuminationPower < 0) {
                    MessageBox.Show("Value not within 0 and 100!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The value is passed by name as a one-element double array, the same form this
                // window uses for TimClock and MixhVoltage.
                var status = lorvedorTofApi_.writeRegister("IllPower", new[] { illuminationPower });
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing register", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                signal("Illumination power written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Shows TimClockCurrent as the only item; the detach below keeps that value from being
        /// written back to TimClock.
        /// </summary>
        private void bttnGetTimClock_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                comboTimClock.SelectedItem = null;

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LorvedorRegister reg;
                // This reads TimClockCurrent, while comboTimClock_SelectionChanged writes
                // TimClock.
                var status = lorvedorTofApi_.readRegister("TimClockCurrent", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                comboTimClock.SelectionChanged -= comboTimClock_SelectionChanged;
                comboTimClock.Items.Clear();
                // The value read is shown as text and need not be one of the six values the
                // drop-down offers.
                comboTimClock.Items.Add(reg.value.ToString());
                comboTimClock.SelectedIndex = 0;
                comboTimClock.SelectionChanged += comboTimClock_SelectionChanged;
                signal("Input frequency read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void comboTimClock_DropDownOpened(object sender, EventArgs e) {
            if (!lorvedorTofApi_.isConnected) {
                MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                comboTimClock.IsDropDownOpen = false;
                return;
            }

            comboTimClock.SelectionChanged -= comboTimClock_SelectionChanged;
            object selectedBackup = comboTimClock.SelectedItem;
            comboTimClock.Items.Clear();
            comboTimClock.SelectedItem = selectedBackup;
            // The offered input frequencies are multiples of 8 from 40 to 80 MHz, which the
            // mode-field formula in the selection handler requires.
            comboTimClock.Items.Add("40");
            comboTimClock.Items.Add("48");
            comboTimClock.Items.Add("56");
            comboTimClock.Items.Add("64");
            comboTimClock.Items.Add("72");
            comboTimClock.Items.Add("80");
            // Reattached last, so only a choice the user makes from the six items leads to a
            // write.
            comboTimClock.SelectionChanged += comboTimClock_SelectionChanged;
        }

        /// <summary>
        /// Each step depends on the one before it: the TimClock write, the table copy, the
        /// mode-field update in the returned table, and then switchTable.
        /// </summary>
        private void comboTimClock_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (comboTimClock.SelectedItem == null) {
                    return;
                }

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboTimClock.SelectedItem = null;
                    return;
                }

                double frequency;
                // The items are plain integers, so parsing succeeds for every entry the drop-down
                // adds.
                if (!Double.TryParse((string)comboTimClock.SelectedItem, out frequency)) {
                    MessageBox.Show("Please input a valid frequency", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboTimClock.SelectedItem = null;
                    return;
                }

                // TimClock is written before the frame table mode field. A null table number or a
                // failure below leaves TimClock changed and the mode field as it was.
                var status = lorvedorTofApi_.writeRegister("TimClock", new[] { frequency });
                if (status != Status.Ok) {
                    MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboTimClock.SelectedItem = null;
                    return;
                }

                // Returns the table number as a string, for example "1", which is placed into the
                // register name tN_mode. A null result returns without a message.
                string activeFrameTableNumber = ZalrorelHelper.copyActiveFrameTable(lorvedorTofApi_);

                if (activeFrameTableNumber == null) {
                    return;
                }

                LorvedorRegister reg;
                // For table "2" this reads t2_mode.
                status = lorvedorTofApi_.readRegister("t" + activeFrameTableNumber + "_mode", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Bits 9–11 of tN_mode take frequency / 8 - 3: 40 MHz gives 2, 64 gives 5 and 80
                // gives 7, all within the 3-bit field. Unlike the other table setters, this one
                // reads and writes the returned table itself, not its partner.
                reg.rawValue &= ~(7UL << 9);
                // For the offered values, 48 gives 3, 56 gives 4 and 72 gives 6. The int cast
                // drops any fraction before the shift.
                reg.rawValue |= (uint)((int)((frequency / 8) - 3) << 9);
                status = lorvedorTofApi_.writeRegister(reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // switchTable reports only success or failure, as a bool.
                if (!ZalrorelHelper.switchTable(lorvedorTofApi_)) {
                    MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                signal("Input frequency written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Shows the current MixhVoltage as the only item, with the handler detached so the value
        /// is not written back.
        /// </summary>
        private void bttnGetMixhVoltage_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                comboMixhVoltage.SelectedItem = null;

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LorvedorRegister reg;
                // MixhVoltage is read by name and shown by its value field.
                var status = lorvedorTofApi_.readRegister("MixhVoltage", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                comboMixhVoltage.SelectionChanged -= comboMixhVoltage_SelectionChanged;
                comboMixhVoltage.Items.Clear();
                comboMixhVoltage.Items.Add(reg.value.ToString());
                comboMixhVoltage.SelectedIndex = 0;
                comboMixhVoltage.SelectionChanged += comboMixhVoltage_SelectionChanged;
                signal("MIXH voltage read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Rebuilds the fixed voltage list each time it opens, with the selection handler detached
        /// so the rebuild writes nothing.
        /// </summary>
        private void comboMixhVoltage_DropDownOpened(object sender, EventArgs e) {
            if (!lorvedorTofApi_.isConnected) {
                MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                comboMixhVoltage.IsDropDownOpen = false;
                return;
            }

            comboMixhVoltage.SelectionChanged -= comboMixhVoltage_SelectionChanged;

            object selectedBackup = comboMixhVoltage.SelectedItem;
            comboMixhVoltage.Items.Clear();
            comboMixhVoltage.SelectedItem = selectedBackup;
            // Items go in ascending order, with 1.5 placed between the two runs of 0.2 steps. Each
            // item is the double's default string, so the selection handler parses it back with
            // Double.TryParse in the same culture.
            for (double i = 1.0; i <= 1.4; i = i + 0.2) {
                comboMixhVoltage.Items.Add(i.ToString());
            }
            comboMixhVoltage.Items.Add((1.5).ToString());
            for (double i = 1.6; i <= 2.2; i = i + 0.2) {
                comboMixhVoltage.Items.Add(i.ToString());
            }

            comboMixhVoltage.SelectionChanged += comboMixhVoltage_SelectionChanged;
        }

        /// <summary>
        /// Unlike the other writes in this window, this one needs CmdEnablePassword written first.
        /// </summary>
        private void comboMixhVoltage_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (comboMixhVoltage.SelectedItem == null) {
                    return;
                }

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboMixhVoltage.SelectedItem = null;
                    return;
                }

                // Holds the selected voltage.
                double frequency;
                if (!Double.TryParse((string)comboMixhVoltage.SelectedItem, out frequency)) {
                    MessageBox.Show("Please input a valid voltage", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboMixhVoltage.SelectedItem = null;
                    return;
                }

                // CmdEnablePassword is written before MixhVoltage; if that write fails, the
                // voltage is not written.
                var status = lorvedorTofApi_.writeRegister(LorvedorRegisterName.CmdEnablePassword, 0xEB27UL);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing CmdEnablePassword", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboMixhVoltage.SelectedItem = null;
                    return;
                }

                // Written only after CmdEnablePassword succeeded, as a one-element array like
                // IllPower.
                status = lorvedorTofApi_.writeRegister("MixhVoltage", new[] { frequency });
                if (status != Status.Ok) {
                    MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboMixhVoltage.SelectedItem = null;
                    return;
                }

                signal("MIXH voltage written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnGetFlipMirror_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                comboFlipMirror.SelectedItem = null;

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                // Get handlers read directly from the table that getFrameTableInd(…, true) names.
                // Only the setters go through copyActiveFrameTable and a partner table. A null
                // result returns without a message.
                string activeFrameTableNumberString = ZalrorelHelper.getFrameTableInd(lorvedorTofApi_, true);
                if (activeFrameTableNumberString == null) {
                    return;
                }

                LorvedorRegister reg;
                // For table "1" this reads t1_settings.
                status = lorvedorTofApi_.readRegister("t" + activeFrameTableNumberString + "_settings", out reg);

                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                comboFlipMirror.SelectionChanged -= comboFlipMirror_SelectionChanged;
                // Bits 6–7 of tN_settings become the combo index directly, so the XAML order None,
                // Mirror, Flip, Flip + mirror is the encoding 0–3.
                comboFlipMirror.SelectedIndex = (int)((reg.rawValue >> 6) & 3UL);
                comboFlipMirror.SelectionChanged += comboFlipMirror_SelectionChanged;
                signal("Flip/mirror read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Writes the flip/mirror choice through the frame-table sequence described below.
        /// </summary>
        private void comboFlipMirror_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (comboFlipMirror.SelectedItem == null) {
                    return;
                }

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboFlipMirror.SelectedItem = null;
                    return;
                }

                Status status;
                // Same sequence as the ROI and Metadata 2 setters. copyActiveFrameTable returns a
                // table number as a string, and null aborts. The word is read from the partner
                // table, only the target bits are replaced, and the result is written under the
                // returned number. switchTable comes last, and every failing step returns before
                // it.
                string activeFrameTableNumberString = ZalrorelHelper.copyActiveFrameTable(lorvedorTofApi_);
                if (activeFrameTableNumberString == null) {
                    comboFlipMirror.SelectedItem = null;
                    return;
                }
                // Computes 3 - n, mapping table 1 to 2 and table 2 to 1. Only those two numbers
                // give a valid partner, and a non-numeric string makes int.Parse throw.
                string otherFrameTableNumberString = (1 - (int.Parse(activeFrameTableNumberString) - 1) + 1).ToString();

                LorvedorRegister reg;
                // The partner's word supplies every bit except the two that are replaced below.
                status = lorvedorTofApi_.readRegister("t" + otherFrameTableNumberString + "_settings", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboFlipMirror.SelectedItem = null;
                    return;
                }

                LorvedorRegister modFreqC;
                // newLorvedorRegister creates a register object for a name without reading the
                // device. A null result means the name is not configured, as the message states.
                modFreqC = lorvedorTofApi_.newLorvedorRegister("t" + activeFrameTableNumberString + "_settings");
                if (modFreqC == null) {
                    MessageBox.Show("A register is not configured!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboFlipMirror.SelectedItem = null;
                    return;
                }

                // The whole raw value comes from the partner word, so only bits 6–7 differ from
                // it.
                modFreqC.rawValue = reg.rawValue & ~(3UL << 6);
                // The combo index 0–3 is the two-bit field value; for example, index 3 ("Flip +
                // mirror") becomes 3 << 6 = 0xC0. The XAML item order must match these codes.
                modFreqC.rawValue |= (uint)((comboFlipMirror.SelectedIndex << 6) & 0xC0);
                // The write goes to the returned table's register, not to the partner that was
                // read.
                status = lorvedorTofApi_.writeRegister(modFreqC);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboFlipMirror.SelectedItem = null;
                    return;
                }

                // switchTable runs only after the write succeeded. A false result clears the
                // selection without a message.
                if (!ZalrorelHelper.switchTable(lorvedorTofApi_)) {
                    comboFlipMirror.SelectedItem = null;
                    return;
                }

                signal("Flip/mirror written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnGetRoiStartX_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                tbRoiStartX.Text = "";

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                string activeFrameTableNumberString = ZalrorelHelper.getFrameTableInd(lorvedorTofApi_, true);
                if (activeFrameTableNumberString == null) {
                    return;
                }

                LorvedorRegister reg;
                // Reads the returned table directly, without making a copy.
                status = lorvedorTofApi_.readRegister("t" + activeFrameTableNumberString + "_roi_start", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The X start is stored in units of 16 pixels in bits 0–7, and the readout scales
                // it back, so 6 shows as 96.
                tbRoiStartX.Text = ((reg.rawValue & 0xFF) * 16).ToString();
                signal("ROI X start read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnSetRoiStartX_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                UInt16 roiStartX;
                if (!UInt16.TryParse(tbRoiStartX.Text, out roiStartX)) {
                    MessageBox.Show("Value not parsable!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The range is checked in pixels before scaling, so 0–320 becomes 0–20 in the
                // field.
                if (roiStartX < 0 || roiStartX > 320) {
                    MessageBox.Show("Value not within 0 and 320!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Integer division rounds down to a multiple of 16: 100 becomes 6 and reads back
                // as 96, and 320 becomes 20.
                roiStartX = (UInt16)(roiStartX / 16);

                string activeFrameTableNumberString = ZalrorelHelper.copyActiveFrameTable(lorvedorTofApi_);
                if (activeFrameTableNumberString == null) {
                    return;
                }
                // For "1" this gives "2", and for "2" it gives "1".
                string otherFrameTableNumberString = (1 - (int.Parse(activeFrameTableNumberString) - 1) + 1).ToString();

                LorvedorRegister reg;
                status = lorvedorTofApi_.readRegister("t" + otherFrameTableNumberString + "_roi_start", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LorvedorRegister modFreqC;
                modFreqC = lorvedorTofApi_.newLorvedorRegister("t" + activeFrameTableNumberString + "_roi_start");
                if (modFreqC == null) {
                    MessageBox.Show("A register is not configured!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Only bits 0–7 change; the Y start in bits 8–15 and any higher bits come from the
                // partner word.
                modFreqC.rawValue = reg.rawValue & ~0xFFUL;
                // The scaled value is at most 20, so it fits the cleared 8-bit field.
                modFreqC.rawValue |= roiStartX;
                status = lorvedorTofApi_.writeRegister(modFreqC);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (!ZalrorelHelper.switchTable(lorvedorTofApi_)) {
                    return;
                }

                signal("ROI X start written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnGetRoiStartY_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                tbRoiStartY.Text = "";

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                string activeFrameTableNumberString = ZalrorelHelper.getFrameTableInd(lorvedorTofApi_, true);
                if (activeFrameTableNumberString == null) {
                    return;
                }

                LorvedorRegister reg;
                status = lorvedorTofApi_.readRegister("t" + activeFrameTableNumberString + "_roi_start", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The Y start is a plain row count in bits 8–15, with no scaling.
                tbRoiStartY.Text = ((reg.rawValue >> 8) & 0xFF).ToString();
                signal("ROI Y start read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnSetRoiStartY_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                UInt16 roiStartY;
                if (!UInt16.TryParse(tbRoiStartY.Text, out roiStartY)) {
                    MessageBox.Show("Value not parsable!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The Y start is stored unscaled, so the whole range from 0 to 240 is written as
                // given.
                if (roiStartY < 0 || roiStartY > 240) {
                    MessageBox.Show("Value not within 0 and 240!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string activeFrameTableNumberString = ZalrorelHelper.copyActiveFrameTable(lorvedorTofApi_);
                if (activeFrameTableNumberString == null) {
                    return;
                }
                string otherFrameTableNumberString = (1 - (int.Parse(activeFrameTableNumberString) - 1) + 1).ToString();

                LorvedorRegister reg;
                status = lorvedorTofApi_.readRegister("t" + otherFrameTableNumberString + "_roi_start", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LorvedorRegister modFreqC;
                modFreqC = lorvedorTofApi_.newLorvedorRegister("t" + activeFrameTableNumberString + "_roi_start");
                if (modFreqC == null) {
                    MessageBox.Show("A register is not configured!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Clears bits 8–15 and keeps the rest of the partner word, including its X start.
                modFreqC.rawValue = reg.rawValue & ~(0xFFUL << 8);
                // 240 << 8 = 61440 still fits a UInt16. Its low byte is zero, so the X start
                // survives the OR.
                modFreqC.rawValue |= (UInt16)(roiStartY << 8);
                status = lorvedorTofApi_.writeRegister(modFreqC);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (!ZalrorelHelper.switchTable(lorvedorTofApi_)) {
                    return;
                }

                signal("ROI Y start written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnGetRoiSizeX_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                tbRoiSizeX.Text = "";

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                string activeFrameTableNumberString = ZalrorelHelper.getFrameTableInd(lorvedorTofApi_, true);
                if (activeFrameTableNumberString == null) {
                    return;
                }

                LorvedorRegister reg;
                status = lorvedorTofApi_.readRegister("t" + activeFrameTableNumberString + "_roi_size", out reg);

                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The X size uses the same 16-pixel units in bits 0–7.
                tbRoiSizeX.Text = ((reg.rawValue & 0xFF) * 16).ToString();
                signal("ROI X size read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnSetRoiSizeX_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                UInt16 roiSizeX;
                if (!UInt16.TryParse(tbRoiSizeX.Text, out roiSizeX)) {
                    MessageBox.Show("Value not parsable!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Checked in pixels before the value is scaled.
                if (roiSizeX < 48 || roiSizeX > 320) {
                    MessageBox.Show("Value not within 48 and 320!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // 48–320 pixels become 3–20; for example, 50 becomes 3 and reads back as 48.
                roiSizeX = (UInt16)(roiSizeX / 16);

                string activeFrameTableNumberString = ZalrorelHelper.copyActiveFrameTable(lorvedorTofApi_);
                if (activeFrameTableNumberString == null) {
                    return;
                }
                string otherFrameTableNumberString = (1 - (int.Parse(activeFrameTableNumberString) - 1) + 1).ToString();

                LorvedorRegister reg;
                status = lorvedorTofApi_.readRegister("t" + otherFrameTableNumberString + "_roi_size", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LorvedorRegister modFreqC;
                modFreqC = lorvedorTofApi_.newLorvedorRegister("t" + activeFrameTableNumberString + "_roi_size");
                if (modFreqC == null) {
                    MessageBox.Show("A register is not configured!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Keeps bit 8 and above of the partner word, which hold the Y size that
                // bttnGetRoiSizeY_Click reads.
                modFreqC.rawValue = reg.rawValue & ~0xFFUL;
                modFreqC.rawValue |= roiSizeX;
                status = lorvedorTofApi_.writeRegister(modFreqC);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (!ZalrorelHelper.switchTable(lorvedorTofApi_)) {
                    return;
                }

                signal("ROI X size written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnGetRoiSizeY_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                tbRoiSizeY.Text = "";

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                string activeFrameTableNumberString = ZalrorelHelper.getFrameTableInd(lorvedorTofApi_, true);
                if (activeFrameTableNumberString == null) {
                    return;
                }

                LorvedorRegister reg;
                status = lorvedorTofApi_.readRegister("t" + activeFrameTableNumberString + "_roi_size", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Unscaled like the Y start, so bits 8–15 show as a plain count.
                tbRoiSizeY.Text = ((reg.rawValue >> 8) & 0xFF).ToString();
                signal("ROI Y size read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnSetRoiSizeY_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                UInt16 roiSizeY;
                if (!UInt16.TryParse(tbRoiSizeY.Text, out roiSizeY)) {
                    MessageBox.Show("Value not parsable!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Accepts 2 to 240 rows.
                if (roiSizeY < 2 || roiSizeY > 240) {
                    MessageBox.Show("Value not within 0 and 240!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string activeFrameTableNumberString = ZalrorelHelper.copyActiveFrameTable(lorvedorTofApi_);
                if (activeFrameTableNumberString == null) {
                    return;
                }
                string otherFrameTableNumberString = (1 - (int.Parse(activeFrameTableNumberString) - 1) + 1).ToString();

                LorvedorRegister reg;
                status = lorvedorTofApi_.readRegister("t" + otherFrameTableNumberString + "_roi_size", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LorvedorRegister modFreqC;
                modFreqC = lorvedorTofApi_.newLorvedorRegister("t" + activeFrameTableNumberString + "_roi_size");
                if (modFreqC == null) {
                    MessageBox.Show("A register is not configured!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                modFreqC.rawValue = reg.rawValue & ~(0xFFUL << 8);
                // The Y size is a plain count in bits 8–15, so bits 0–7 keep the partner's X size.
                modFreqC.rawValue |= (UInt16)(roiSizeY << 8);
                status = lorvedorTofApi_.writeRegister(modFreqC);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (!ZalrorelHelper.switchTable(lorvedorTofApi_)) {
                    return;
                }

                signal("ROI Y size written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnGetStatisticsLimitUpper_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                tbStatisticsLimitUpper.Text = "";

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                string activeFrameTableNumberString = ZalrorelHelper.getFrameTableInd(lorvedorTofApi_, true);
                if (activeFrameTableNumberString == null) {
                    return;
                }

                LorvedorRegister reg;
                status = lorvedorTofApi_.readRegister("t" + activeFrameTableNumberString + "_upper_limit", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The whole raw word is shown, with no masking or scaling.
                tbStatisticsLimitUpper.Text = (reg.rawValue).ToString();
                signal("Statistics upper limit read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnSetStatisticsLimitUpper_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                UInt16 statisticsLimitUpper;
                // UInt16.TryParse rejects negative values and values above 65535 before the check
                // against 4095.
                if (!UInt16.TryParse(tbStatisticsLimitUpper.Text, out statisticsLimitUpper)) {
                    MessageBox.Show("Value not parsable!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 0–4095 is the full 12-bit range.
                if (statisticsLimitUpper < 0 || statisticsLimitUpper > 4095) {
                    MessageBox.Show("Value not within 0 and 4095!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string activeFrameTableNumberString = ZalrorelHelper.copyActiveFrameTable(lorvedorTofApi_);
                if (activeFrameTableNumberString == null) {
                    return;
                }
                string otherFrameTableNumberString = (1 - (int.Parse(activeFrameTableNumberString) - 1) + 1).ToString();

                // The limit replaces the whole register word of the returned table, with no
                // read-modify-write.
                status = lorvedorTofApi_.writeRegister("t" + activeFrameTableNumberString + "_upper_limit", (UInt64)statisticsLimitUpper);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // switchTable follows the single write, and a false result returns without a
                // message.
                if (!ZalrorelHelper.switchTable(lorvedorTofApi_)) {
                    return;
                }

                signal("Statistics upper limit written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnGetStatisticsLimitLower_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                tbStatisticsLimitLower.Text = "";

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                string activeFrameTableNumberString = ZalrorelHelper.getFrameTableInd(lorvedorTofApi_, true);
                if (activeFrameTableNumberString == null) {
                    return;
                }

                LorvedorRegister reg;
                status = lorvedorTofApi_.readRegister("t" + activeFrameTableNumberString + "_lower_limit", out reg);

                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                tbStatisticsLimitLower.Text = (reg.rawValue).ToString();
                signal("Statistics lower limit read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnSetStatisticsLimitLower_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                UInt16 statisticsLimitLower;
                if (!UInt16.TryParse(tbStatisticsLimitLower.Text, out statisticsLimitLower)) {
                    MessageBox.Show("Value not parsable!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (statisticsLimitLower < 0 || statisticsLimitLower > 4095) {
                    MessageBox.Show("Value not within 0 and 4095!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string activeFrameTableNumberString = ZalrorelHelper.copyActiveFrameTable(lorvedorTofApi_);
                if (activeFrameTableNumberString == null) {
                    return;
                }
                string otherFrameTableNumberString = (1 - (int.Parse(activeFrameTableNumberString) - 1) + 1).ToString();

                // Written as a whole raw word to the returned table, like the upper limit.
                status = lorvedorTofApi_.writeRegister("t" + activeFrameTableNumberString + "_lower_limit", (UInt64)statisticsLimitLower);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (!ZalrorelHelper.switchTable(lorvedorTofApi_)) {
                    return;
                }

                signal("Statistics lower limit written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Enter runs the matching Set handler. A null sender and null args work because the Set
        /// handlers use neither.
        /// </summary>
        private void tbIntegrationTime_KeyDown(object sender, KeyEventArgs e) {
            // Key.Return and Key.Enter share one value in WPF, so both tests match the same key.
            if (e.Key == Key.Return || e.Key == Key.Enter) {
                // The Set handler reads the text box itself, so the typed value is used even
                // though no button was pressed.
                bttnSetIntegrationTime_Click(null, null);
            }
        }

        private void tbFrameRate_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return || e.Key == Key.Enter) {
                bttnSetFrameRate_Click(null, null);
            }
        }

        private void tbIlluminationPower_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return || e.Key == Key.Enter) {
                bttnSetIlluminationPower_Click(null, null);
            }
        }

        private void tbRoiStartX_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return || e.Key == Key.Enter) {
                bttnSetRoiStartX_Click(null, null);
            }
        }

        private void tbRoiStartY_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return || e.Key == Key.Enter) {
                bttnSetRoiStartY_Click(null, null);
            }
        }

        private void tbRoiSizeX_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return || e.Key == Key.Enter) {
                bttnSetRoiSizeX_Click(null, null);
            }
        }

        private void tbRoiSizeY_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return || e.Key == Key.Enter) {
                bttnSetRoiSizeY_Click(null, null);
            }
        }

        private void tbStatisticsLimitUpper_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return || e.Key == Key.Enter) {
                bttnSetStatisticsLimitUpper_Click(null, null);
            }
        }

        private void tbStatisticsLimitLower_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return || e.Key == Key.Enter) {
                bttnSetStatisticsLimitLower_Click(null, null);
            }
        }

        private void bttnGetImageMode_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                comboImageMode.SelectedItem = null;

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LorvedorRegister reg;
                // ImageDataFormat is read as a whole, and the format code is taken from its raw
                // word.
                var status = lorvedorTofApi_.readRegister("ImageDataFormat", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                string resultString;

                // The format code starts at bit 3. Codes not listed below are shown as "DistAmp".
                var value = reg.rawValue >> 3;

                switch ((LorvedorDataFormat)value) {
                case LorvedorDataFormat.DistAmp:
                    resultString = "DistAmp";
                    break;
                case LorvedorDataFormat.DistAmpConf:
                    resultString = "DistAmpConf";
                    break;
                case LorvedorDataFormat.Test:
                    resultString = "Test";
                    break;
                case LorvedorDataFormat.DistAmpBalance:
                    resultString = "DistAmpBalance";
                    break;
                case LorvedorDataFormat.XYZ:
                    resultString = "XYZ";
                    break;
                case LorvedorDataFormat.XYZAmp:
                    resultString = "XYZAmp";
                    break;
                case LorvedorDataFormat.DistXYZ:
                    resultString = "DistXYZ";
                    break;
                case LorvedorDataFormat.XAmp:
                    resultString = "XAmp";
                    break;
                case LorvedorDataFormat.Raw:
                    resultString = "Raw";
                    break;
                case LorvedorDataFormat.Dist:
                    resultString = "Dist";
                    break;
                case LorvedorDataFormat.RawdistAmp:
                    resultString = "RawdistAmp";
                    break;
                case LorvedorDataFormat.RawQi:
                    resultString = "RawQI";
                    break;
                default:
                    resultString = "DistAmp";
                    break;
                }

                comboImageMode.SelectionChanged -= comboImageMode_SelectionChanged;
                comboImageMode.Items.Clear();
                // Only the mode just read is listed until comboImageMode_DropDownOpened rebuilds
                // the five choices.
                comboImageMode.Items.Add(resultString);
                comboImageMode.SelectedIndex = 0;
                comboImageMode.SelectionChanged += comboImageMode_SelectionChanged;
                signal("Image mode read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Writes the chosen format to ImageDataFormat, waits, and then checks that the device kept
        /// it.
        /// </summary>
        private void comboImageMode_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (comboImageMode.SelectedItem == null) {
                    return;
                }

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboImageMode.SelectedItem = null;
                    return;
                }

                LorvedorRegister reg;
                // The register object is created, not read, so the word written below holds the
                // object's starting contents plus the Format field.
                reg = lorvedorTofApi_.newLorvedorRegister("ImageDataFormat");
                if (reg == null) {
                    MessageBox.Show("A register is not configured!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboImageMode.SelectedItem = null;
                    return;
                }

                try {
                    // The index order must match the list built in comboImageMode_DropDownOpened:
                    // DistAmp, DistAmpBalance, XYZ, Raw, RawQI.
                    switch (comboImageMode.SelectedIndex) {
                    case 0:
                        // Each case sets the Format field by name, and the register object places
                        // it within the word.
                        reg["Format"] = (int)LorvedorDataFormat.DistAmp;
                        break;
                    case 1:
                        reg["Format"] = (int)LorvedorDataFormat.DistAmpBalance;
                        break;
                    case 2:
                        reg["Format"] = (int)LorvedorDataFormat.XYZ;
                        break;
                    case 3:
                        reg["Format"] = (int)LorvedorDataFormat.Raw;
                        break;
                    case 4:
                        reg["Format"] = (int)LorvedorDataFormat.RawQi;
                        break;
                    }
                }
                catch (Exception ex) {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboImageMode.SelectedItem = null;
                    return;
                }

                // A non-OK write clears the selection before any readback is tried.
                var status = lorvedorTofApi_.writeRegister(reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing register", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboImageMode.SelectedItem = null;
                    return;
                }

                // Blocks the UI thread for one second, then reads ImageDataFormat back. The whole
                // raw word must equal what was written, or the selection is cleared.
                System.Threading.Thread.Sleep(1000);
                // reg2 is declared inline, and its raw word is compared with the word just
                // written.
                lorvedorTofApi_.readRegister("ImageDataFormat", out LorvedorRegister reg2);
                // Any difference counts as a failure, whether in the format or anywhere else in
                // the word.
                if (reg.rawValue != reg2.rawValue) {
                    MessageBox.Show("Error setting the frame mode", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboImageMode.SelectedItem = null;
                    return;
                }

                signal("Image mode written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void comboImageMode_DropDownOpened(object sender, EventArgs e) {
            if (!lorvedorTofApi_.isConnected) {
                MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                comboImageMode.IsDropDownOpen = false;
                return;
            }

            comboImageMode.SelectionChanged -= comboImageMode_SelectionChanged;

            object selectedBackup = comboImageMode.SelectedItem;
            comboImageMode.Items.Clear();
            comboImageMode.SelectedItem = selectedBackup;
            // This order defines the codes written by comboImageMode_SelectionChanged; reorder
            // both together.
            comboImageMode.Items.Add("DistAmp");
            comboImageMode.Items.Add("DistAmpBalance");
            comboImageMode.Items.Add("XYZ");
            comboImageMode.Items.Add("Raw");
            comboImageMode.Items.Add("RawQI");
            comboImageMode.SelectionChanged += comboImageMode_SelectionChanged;
        }

        private void bttnGetMetadata2_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                comboMetadata2.SelectedItem = null;

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Status status;
                string activeFrameTableNumberString = ZalrorelHelper.getFrameTableInd(lorvedorTofApi_, true);
                if (activeFrameTableNumberString == null) {
                    return;
                }

                LorvedorRegister reg;
                status = lorvedorTofApi_.readRegister("t" + activeFrameTableNumberString + "_settings", out reg);

                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                comboMetadata2.SelectionChanged -= comboMetadata2_SelectionChanged;
                // Bit 11 of tN_settings: 0 is Off and 1 is On, matching the XAML item order.
                comboMetadata2.SelectedIndex = (int)((reg.rawValue >> 11) & 1UL);
                comboMetadata2.SelectionChanged += comboMetadata2_SelectionChanged;
                signal("MetaData2 read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void comboMetadata2_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (comboMetadata2.SelectedItem == null) {
                    return;
                }

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboMetadata2.SelectedItem = null;
                    return;
                }

                Status status;
                // A null table number clears the selection, so the combo does not keep a choice
                // that was not written.
                string activeFrameTableNumberString = ZalrorelHelper.copyActiveFrameTable(lorvedorTofApi_);
                if (activeFrameTableNumberString == null) {
                    comboMetadata2.SelectedItem = null;
                    return;
                }
                string otherFrameTableNumberString = (1 - (int.Parse(activeFrameTableNumberString) - 1) + 1).ToString();

                LorvedorRegister reg;
                status = lorvedorTofApi_.readRegister("t" + otherFrameTableNumberString + "_settings", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboMetadata2.SelectedItem = null;
                    return;
                }

                LorvedorRegister modFreqC;
                modFreqC = lorvedorTofApi_.newLorvedorRegister("t" + activeFrameTableNumberString + "_settings");
                if (modFreqC == null) {
                    MessageBox.Show("A register is not configured!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboMetadata2.SelectedItem = null;
                    return;
                }

                // Only bit 11 is cleared. The rest of the partner's settings word is kept,
                // including the flip/mirror bits 6–7.
                modFreqC.rawValue = reg.rawValue & ~(1UL << 11);
                // Index 1 gives 1 << 11 = 0x800; the mask keeps any other index out of the
                // remaining bits.
                modFreqC.rawValue |= (UInt16)((comboMetadata2.SelectedIndex << 11) & 0x800);
                status = lorvedorTofApi_.writeRegister(modFreqC);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboMetadata2.SelectedItem = null;
                    return;
                }

                if (!ZalrorelHelper.switchTable(lorvedorTofApi_)) {
                    comboMetadata2.SelectedItem = null;
                    return;
                }

                signal("MetaData2 written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Reads the gain setting. The controls that call this are shown only for the sequentialNr
        /// range checked in connectionModeChangedEvent.
        /// </summary>
        private void bttnGetGainMode_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                comboGainMode.SelectedItem = null;

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LorvedorRegister reg;
                // BX_LATCH is read on each Get, and the combo shows only its gain bits.
                Status status = lorvedorTofApi_.readRegister("BX_LATCH", out reg);
                if (status != Status.Ok) {
                    comboGainMode.SelectedItem = null;
                    MessageBox.Show(status + " reading register", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                comboGainMode.SelectionChanged -= comboGainMode_SelectionChanged;
                // BX_LATCH bits 10–11 hold the gain index 0–3; for example, raw 0x0800 selects
                // "Gain 2".
                comboGainMode.SelectedIndex = (int)((reg.rawValue & (3 << 10)) >> 10);
                comboGainMode.SelectionChanged += comboGainMode_SelectionChanged;
                signal("Gain mode read");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Apart from bttnResetTofcc_Click, this is the only handler that calls resetTofCc, and it
        /// asks for confirmation first.
        /// </summary>
        private void comboGainMode_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (comboGainMode.SelectedItem == null) {
                    return;
                }

                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboGainMode.SelectedItem = null;
                    return;
                }

                // The prompt states that the reset that follows stores the TofCC configuration
                // into NV memory. Answering No clears the selection without writing anything.
                if (MessageBox.Show("Changing the gain mode stores the current TofCC configuration into NV-memory. Continue?", "Information", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) {
                    comboGainMode.SelectedItem = null;
                    return;
                }

                LorvedorRegister reg;
                // BX_LATCH is read again after the prompt, so the bits kept in the write reflect
                // the current state.
                Status status = lorvedorTofApi_.readRegister("BX_LATCH", out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " reading register", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboGainMode.SelectedItem = null;
                    return;
                }

                // Read-modify-write: only bits 10–11 change, for example index 2 sets 2 << 10 =
                // 0x800.
                reg.rawValue &= ~(3UL << 10);
                // The index is widened to UInt64 before the shift. Index 3 gives 0xC00, which
                // fills the whole field.
                reg.rawValue |= (UInt64)comboGainMode.SelectedIndex << 10;
                status = lorvedorTofApi_.writeRegister(reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing register", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    comboGainMode.SelectedItem = null;
                    return;
                }

                // The new BX_LATCH value is followed by resetTofCc; a non-OK status is reported as
                // a timeout.
                status = ZalrorelHelper.resetTofCc(lorvedorTofApi_);
                if (status != Status.Ok) {
                    // Any non-OK reset result is shown as a timeout, whatever the actual status
                    // was. The BX_LATCH write above stays in place.
                    MessageBox.Show("Timeout waiting for response", "Reset failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    comboGainMode.SelectedItem = null;
                    return;
                }

                signal("Gain mode written");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Sets one bit of Mode0 and writes the word back.
        /// </summary>
        private void bttnErrorsClear_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LorvedorRegister reg;
                Status status = lorvedorTofApi_.readRegister(LorvedorRegisterName.Mode0, out reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Sets bit 6 of Mode0 (ClearStatusReg), the bit this button uses to clear errors, and
                // writes the other bits back as read.
                reg.rawValue |= 1 << 6;
                status = lorvedorTofApi_.writeRegister(reg);
                if (status != Status.Ok) {
                    MessageBox.Show(status + " writing register", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                signal("Errors cleared");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void bttnPausePeriodicRead_Click(object sender, RoutedEventArgs e) {
            // IsChecked is a nullable bool. Comparing it with true treats the indeterminate state
            // like unchecked, which starts a new timer.
            if (bttnPausePeriodicread.IsChecked == true) {
                // Checked disposes the timer, so the labels keep their last values. Unchecking
                // creates a new timer on the same 2 s / 5 s schedule.
                logTimer_.Dispose();
            } else {
                // The new timer replaces the reference, so the next pause disposes this one. The
                // first tick comes 2 s after resuming.
                logTimer_ = new Timer(new TimerCallback(tick), null, 2000, 5000);
            }
        }

        /// <summary>
        /// Asks for confirmation before calling resetTofCc, and answering No returns with nothing
        /// sent.
        /// </summary>
        private void bttnResetTofcc_Click(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try {
                if (!lorvedorTofApi_.isConnected) {
                    MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (MessageBox.Show("Resetting stores the current TofCC configuration into NV-memory. Continue?", "Information", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) {
                    return;
                }

                // Any non-OK status from the helper is reported as a timeout.
                Status status = ZalrorelHelper.resetTofCc(lorvedorTofApi_);
                if (status != Status.Ok) {
                    MessageBox.Show("Timeout waiting for response", "Reset failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                signal("TofCC resetted");
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void signal(string text) {
            // The text is set before the new brush is created, so the new text starts fading from
            // black.
            popupSuccessText.Content = text;

            // Fades the status text from black to white over 6 s. A new brush is created on each
            // call because BeginAnimation throws on a frozen brush, and a fresh brush restarts the
            // fade.
            System.Windows.Media.Animation.ColorAnimation fade = new System.Windows.Media.Animation.ColorAnimation(System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, new Duration(TimeSpan.FromSeconds(6)));
            // Assigning a new brush drops any animation still running on the previous one.
            popupSuccessText.Foreground = new System.Windows.Media.SolidColorBrush();
            // The animation targets the brush's Color, so only the text colour changes and the
            // control's opacity stays as it is.
            popupSuccessText.Foreground.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, fade);
        }

        /// <summary>
        /// Shared by the combos with fixed XAML items. It closes the list at once when disconnected
        /// and rebuilds nothing.
        /// </summary>
        private void combo_DropDownOpened(object sender, EventArgs e) {
            if (!lorvedorTofApi_.isConnected) {
                MessageBox.Show("Not connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                (sender as ComboBox).IsDropDownOpen = false;
                return;
            }
        }
    }
}
