/*
 * Builds, sends and checks the 32-bit command words of a board protocol over a serial link; a
 * subclass supplies the byte transport through five abstract methods. Each request asks the nested
 * UFE_Command for the bytes of a word or frame, writes them, sleeps, reads the answer and passes
 * it to the nested UFE_Answer. UFE_Answer flushes and throws ProtocolException when the header,
 * board ID, error bits or echoed value do not match. The Board property keeps the ID in step
 * across all three objects. Readout start and stop run on a background thread woken by an event,
 * and configuration frames carry a CRC from a shared static UFE_CRC that is recomputed on
 * read-back.
 */
using System;
using System.Threading;
using System.Linq;
using System.Diagnostics;
using System.Collections;
using PritaRel.Config;
using System.IO;

namespace UFE_PritaRel.Protocol {
    /// <summary>
    /// Every public request runs on the caller's thread and waits for its own answer, except
    /// startReadout and stopReadout, which go through the serial thread. No member takes a lock,
    /// and the command buffers and parameter struct are shared fields. Callers are therefore
    /// expected to issue one request at a time per instance.
    /// </summary>
    public abstract class UFE_Protocol {
        /// <summary>
        /// Holds the current board ID; the Board setter also copies it into m_command and m_answer,
        /// which stamp and check it on every word.
        /// </summary>
        private byte m_board = 0;
        /// <summary>
        /// Chunk length in bytes for sendConfig writes; 64 bytes hold 16 command words. The block
        /// transfers further down use the same 64 as a literal.
        /// </summary>
        const byte m_bufferSize = 64;
        /// <summary>
        /// Exclusive upper bound checked by the Board setter, so 0x7f, the broadcast address used
        /// by setDirectParamBroadcast, is the largest accepted ID.
        /// </summary>
        const byte m_nbMaxBoard = 128;

        /// <summary>
        /// Sends the bytes of one command word or frame; x_str is the request label, the same text
        /// the matching serialAnswer call receives.
        /// </summary>
        protected abstract void serialCommand(Byte[] x_buffer, String x_str);
        /// <summary>
        /// Returns the 32-bit answer word that the UFE_Answer methods decode and check after each
        /// single command.
        /// </summary>
        protected abstract UInt32 serialAnswer(String x_str);
        /// <summary>
        /// Block read used by getConfig and the user set/get block transfers: callers pass the
        /// expected byte count in l_len and compare the updated count, or the returned array's
        /// length, with what they asked for.
        /// </summary>
        protected abstract Byte[] readSerialBuffer(ref int l_len, string x_str);
        /// <summary>
        /// Raw write of x_count bytes starting at x_offset; every caller turns a false return into
        /// a ProtocolException.
        /// </summary>
        protected abstract bool serialWrite(byte[] x_buffer, int x_offset, int x_count);
        /// <summary>
        /// Checked only by sendConfig, before any frame is built.
        /// </summary>
        protected abstract bool serialIsNull();

        /// <summary>
        /// Base wait in milliseconds between sending a single command and reading its answer; the
        /// user set/get methods and applyConfig add their own x_sleep on top.
        /// </summary>
        const int m_std_sleep_ms = 1;
        /// <summary>
        /// Wait before each block read in the user set/get block transfers; the constructor
        /// replaces this initial value with 1 plus x_sleep_ms[0].
        /// </summary>
        int m_block_sleep_ms = (m_std_sleep_ms + 0);
        int m_sendConfig_sleep1_ms = 0;       // Sleep after 256 Block SerialWrite
        int m_sendConfig_sleep2_ms = m_std_sleep_ms + 0;  // Sleap after all SerialWrites

        /// <summary>
        /// Read only by setDirectParamBroadcast, which refuses to run unless it is true.
        /// </summary>
        bool m_broadcastEn;
        /// <summary>
        /// Receives the low 16 bits of the answer whenever firmwareVersion is called with
        /// LIBRARY_FW.
        /// </summary>
        UInt16 m_libVersion;

        /// <summary>
        /// x_flush is required because the default UFE_Answer calls it before every
        /// ProtocolException from a failed check; when a caller supplies x_answer, that object
        /// keeps its own flush action. Example: x_sleep_ms {2, 0, 5} gives a 3 ms wait before each
        /// block read, no sleep between config chunks, and 5 extra ms after a config send. A null
        /// x_sleep_ms throws at the Length check.
        /// </summary>
        public UFE_Protocol(byte x_board, Action x_flush, int[] x_sleep_ms, bool x_broadcast_en, UFE_Command x_command = null,
            UFE_Answer x_answer = null, Action<string> x_exceptionHandle = null) {
            if (x_flush == null) {
                throw new NullReferenceException("The Serial Flush action in UFE_Protocol is null");
            }
            // Default builders start at board 0; the Board assignment below moves them to x_board.
            if (x_command == null) {
                x_command = new UFE_Command();
            }
            if (x_answer == null) {
                x_answer = new UFE_Answer(x_flush);
            }
            // Stored before the thread starts, because the thread's catch block invokes this
            // handler for every exception raised by a Start or Stop step.
            m_serialThreadExceptionHdl = x_exceptionHandle;

            // Index 0 adds to the block read delay; indexes 1 and 2 replace the send-config sleeps
            // and may be zero.
            if (x_sleep_ms.Length != 3) {
                throw new NullReferenceException("The x_sleep_ms[] parameter must have 3 integers: "
                    + "[0]:UserSet/GetConfigBlock Sleep before readSerialBuffer, "
                    + "[1]:SendConfig Sleep After 256B SerialWrite, "
                    + "[2]:SendConfig Sleep after all SerialWrite");
            }
            // The block wait never drops below the 1 ms base, whatever index 0 holds; a negative
            // value could lower it.
            m_block_sleep_ms = m_std_sleep_ms + x_sleep_ms[0];
            m_sendConfig_sleep1_ms = x_sleep_ms[1];   // ! can be ZERO !
            m_sendConfig_sleep2_ms = x_sleep_ms[2];   // ! can be ZERO !
            m_broadcastEn = x_broadcast_en;

            m_command = x_command;
            m_answer = x_answer;
            // Must come after m_command and m_answer are assigned, because the setter writes into
            // both; an x_board of 128 or more throws here, before the thread exists.
            this.Board = x_board;

            // One serial thread per instance. It loops forever, and because it is a background
            // thread it does not keep the process alive at exit.
            m_serialCommandThread = new Thread(serialCommandThreadBody);
            m_serialCommandThread.Name = "ThreadSerialCmd";
            m_serialCommandThread.IsBackground = true;
            m_serialCommandThread.Priority = System.Threading.ThreadPriority.Highest;
            // Both events are auto-reset and exist before Start, since the thread body waits on
            // m_serialThreadEvent at once; each Set releases exactly one waiter and then clears.
            m_serialThreadEvent = new System.Threading.AutoResetEvent(false);
            m_serialThreadFbkEvent = new System.Threading.AutoResetEvent(false);
            m_serialCommandThread.Start();
            // Checked after the thread has started; the thread keeps running even when this
            // throws.
            if (m_serialThreadExceptionHdl == null) {
                throw new NullReferenceException("The serial Thread Exception handle 'm_serialThreadExceptionHdl' in UFE_Protocol is null");
            }
        }

        public byte Board {
            get { return m_board; }
            set {
                byte l_maxBoard = m_nbMaxBoard;
                // Board IDs are 7 bits (0-127), as the mask in the command word allows.
                if (value >= l_maxBoard) {
                    throw new ProtocolException(string.Format("Current board address '{0}' greater than maximum allowed board (Max={1})", value, l_maxBoard));
                }
                m_board = value;
                // Command and answer copies must stay in step, since answers are checked against
                // this board ID.
                m_answer.Board = value;
                m_command.Board = value;
            }
        }

        /// <summary>
        /// Defaults to true; only a subclass can change it.
        /// </summary>
        public bool AllowReconnect { get; protected set; } = true;  // Indicate that board disconnection/reconnection is allowable by controller in case of comm error

        // Function that take an array of byte and fill it with the idle command
        private void fillIdle(Byte[] x_buffer) {

            // The four bytes are in BitConverter order; example: board 3 gives the idle word
            // 0x807F0000, since 0x8000 | (3 << 5) | 0x1F is 0x807F in the upper half.
            Byte[] l_bufIdle = new Byte[4];
            l_bufIdle = System.BitConverter.GetBytes(m_command.idle());

            for (int i = 0; i < x_buffer.Length; i++) {
                // Repeats the 4 bytes of the idle word across the whole buffer; a length not
                // divisible by 4 ends mid-word.
                x_buffer[i] = l_bufIdle[i % 4];
            }
        }

        /// <summary>
        /// Writes the four BitConverter bytes of x_word at x_byteIndex; the target needs 4 bytes of
        /// room there, or the copy throws part-way with the earlier bytes already written. Every
        /// command builder uses this, so all words go out in the same byte order.
        /// </summary>
        protected static void putWord(UInt32 x_word, Byte[] x_buffer, int x_byteIndex = 0) {
            Byte[] l_buffer = new Byte[4];
            l_buffer = System.BitConverter.GetBytes(x_word);

            for (int i = 0; i < 4; i++) {
                x_buffer[i + x_byteIndex] = l_buffer[i];
            }
        }

        /// <summary>
        /// Reads 4 bytes at x_byteIndex in the same byte order putWord writes; the byte-typed index
        /// limits the offset to 255.
        /// </summary>
        protected UInt32 getWordFromUsbBuf(Byte[] x_buffer, byte x_byteIndex = 0) {
            return System.BitConverter.ToUInt32(x_buffer, x_byteIndex);
        }

        private void serialCommandThreadBody() {
            while (true) {
                try {
                    // Start and Stop run on this thread so the readout answer is read off the
                    // caller's thread; only Stop signals back.
                    m_serialThreadEvent.WaitOne();
                    // The shared struct is read only after the wake, so the thread acts on
                    // whatever the caller last wrote into it before calling Set.
                    switch (m_threadCmdParam.m_cmd) {
                        case ThreadCmdId.Start: {
                                // The 2 ms pause lets the board answer before serialAnswer reads;
                                // the answer's low 16 bits are then compared with
                                // m_threadCmdParam.m_arg, as DATA_READOUT success answers are
                                // echo-checked.
                                serialCommand(m_command.startReadout(m_threadCmdParam.m_arg), "Start readout");
                                Thread.Sleep(2);
                                m_answer.startReadout(serialAnswer("Start readout"), m_threadCmdParam.m_arg);
                            }
                            break;
                        case ThreadCmdId.Stop:
                            try {
                                // stopReadout sets m_arg to 1, and the stop word's low 16 bits are
                                // 0x0001, so a matching board echo passes the check.
                                serialCommand(m_command.stopReadout(), "Stop readout");
                                Thread.Sleep(2);
                                m_answer.stopReadout(serialAnswer("Stop readout"), m_threadCmdParam.m_arg);

                                // m_startRequestOnly only appears in this trace line; it does not
                                // change what is sent.
                                Trace.WriteLine(string.Format("Pro:OnStopReadout {0}/{1}", Board, m_threadCmdParam.m_startRequestOnly));
                            } finally {
                                // stopReadout waits for this event, also when the Stop step throws.
                                m_serialThreadFbkEvent.Set();
                            }
                            break;
                    }
                } catch (Exception l_ex) when (!(l_ex is ThreadAbortException)) {
                    // Exceptions are handed to the handler so the loop keeps running; a null
                    // handler would throw again here and end the thread. An abort (at exit) ends it.
                    m_serialThreadExceptionHdl.Invoke(l_ex.Message);
                }
            }
        }

        /// <summary>
        /// The parameter struct is shared with the serial thread without a lock, so a new request
        /// must not be issued while one is running.
        /// </summary>
        public void stopReadout(bool x_startRequestOnly) {
            m_threadCmdParam.m_cmd = ThreadCmdId.Stop;
            // The expected echo of the stop word, whose argument is fixed at 0x0001.
            m_threadCmdParam.m_arg = 1;
            m_threadCmdParam.m_startRequestOnly = x_startRequestOnly;

            // The event must be set only after all three fields are written, since the thread
            // reads them as soon as it wakes.
            m_serialThreadEvent.Set();
            // Blocks until the serial thread has finished Stop, also when that step throws.
            m_serialThreadFbkEvent.WaitOne();
        }

        /// <summary>
        /// Returns as soon as the thread is woken, without waiting; a failed Start reaches only the
        /// exception handler, never the caller.
        /// </summary>
        public virtual void startReadout(UInt16 x_arg) {
            m_threadCmdParam.m_cmd = ThreadCmdId.Start;
            m_threadCmdParam.m_arg = x_arg;
            m_serialThreadEvent.Set();
        }

        /// <summary>
        /// The answer is checked before decoding. For HW and PID the whole answer word is cast to
        /// UInt16, which keeps its low 16 bits, and the build minor stays 0.
        /// </summary>
        public virtual VersionNumber firmwareVersion(UFE_Command.FirmwareVersionId x_id) {
            serialCommand(m_command.firmwareVersion((UInt16)x_id), "firmware version");
            Thread.Sleep(m_std_sleep_ms);
            UInt32 l_word = serialAnswer("firmware version");

            UInt32 l_buildMinor = 0;

            m_answer.firmwareVersion(l_word);

            if (x_id == UFE_Command.FirmwareVersionId.TOP_DESIGN_FW) {
                // Top-design answer: low 4 bits are the build minor and bits 4-15 the version;
                // example: 0x1234 gives version 0x123, build 4.
                l_buildMinor = (l_word & 0xf);
                l_word = (l_word >> 4) & 0xfff;
            } else if (x_id == UFE_Command.FirmwareVersionId.LIBRARY_FW) {
                // The same low 16 bits are also returned as the version, with build minor 0.
                m_libVersion = (UInt16)(l_word & 0xffff);
            }
            return new VersionNumber((UInt16)l_word, (UInt16)l_buildMinor);
        }
        /// <summary>
        /// The board must echo x_arg in the answer's low 16 bits, or setDirectParam in UFE_Answer
        /// flushes and throws.
        /// </summary>
        public virtual void setDirectParam(UInt16 x_arg) {
            serialCommand(m_command.setDirectParam(x_arg), "set Direct Param");
            Thread.Sleep(m_std_sleep_ms);
            UInt32 l_word = serialAnswer("set Direct Param");
            m_answer.setDirectParam(l_word, x_arg);
        }

        // Set direct param on all board using broadcast mode with interleaved write
        public virtual unsafe void setDirectParamBroadcast(UInt16[] x_args, int x_sleep_us = 2 * 355) {
            string l_name = "set Direct Param broadcast";
            int l_nBytesToSend = 0;
            // Broadcast writes only apply to board 0x7f with broadcast enabled; per-command
            // answers are never read here.
            if (!m_broadcastEn || this.Board != 0x7f) {
                throw new ProtocolException("Error during '" + l_name + "' answer: Broadcast mode is not enabled in App-Settings or Board Id is not a broadcast address (0x7f)");
            }
            // The gap between 64-byte blocks never drops below 710 us.
            if (x_sleep_us < 710) {
                x_sleep_us = 710;
            }
            // Sleep counts whole milliseconds, so the gap is rounded up: 710 us sleeps 1 ms.
            int l_sleep_ms = (x_sleep_us + 999) / 1000;

            Byte[] l_bufferToSend = new Byte[64];
            fixed (Byte* p_serialBuffer = &l_bufferToSend[0]) {
                for (int i = 0; i < x_args.Length; i++) {
                    // Every word carries board ID 0x7f, because the guard above only lets
                    // broadcast boards through.
                    Buffer.BlockCopy(m_command.setDirectParam(x_args[i]), 0, l_bufferToSend, l_nBytesToSend, 4);
                    l_nBytesToSend += 4;
                    // 16 four-byte commands fill a 64-byte block, which is written at once.
                    if (l_nBytesToSend >= 64) {
                        // The buffer array is reused, so after this reset later words overwrite it
                        // from the start, and a partial last block sends only its first
                        // l_nBytesToSend bytes.
                        l_nBytesToSend = 0;
                        if (!serialWrite(l_bufferToSend, 0, 64)) {
                            throw new ProtocolException("Error during '" + l_name + "' answer: Block write error");
                        }
                        Thread.Sleep(l_sleep_ms);          // Typ=355 Max=355 us (sleep 2x355 us, rounded up to whole ms)
                    }
                }
                // With an empty x_args nothing is written, but the final sleep below still runs
                // once.
                if (l_nBytesToSend > 0) {
                    if (!serialWrite(l_bufferToSend, 0, l_nBytesToSend)) {
                        throw new ProtocolException("Error during '" + l_name + "' answer: Block write error");
                    }
                }
                Thread.Sleep(l_sleep_ms);
            }
        }

        /// <summary>
        /// READ_STATUS answers pass the header and board checks without an echo check, and their
        /// low 16 bits are returned as the status.
        /// </summary>
        public virtual UInt16 readStatus() {
            serialCommand(m_command.readStatus(), "read status");
            Thread.Sleep(m_std_sleep_ms);
            UInt32 l_word = serialAnswer("read status");
            UInt16 l_arg;
            m_answer.readStatus(l_word, out l_arg);
            return l_arg;
        }

        /// <summary>
        /// The command is sent with board field 0 and the answer's board ID is not compared, so
        /// this can read the ID of a board whose address is unknown; the low 16 bits are returned.
        /// </summary>
        public virtual UInt16 getBoardId() {
            serialCommand(m_command.getBoardId(), "get board ID");
            Thread.Sleep(m_std_sleep_ms);
            UInt32 l_word = serialAnswer("get board ID");
            UInt16 l_arg;
            m_answer.getBoardId(l_word, out l_arg);
            return l_arg;
        }


        /// <summary>
        /// x_sleep adds to the 1 ms base wait. The address is passed as the expected value, but
        /// USER_GET success answers skip the echo check, so it only serves to name the device in
        /// error messages; the answer's low 16 bits are returned.
        /// </summary>
        public virtual UInt16 userGetDbg(UInt16 x_addr, int x_sleep) {
            serialCommand(m_command.userGet(x_addr), "User Get");
            Thread.Sleep(m_std_sleep_ms + x_sleep);
            UInt32 l_word = serialAnswer("User Get");
            UInt16 l_arg;
            m_answer.userGet(l_word, out l_arg, x_addr);
            return l_arg;
        }

        /// <summary>
        /// Same exchange as userGetDbg; subclasses can override the two separately.
        /// </summary>
        public virtual UInt16 userGet(UInt16 x_address, int x_sleep) {
            return this.userGetDbg(x_address, x_sleep);
        }

        /// <summary>
        /// x_index 0-7 selects command IDs 8 to 15; example: index 3 sends command ID 0xB. The
        /// board must echo x_arg in its answer's low 16 bits.
        /// </summary>
        public virtual void userSet(byte x_index, UInt16 x_arg, int x_sleep) {
            if ((x_index & 0x7) != x_index) {
                throw new ProtocolException("Selection for 'user Set' must be within range (0-7)");
            }
            serialCommand(m_command.userSet(x_index, x_arg), "User Set");
            Thread.Sleep(m_std_sleep_ms + x_sleep);
            UInt32 l_word = serialAnswer("User Set");
            m_answer.userSet(x_index, l_word, x_arg);
        }

        /// <summary>
        /// Sends the two-word, 8-byte userSetCmd frame in a single serialCommand and reads one
        /// answer word, which must echo x_arg; x_address appears in error messages.
        /// </summary>
        public virtual void userSetCmd(UInt16 x_address, UInt16 x_arg, int x_sleep) {
            serialCommand(m_command.userSetCmd(x_address, x_arg), "User Set Cmd");
            Thread.Sleep(m_std_sleep_ms + x_sleep);
            UInt32 l_word = serialAnswer("User Set Cmd");
            m_answer.userSetCmd(l_word, x_arg, x_address);
        }

        /// <summary>
        /// Same range check and exchange as userSet, under a separate virtual entry point.
        /// </summary>
        public virtual void userSetDbg(byte x_select, UInt16 x_arg, int x_sleep) {
            if ((x_select & 0x7) != x_select) {
                throw new ProtocolException("Selection for 'user Set' must be within range (0-7)");
            }
            serialCommand(m_command.userSet(x_select, x_arg), "User Set");
            Thread.Sleep(m_std_sleep_ms + x_sleep);
            UInt32 l_word = serialAnswer("User Set");
            m_answer.userSet(x_select, l_word, x_arg);
        }

        /// <summary>
        /// Same exchange as userSetCmd, with the command index named x_userSetCmd.
        /// </summary>
        public virtual void userSetCmdDbg(UInt16 x_userSetCmd, UInt16 x_arg, int x_sleep) {
            serialCommand(m_command.userSetCmd(x_userSetCmd, x_arg), "User Set Cmd");
            Thread.Sleep(m_std_sleep_ms + x_sleep);
            UInt32 l_word = serialAnswer("User Set Cmd");
            m_answer.userSetCmd(l_word, x_arg, x_userSetCmd);
        }

        /// <summary>
        /// Validates the device and buffer size, computes a CRC over ArgLen*2 bytes, builds the
        /// (ArgLen+2)-word frame, and writes it in 64-byte chunks. It then waits and reads one
        /// answer, whose low 16 bits must equal the CRC. Example: ArgLen 40 gives a 168-byte frame
        /// sent as 64, 64 and 40 bytes. The wait is then 168*11/1000 + 1 = 2 ms plus the configured
        /// extra sleep.
        /// </summary>
        public virtual unsafe void sendConfig(DeviceIndexList.DPRAMDeviceIndex x_device, int[] x_configBuffer) {

            const int l_tmpBufferLength = m_bufferSize;  // Same block length for serialWrite and serialRead: m_bufferSize

            if (serialIsNull()) {
                throw new ProtocolException("No USB endpoint detected: check if the board is connected");
            }
            // The device index must fit the 3-bit field of the header word's low half.
            if (((DeviceIndexList.DeviceIndex)x_device).Index > 0x7) {
                throw new ProtocolException("Device for 'send config' must be within range (0-7)");
            }

            // The buffer holds two 16-bit arguments per int, so its length times two must not
            // exceed ArgLen.
            if (x_configBuffer.Length * 2 > x_device.ArgLen) {
                throw new ProtocolException(string.Format("USB Config buffer has a size of {0} UInt16 and must be lower or equal to Device ArgLenth {1} (which must be even) for device {2}",
                    x_configBuffer.Length * 2, x_device.ArgLen, ((DeviceIndexList.DeviceIndex)x_device).Name));
            }

            //CRC computation requires to convert int[] to byte[]
            byte[] l_CRC_buffer = new byte[x_device.ArgLen * 2];
            // Arguments beyond the supplied buffer are sent as zero by sendConfig, so the CRC is
            // computed over the zero-padded full ArgLen*2 bytes to match.
            Buffer.BlockCopy(x_configBuffer, 0, l_CRC_buffer, 0, x_configBuffer.Length * 4);   // the end of l_CRC_buffer stays 0 as initialized

            // Truncated to 16 bits because the trailer word carries the CRC in its low half.
            UInt16 l_crc = (UInt16)m_crc.crc(l_CRC_buffer);
            // The frame is header, ArgLen argument words, then trailer, each 4 bytes, so its
            // length is (ArgLen+2)*4.
            byte[] l_config = m_command.sendConfig((byte)((DeviceIndexList.DeviceIndex)x_device).Index, x_configBuffer, x_device.ArgLen, l_crc);
            int l_nBytesSent = 0;
            bool l_ret = false;

            /*****************/
            /* Serial transfer */
            byte[] l_tmpBuffer = new byte[l_tmpBufferLength];

            fixed (Byte* p_l_tmpBuffer = &l_tmpBuffer[0]) {
                // The frame is (ArgLen+2) 32-bit words: header, ArgLen arguments and trailer, sent
                // in chunks of at most 64 bytes.
                for (int i = 0; i < (x_device.ArgLen + 2) * 4; i = i + l_tmpBufferLength) {
                    int l_sizeToSend = 0;
                    // Full 64-byte chunks until fewer remain; the last chunk carries only the
                    // remainder.
                    if ((x_device.ArgLen + 2) * 4 - i >= l_tmpBufferLength) {
                        l_sizeToSend = l_tmpBufferLength;
                    } else {
                        l_sizeToSend = (x_device.ArgLen + 2) * 4 - i;
                    }
                    Buffer.BlockCopy(l_config, i, l_tmpBuffer, 0, l_sizeToSend);
                    // Each chunk is copied to offset 0 of l_tmpBuffer, so only the first
                    // l_sizeToSend bytes of that buffer are meaningful on a short chunk.
                    l_ret = serialWrite(l_tmpBuffer, 0, l_sizeToSend);
                    if (m_sendConfig_sleep1_ms > 0) {
                        Thread.Sleep(m_sendConfig_sleep1_ms);
                    }
                    if (l_ret == false) {
                        // l_ret stays false after the break, so the timeout exception below is
                        // raised rather than the length mismatch.
                        break;   // exit the loop if serial write timeout happens
                    }
                    l_nBytesSent += l_sizeToSend;
                }
            }

            // The frame is at least 8 bytes, so the loop always runs once and l_ret always holds
            // the last write's result here.
            if (l_ret != true) {
                throw new ProtocolException("Endpoint error during 'send config' request on transfer data from host to USB : timeout");
            }
            // Reached only when every write succeeded; the count then equals the frame length
            // whenever the loop finished normally.
            if (l_nBytesSent != (x_device.ArgLen + 2) * 4) {
                throw new ProtocolException(string.Format("Endpoint error during 'send config' request on transfer data from host to USB : " +
                    "{0} bytes sent ({1} expected)", l_nBytesSent, (x_device.ArgLen + 2) * 4));
            }

            // Wait for a complete send: 1 + (buffer length transmitted in ms) + configured extra sleep
            Thread.Sleep(l_config.Length * 11 / 1000 + 1 + m_sendConfig_sleep2_ms);
            /******************/

            UInt32 l_word = serialAnswer("send config");
            // A success answer must echo l_crc; an error answer reports a timeout, a wrong valid
            // word (bit 13) or a wrong CRC (bit 14) through setConfig.
            m_answer.setConfig(l_word, l_crc);

        }

        /// <summary>
        /// Runs the same validation, CRC and frame building as sendConfig but writes the frame
        /// bytes to x_filename; the serial link is not used, and the serialIsNull check is not
        /// made.
        /// </summary>
        public void exportConfigToBin(DeviceIndexList.DPRAMDeviceIndex x_device, int[] x_configBuffer, string x_filename) {

            if (((DeviceIndexList.DeviceIndex)x_device).Index > 0x7) {
                throw new ProtocolException("Device for 'send config' must be within range (0-7)");
            }

            if (x_configBuffer.Length * 2 > x_device.ArgLen) {
                throw new ProtocolException(string.Format("Config buffer has a size of {0} UInt16 and must be lower or equal to Device ArgLenth {1} (which must be even) for device '{2}'",
                    x_configBuffer.Length * 2, x_device.ArgLen, ((DeviceIndexList.DeviceIndex)x_device).Name));
            }

            //CRC computation requires to convert int[] to byte[]
            byte[] l_CRC_buffer = new byte[x_device.ArgLen * 2];
            Buffer.BlockCopy(x_configBuffer, 0, l_CRC_buffer, 0, x_configBuffer.Length * 4);   // the end of l_CRC_buffer stays 0 as initialized

            UInt16 l_crc = (UInt16)m_crc.crc(l_CRC_buffer);
            byte[] l_config = m_command.sendConfig((byte)((DeviceIndexList.DeviceIndex)x_device).Index, x_configBuffer, x_device.ArgLen, l_crc);

            /*****************/
            /* file transfer */

            try {
                // Any file error, such as a bad path or denied access, is rethrown as a
                // ProtocolException naming the device and its index.
                File.WriteAllBytes(x_filename, l_config);
            } catch (Exception ex) {
                throw new ProtocolException(string.Format("Export Configuration error for device '{0}' (index = {1}) on file write : {2}",
                    ((DeviceIndexList.DeviceIndex)x_device).Name, ((DeviceIndexList.DeviceIndex)x_device).Index, ex.Message));
            }
        }

        public virtual int[] getConfig(DeviceIndexList.DPRAMDeviceIndex x_device) {
            if (((DeviceIndexList.DeviceIndex)x_device).Index > 0x7) {
                throw new ProtocolException("Device for 'send config' must be within range (0-7)");
            }
            // No sleep is placed between the command and the block read.
            serialCommand(m_command.getConfig((byte)((DeviceIndexList.DeviceIndex)x_device).Index), "get config");
            // The expected answer has the same shape as a sent frame, header, ArgLen arguments and
            // trailer; readSerialBuffer updates l_size with the count it actually got, and the
            // decoder checks it.
            int l_size = (x_device.ArgLen + 2) * 4;
            byte[] l_buffer = readSerialBuffer(ref l_size, "get config");
            return m_answer.getConfig(l_buffer, (UInt16)l_size, x_device.ArgLen, (byte)((DeviceIndexList.DeviceIndex)x_device).Index);
        }

        /// <summary>
        /// Sends a SET_CONFIG word whose low half holds the device and a per-device table value;
        /// the board must echo that low half exactly.
        /// </summary>
        public virtual void validConfig(DeviceIndexList.DPRAMDeviceIndex x_device) {
            if (((DeviceIndexList.DeviceIndex)x_device).Index > 0x7) {
                throw new ProtocolException("Device for 'send config' must be within range (0-7)");
            }
            // Example: device 2 sets the low half to 0xA000 combined with entry 2 of the command's
            // table.
            byte[] l_cmdInBytes = m_command.validConfig((byte)((DeviceIndexList.DeviceIndex)x_device).Index);
            serialCommand(l_cmdInBytes, "valid config");
            Thread.Sleep(m_std_sleep_ms);
            UInt32 l_word = serialAnswer("valid config");
            // The command's own low 16 bits are passed as the expected echo, since success is
            // checked by comparing the answer's low half with x_param.
            m_answer.setConfig(l_word, (UInt16)BitConverter.ToInt16(l_cmdInBytes, 0));
        }

        /// <summary>
        /// Bits 0-7 of x_devicesFlags go out in the argument. Error answers report a timeout, bit
        /// 13, or a nonzero state-machine code in bits 4-11, which are all checked in
        /// strCheckError.
        /// </summary>
        public virtual void applyConfig(byte x_devicesFlags, int x_sleep) {
            byte[] l_cmdInBytes = m_command.applyConfig(x_devicesFlags);
            serialCommand(l_cmdInBytes, "apply config");
            Thread.Sleep(m_std_sleep_ms + x_sleep);
            UInt32 l_word = serialAnswer("apply config");
            // Expected echo is the command's low 16 bits, i.e. the device flags.
            m_answer.applyConfig(l_word, (UInt16)BitConverter.ToInt16(l_cmdInBytes, 0));
        }

        /// <summary>
        /// Packs the bit array into 16-bit words, then sends them either as block transfers or one
        /// command per word. Range mode puts 16 data bits in each word and lets the word's position
        /// pick the index. Otherwise each word carries its own address in its top bits.
        /// </summary>
        public virtual void userSetConfig(DeviceIndexList.UserSetConfigParams x_param, BitArray x_configBuffer) {
            UInt16[] l_wordBufToBeSent = new UInt16[0];
            if (x_param.AssociatedSetConfigRange) {
                l_wordBufToBeSent = m_command.userSetConfigRange(x_configBuffer, x_param.NbDataWordConfigRange);
            } else {
                l_wordBufToBeSent = m_command.userSetConfig(x_configBuffer, x_param.NbAddrBits, x_param.NbDataWord);
            }

            // Block mode writes many commands per serial write and checks the answers per block;
            // the other branch makes one full round trip, with DelayMs added, per word.
            if (x_param.UserSetBlockTransfer) {
                if (x_param.UserSetCmd is DeviceIndexList.UserSetCommand) {
                    // Block transfers supports only 0...7 userSet command (using x_userSetCmd=0)
                    this.userSetConfigBlock(l_wordBufToBeSent, x_param.UserSetCmd.Index, false, false);
                } else {
                    // Anything that is not a UserSetCommand uses the 8-byte set-cmd form, with the
                    // index stepping per word only in range mode.
                    this.userSetConfigBlock(l_wordBufToBeSent, x_param.UserSetCmd.Index, true, x_param.AssociatedSetConfigRange);
                }
            } else {
                if (x_param.UserSetCmd is DeviceIndexList.UserSetCommand) {
                    // Every word goes to the same user-set selector; the board places it by the
                    // address bits inside the word.
                    foreach (var l_word in l_wordBufToBeSent) {
                        this.userSet((byte)x_param.UserSetCmd.Index, l_word, x_param.UserSetCmd.DelayMs);
                    }
                } else {
                    UInt16 l_index = x_param.UserSetCmd.Index;
                    foreach (var l_word in l_wordBufToBeSent) {
                        this.userSetCmd(l_index, l_word, x_param.UserSetCmd.DelayMs);
                        if (x_param.AssociatedSetConfigRange) {
                            // In range mode consecutive words go to consecutive indices starting
                            // at UserSetCmd.Index.
                            l_index++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Produces the same command bytes a block transfer would send, in the same order, and
        /// writes them to x_filename without touching the serial link.
        /// </summary>
        public void exportUserSetConfigToBin(DeviceIndexList.UserSetConfigParams x_param, BitArray x_configBuffer, string x_filename) {
            UInt16[] l_wordBufToBeSent = new UInt16[0];
            if (x_param.AssociatedSetConfigRange) {
                l_wordBufToBeSent = m_command.userSetConfigRange(x_configBuffer, x_param.NbDataWordConfigRange);
            } else {
                l_wordBufToBeSent = m_command.userSetConfig(x_configBuffer, x_param.NbAddrBits, x_param.NbDataWord);
            }
            // Any command type other than UserSetCommand is exported in the 8-byte set-cmd form.
            bool l_userSetCmd = !(x_param.UserSetCmd is DeviceIndexList.UserSetCommand);
            // Block transfers supports only 0...7 userSet command (using x_userSetCmd=0)
            byte[] l_configBuffer = this.exportUserSetConfigBlock(l_wordBufToBeSent, x_param.UserSetCmd.Index, l_userSetCmd, x_param.AssociatedSetConfigRange);
            try {
                File.WriteAllBytes(x_filename, l_configBuffer);
            } catch (Exception ex) {
                string l_cmd = l_userSetCmd ? "user set cmd config" : "user set config";
                throw new ProtocolException(string.Format("Export Configuration error for {0} '{1}' (index = {2}) on file write : {3}",
                    l_cmd, x_param.UserSetCmd.Name, x_param.UserSetCmd.Index, ex.Message));
            }
        }

        /// <summary>
        /// Packs user set (4 bytes) or user set cmd (8 bytes) commands into 64-byte blocks. After
        /// each full block it waits, reads the block's answers and checks each against the argument
        /// it acknowledges. Example in set mode with 20 words: the block written at i=15 maps
        /// answers 0-15 to words 0-15. The 16-byte tail at i=20 maps answers 0-3 to words 16-19.
        /// </summary>
        private unsafe void userSetConfigBlock(UInt16[] x_buffer, UInt16 x_index, bool x_userSetCmd, bool x_userSetConfigRange) {
            int l_nBytesToSend = 0;
            string l_name = "";
            if (x_userSetCmd) {
                l_name = "user set cmd config";
            } else {
                l_name = "user set config";
                if ((x_index & 0x7) != x_index) {
                    throw new ProtocolException("Selection for 'user set' must be within range (0-7)");
                }
            }

            Byte[] l_bufferToSend = new Byte[64];
            // User Set Cmd sends two words per command but gets one answer word back, so the
            // expected reply is half the bytes sent.
            int l_nExpectedBytesReceived = x_userSetCmd ? (32) : (64);
            // Sized for a full block's answer; each read replaces it with the array
            // readSerialBuffer returns.
            Byte[] l_buffer = new Byte[l_nExpectedBytesReceived];
            fixed (Byte* p_serialBuffer = &l_bufferToSend[0]) {
                // Declared outside the loop so the tail decoding below knows how many words were
                // queued; after the loop i equals x_buffer.Length.
                int i = 0;
                for (; i < x_buffer.Length; i++) {
                    if (x_userSetCmd) {
                        Buffer.BlockCopy(m_command.userSetCmd(x_index, x_buffer[i]), 0, l_bufferToSend, l_nBytesToSend, 8);
                        if (x_userSetConfigRange) {
                            // In range mode each command goes to the next index; in set mode
                            // x_index stays a fixed selector of 0-7.
                            x_index++;
                        }
                        l_nBytesToSend += 8;
                    } else {
                        Buffer.BlockCopy(m_command.userSet((byte)x_index, x_buffer[i]), 0, l_bufferToSend, l_nBytesToSend, 4);
                        l_nBytesToSend += 4;
                    }
                    // Both the 4-byte and 8-byte steps land exactly on 64, so this fires after 16
                    // set commands or 8 set-cmd commands.
                    if (l_nBytesToSend >= 64) {
                        l_nBytesToSend = 0;
                        if (!serialWrite(l_bufferToSend, 0, 64)) {
                            throw new ProtocolException("Error during '" + l_name + "' answer: Block write error");
                        }
                        Thread.Sleep(m_block_sleep_ms);
                        int l_len = l_buffer.Length;
                        l_buffer = readSerialBuffer(ref l_len, l_name);
                        // The returned array length is compared with the updated count, so a short
                        // read throws before any answer is decoded.
                        if (l_buffer.Length != l_len) {
                            throw new ProtocolException("Error during '" + l_name + "' answer: Block read length differs from expected length");
                        }
                        // Decode all blocks received in l_bufferRead
                        for (int j = 0; j < (l_buffer.Length / 4); j++) {
                            if (x_userSetCmd) {
                                // With 8-byte set-cmd frames a full block carries 8 commands but
                                // the board answers 32 bytes, i.e. 8 words; j+i-7 maps answer j to
                                // the command that produced it.
                                m_answer.userSetCmd(System.BitConverter.ToUInt32(l_buffer, j * 4), x_buffer[j + i - 7], x_index);
                            } else {
                                // 16 user-set commands fill a block; j+i-15 maps answer j back to
                                // the argument it acknowledges.
                                m_answer.userSet((byte)x_index, System.BitConverter.ToUInt32(l_buffer, j * 4), x_buffer[j + i - 15]);
                            }
                        }

                    }
                }
                // The tail holds the commands queued since the last full block; with an empty
                // x_buffer nothing is written or read.
                if (l_nBytesToSend > 0) {
                    if (!serialWrite(l_bufferToSend, 0, l_nBytesToSend)) {
                        throw new ProtocolException("Error during '" + l_name + "' answer: Block write error");
                    }
                    Thread.Sleep(m_block_sleep_ms);
                    if (x_userSetCmd) {
                        // Same halving for the final partial block: 8 bytes sent per command, 4
                        // bytes answered.
                        l_nExpectedBytesReceived = (l_nBytesToSend / 2);
                    } else {
                        // In set mode each command answers one word of the same size, so the
                        // expected reply equals the bytes sent.
                        l_nExpectedBytesReceived = l_nBytesToSend;
                    }
                    int l_len = l_nExpectedBytesReceived;
                    l_buffer = readSerialBuffer(ref l_len, l_name);
                    // Unlike the full-block check, this compares the count readSerialBuffer
                    // reports with the expected count.
                    if (l_len != l_nExpectedBytesReceived) {
                        throw new ProtocolException("Error during '" + l_name + "' answer: Block read length differs from expected length");
                    }
                    // Decode all blocks received in l_bufferRead
                    for (int j = 0; j < (l_nExpectedBytesReceived / 4); j++) {
                        if (x_userSetCmd) {
                            // Tail mapping: l_nBytesToSend/8 commands are pending, so answer j
                            // belongs to x_buffer[i - pending + j].
                            m_answer.userSetCmd(System.BitConverter.ToUInt32(l_buffer, j * 4), x_buffer[j + i - (l_nBytesToSend / 8)], x_index);
                        } else {
                            // Example: 20 words leave 16 tail bytes, 4 commands, so answer 0 maps
                            // to x_buffer[0 + 20 - 4] = x_buffer[16].
                            m_answer.userSet((byte)x_index, System.BitConverter.ToUInt32(l_buffer, j * 4), x_buffer[j + i - (l_nBytesToSend / 4)]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the byte stream of userSetConfigBlock without sending it: 8 bytes per word in
        /// set-cmd mode or 4 in set mode, with the same index stepping. An empty x_buffer yields an
        /// empty array.
        /// </summary>
        private byte[] exportUserSetConfigBlock(UInt16[] x_buffer, UInt16 x_index, bool x_userSetCmd, bool x_userSetConfigRange) {
            int l_nBytesToSend = 0;
            byte[] l_bufferToSend = new Byte[x_userSetCmd ? (x_buffer.Length * 8) : (x_buffer.Length * 4)];

            // The 0-7 selector check applies only to set mode; set-cmd indices use the full 16-bit
            // argument.
            if ((!x_userSetCmd) && ((x_index & 0x7) != x_index)) {
                throw new ProtocolException("Selection for 'user set' must be within range (0-7)");
            }

            for (int i = 0; i < x_buffer.Length; i++) {
                if (x_userSetCmd) {
                    Buffer.BlockCopy(m_command.userSetCmd(x_index, x_buffer[i]), 0, l_bufferToSend, l_nBytesToSend, 8);
                    if (x_userSetConfigRange) {
                        x_index++;
                    }
                    l_nBytesToSend += 8;
                } else {
                    Buffer.BlockCopy(m_command.userSet((byte)x_index, x_buffer[i]), 0, l_bufferToSend, l_nBytesToSend, 4);
                    l_nBytesToSend += 4;
                }
            }
            return l_bufferToSend;
        }

        /// <summary>
        /// Dispatches on the runtime type: a UserSetCommand goes through userSet, which rejects
        /// indices above 7 after the byte cast; any other type goes through userSetCmd with the
        /// full index.
        /// </summary>
        public virtual void userApplyConfig(DeviceIndexList.DeviceIndex x_param, UInt16 x_arg) {
            if (x_param is DeviceIndexList.UserSetCommand) {
                this.userSet((byte)x_param.Index, x_arg, x_param.DelayMs);
            } else {
                this.userSetCmd(x_param.Index, x_arg, x_param.DelayMs);
            }
        }

        public virtual BitArray userGetConfig(DeviceIndexList.UserSetConfigParams x_param) {
            // Thrown as NullReferenceException when the set config has no matching get command to
            // read back with.
            if (x_param.AssociatedGetCmd == null) {
                throw new NullReferenceException("No associated User Get command is defined for this User Set Config '" + ((DeviceIndexList.DeviceIndex)x_param).Name + "'");
            }
            DeviceIndexList.DeviceIndex l_getCmd = x_param.AssociatedGetCmd;

            // Range mode reads consecutive addresses with 16 data bits each; otherwise every word
            // carries its own address in the upper bits.
            UInt16 l_nbDataWords = x_param.AssociatedGetConfigRange ? x_param.NbDataWordConfigRange : x_param.NbDataWord;
            // Holds the raw words read; the decoders below map them back to bits, by address in
            // the words or by position in range mode.
            UInt16[] l_wordsRead = new UInt16[l_nbDataWords];


            if (x_param.UserSetBlockTransfer) {
                // The block path fills l_wordsRead through out arguments, so after this call the
                // array holds the checked low 16 bits of each answer.
                this.userGetConfigBlock(ref l_wordsRead, l_getCmd.Index, x_param.AssociatedGetConfigRange);
            } else {

                // Each read waits the get command's DelayMs on top of the 1 ms base.
                UInt16 l_index = l_getCmd.Index;
                for (int i = 0; i < (l_wordsRead.Length); i++) {
                    l_wordsRead[i] = this.userGet(l_index, l_getCmd.DelayMs);
                    if (x_param.AssociatedGetConfigRange) {
                        l_index++;
                    }
                }
                // In non-range mode the address never moves, so this one extra read repeats the
                // first address and its result replaces word 0.
                if (!x_param.AssociatedGetConfigRange) {
                    l_wordsRead[0] = this.userGet(l_index, l_getCmd.DelayMs);
                }
            }
            // Range words decode by position; non-range words decode by the address in their top
            // NbAddrBits bits, which also rejects duplicates.
            if (x_param.AssociatedGetConfigRange) {
                return m_answer.userGetConfigRange(l_wordsRead, l_nbDataWords, l_getCmd.Name + "/index #" + l_getCmd.Index);
            } else {
                return m_answer.userGetConfig(l_wordsRead, x_param.NbAddrBits, l_nbDataWords, l_getCmd.Name + "/index #" + l_getCmd.Index);
            }
        }

        /// <summary>
        /// Queues 4-byte user get requests, 16 per 64-byte block, and reads an answer block the
        /// same size as each request block. Non-range mode sends Length+1 requests. Example with 16
        /// words: the full block at iBlockToSend=15 fills indices 0-15. The 1-request tail then
        /// maps to index 17-1=16, which equals Length and so lands on index 0.
        /// </summary>
        private unsafe void userGetConfigBlock(ref UInt16[] x_wordBuffer, UInt16 x_address, bool x_userGetConfigRange) {
            int l_nBytesToSend = 0;
            UInt16 l_address = x_address;

            Byte[] l_bufferToSend = new Byte[64];
            fixed (Byte* p_serialBuffer = &l_bufferToSend[0]) {
                // Non-range mode requests one word more than the buffer holds; the extra answer is
                // folded back onto index 0 below.
                int l_nbTotalBlockToSend = x_userGetConfigRange ? (x_wordBuffer.Length) : (x_wordBuffer.Length + 1);
                for (int iBlockToSend = 0; iBlockToSend < l_nbTotalBlockToSend; iBlockToSend++) {
                    Buffer.BlockCopy(m_command.userGet(l_address), 0, l_bufferToSend, l_nBytesToSend, 4);
                    if (x_userGetConfigRange) {
                        // Only range mode steps the address; non-range mode repeats the same
                        // address for every request.
                        l_address++;
                    }
                    l_nBytesToSend += 4;
                    // Exactly 16 requests per full block, so the indexing below assumes a block
                    // always ends at an iBlockToSend of the form 16n-1.
                    if (l_nBytesToSend >= 64) {
                        l_nBytesToSend = 0;
                        if (!serialWrite(l_bufferToSend, 0, 64)) {
                            throw new ProtocolException("Error during 'user get config' answer: Block write error");
                        }
                        Thread.Sleep(m_block_sleep_ms);
                        // The expected reply equals the 64 bytes just sent, one answer word per
                        // request.
                        int l_len = 64;
                        // The read reuses l_bufferToSend as the receive buffer; the next loop
                        // iteration keeps writing into whatever array readSerialBuffer returned.
                        l_bufferToSend = readSerialBuffer(ref l_len, "user get config");
                        // Decode all blocks received in l_bufferRead
                        if (l_len != l_bufferToSend.Length) {
                            throw new ProtocolException("Error during 'user get config' answer: Block read length differs from expected length");
                        }
                        for (int i = 0; i < (l_bufferToSend.Length / 4); i++) {
                            // Each 64-byte block holds 16 get words, so i=0 of a block ending at
                            // iBlockToSend=15 maps to index 0; example: iBlockToSend=31, i=3 gives
                            // 3+31-15=19.
                            int l_bufIndex = i + (iBlockToSend) - (16 - 1);
                            // In the non-range mode one extra get is sent at the end (Length+1
                            // requests); its answer lands on index 0, overwriting the first word
                            // with a re-read of the same address.
                            if (l_bufIndex == x_wordBuffer.Length) {
                                // x_address, the starting address, is what error messages report
                                // for every word in this transfer.
                                m_answer.userGet(System.BitConverter.ToUInt32(l_bufferToSend, (i * 4)), out x_wordBuffer[0], x_address);
                            } else {
                                m_answer.userGet(System.BitConverter.ToUInt32(l_bufferToSend, (i * 4)), out x_wordBuffer[l_bufIndex], x_address);
                            }
                        }
                    }
                }
                // A non-range buffer whose length is a multiple of 16 always leaves exactly one
                // extra request here.
                if (l_nBytesToSend > 0) {
                    if (!serialWrite(l_bufferToSend, 0, l_nBytesToSend)) {
                        throw new ProtocolException("Error during 'user get config' answer: Block write error");
                    }
                    Thread.Sleep(m_block_sleep_ms);
                    int l_len = l_nBytesToSend;
                    l_bufferToSend = readSerialBuffer(ref l_len, "user get config");
                    if (l_len != l_nBytesToSend) {
                        throw new ProtocolException("Error during 'user get config' answer: Block read length differs from expected length");
                    }
                    for (int i = 0; i < (l_nBytesToSend / 4); i++) {
                        // Maps the partial tail block onto the last words; example: 20 requests
                        // total, 4 in the tail, so i=0 maps to 20-4=16.
                        int l_bufIndex = i + (l_nbTotalBlockToSend) - (l_nBytesToSend / 4);
                        // Only the final extra request of non-range mode can reach this index.
                        if (l_bufIndex == x_wordBuffer.Length) {
                            m_answer.userGet(System.BitConverter.ToUInt32(l_bufferToSend, (i * 4)), out x_wordBuffer[0], x_address);
                        } else {
                            m_answer.userGet(System.BitConverter.ToUInt32(l_bufferToSend, (i * 4)), out x_wordBuffer[l_bufIndex], x_address);
                        }
                    }
                }
            }
        }

        //****************
        // ATTRIBUTES - Commands and Answers
        //****************

        private static UFE_CRC m_crc = new UFE_CRC(CRC_16_1A2EB.CRC);

        /// <summary>
        /// Shared field layout for command and answer words. The shift constants measure positions
        /// within the upper 16-bit half, which the builders then move up by m_wordBoardCmdShift.
        /// </summary>
        public class Mask {
            // MASK
            protected const byte m_wordIdShift = 12; // 28-16
            /// <summary>
            /// Board ID starts at bit 21 of the full word.
            /// </summary>
            protected const byte m_boardIdShift = 5; // 21-16
            protected const byte m_cmdIdShift = 0;   // 16-16
            /// <summary>
            /// Offset of the upper half: builders compose the word ID, board and command in 16
            /// bits, then shift left by this.
            /// </summary>
            protected const byte m_wordBoardCmdShift = 16;
            /// <summary>
            /// Sub-command field in bits 12-15 of the low half; it carries the device index in
            /// get-config answers and the user error code in user set/get answers.
            /// </summary>
            protected const byte m_subCmdIdShift = 12;

            /// <summary>
            /// Word ID in bits 28-31, board ID in 21-27 and command ID in 16-20 of every 32-bit
            /// word.
            /// </summary>
            protected const uint m_wordIdMask = 0xf000u << m_wordBoardCmdShift;    // 4bits
            protected const uint m_boardIdMask = 0x7f << 21;                 // 7bits
            protected const uint m_cmdIdMask = 0x1F << m_wordBoardCmdShift;  // 5bits
            /// <summary>
            /// Argument words reuse bits 16-27 as a 12-bit frame index, overlapping the board and
            /// command fields.
            /// </summary>
            protected const uint m_frameIndexMask = 0xFFF << 16;             // 12bits
            protected const uint m_subCmdIdMask = 0xF << 12;                 // 4bits
            protected const uint m_subCmdIdArgMask = 0x3FF;

            public static byte getWordId(uint x_word) {
                // Example: a header word 0x8xxxxxxx returns 0x8.
                return (byte)((x_word & m_wordIdMask) >> (m_wordIdShift + m_wordBoardCmdShift));
            }
        }

        /// <summary>
        /// Start and Stop are the only requests the serial thread handles.
        /// </summary>
        public enum ThreadCmdId { Start, Stop };

        /// <summary>
        /// A value-type field rewritten in place by startReadout and stopReadout before each wake
        /// of the serial thread.
        /// </summary>
        public struct ThreadCommandParam {
            public ThreadCmdId m_cmd;
            public UInt16 m_arg;
            public byte m_option;
            public bool m_startRequestOnly;
        }

        System.Threading.Thread m_serialCommandThread;
        ThreadCommandParam m_threadCmdParam;
        /// <summary>
        /// Set by startReadout and stopReadout to wake the serial thread for one request.
        /// </summary>
        AutoResetEvent m_serialThreadEvent;
        /// <summary>
        /// Set only by the serial thread after a Stop step, and waited on only by stopReadout.
        /// </summary>
        AutoResetEvent m_serialThreadFbkEvent;
        Action<string> m_serialThreadExceptionHdl;

        protected UFE_Command m_command;
        /// <summary>
        /// Every single-word builder puts 0x8 in bits 28-31, the board in bits 21-27, the command
        /// ID in bits 16-20 and the argument in the low half. Example: setDirectParam(0x0123) on
        /// board 5 gives upper half 0x8000 | 0xA0 | 0x2 = 0x80A2, so the word is 0x80A20123.
        /// </summary>
        public class UFE_Command : Mask {
            public UFE_Command() {
                this.Board = 0;
            }
            /// <summary>
            /// No range check here; the outer Board setter limits the value to 0-127 so it fits the
            /// 7-bit field.
            /// </summary>
            public byte Board { get; set; }

            /// <summary>
            /// IDs must fit the 5-bit command field; USER_SET0 to USER_SET7 span 8 to 15, selected
            /// by adding a 0-7 index.
            /// </summary>
            protected enum CmdId {
                DATA_READOUT = 0x0,
                FIRMWARE_VERSION = 0x1,
                SET_DIRECT_PARAM = 0x2,
                READ_STATUS = 0x3,
                SET_CONFIG = 0x4,
                GET_CONFIG = 0x5,
                APPLY_CONFIG = 0x6,
                USER_SET0 = 0x8,
                USER_SET7 = 0xF,
                USER_GET = 0x10,
                USER_SET_CMD = 0x11,
                GET_BOARD_ID = 0x12,
                ERROR = 0x1E,
                IDLE = 0x1F,
            }

            // CRC pwd for ValidConfig
            private readonly UInt16[] m_validConfigPwd = new UInt16[] { 0xFA5, 0xED8, 0x9CD, 0x76A, 0x1EC, 0x864, 0xF26, 0x45E };

            /// <summary>
            /// Sent as the argument of the firmware version command; firmwareVersion on the outer
            /// class decodes TOP_DESIGN_FW and LIBRARY_FW answers specially.
            /// </summary>
            public enum FirmwareVersionId {
                TOP_DESIGN_FW = 0x0,
                LIBRARY_FW = 0x1,
                HW = 0x2,
                PID = 0x3
            };

            /// <summary>
            /// The builders write these IDs as literals: 0x1 &lt;&lt; 15 in the upper half is word
            /// ID 0x8, and 0x9 &lt;&lt; 12 and 0xA &lt;&lt; 12 are the argument and trailer IDs.
            /// </summary>
            protected enum WordId {
                CMD_REQ_HEADER = 0x8,
                CMD_REQ_ARGUMENT = 0x9,
                CMD_REQ_TRAILER = 0xa,
            }


            /********************************/
            /***** Stand-alone Commands ******/

            public UInt32 idle() {
                return (((uint)((0x1 << 15) | (this.Board << 5) | (uint)CmdId.IDLE)) << 16);
            }

            public byte[] startReadout(UInt16 x_arg) {
                int l_ctrl_word_tmp = ((0x1 << 15) | (this.Board << 5) | (int)CmdId.DATA_READOUT) << 16;
                // Bit 0 is forced to 0 here; stopReadout uses the same command ID with bit 0 set
                // to 1.
                x_arg = (UInt16)(x_arg & 0xFFFE);  // Data readout argument must be even (FPGA firmware set 0 on LSB)
                // Example: x_arg 0x0005 becomes 0x0004 before it is ORed into the low half.
                l_ctrl_word_tmp = l_ctrl_word_tmp | x_arg;

                Byte[] tmp_buffer = new Byte[4];
                putWord((UInt32)l_ctrl_word_tmp, tmp_buffer);
                return tmp_buffer;
            }

            public byte[] stopReadout() {
                // Same command ID as startReadout, told apart only by bit 0 of the argument.
                int l_ctrl_word_tmp = (((0x1 << 15) | (this.Board << 5) | (int)CmdId.DATA_READOUT) << 16) | 0x0001;

                Byte[] tmp_buffer = new Byte[4];
                putWord((UInt32)l_ctrl_word_tmp, tmp_buffer);
                return tmp_buffer;
            }

            public byte[] firmwareVersion(UInt16 x_arg) {
                // x_arg is a FirmwareVersionId value, placed in the low half.
                int l_ctrl_word_tmp = (((0x1 << 15) | (this.Board << 5) | (int)CmdId.FIRMWARE_VERSION) << 16) | x_arg;

                Byte[] tmp_buffer = new Byte[4];
                putWord((UInt32)l_ctrl_word_tmp, tmp_buffer);
                return tmp_buffer;
            }

            public byte[] setDirectParam(UInt16 x_arg) {
                int l_ctrl_word_tmp = (((0x1 << 15) | (this.Board << 5) | (int)CmdId.SET_DIRECT_PARAM) << 16) | x_arg;

                Byte[] tmp_buffer = new Byte[4];
                putWord((UInt32)l_ctrl_word_tmp, tmp_buffer);
                return tmp_buffer;
            }

            public byte[] userSet(byte x_select, UInt16 x_arg) {
                // x_select is masked to 0-7, so an out-of-range value would silently wrap to
                // another command; example: 9 selects command ID 9. Callers check the range before
                // calling.
                int l_ctrl_word_tmp = (((0x1 << 15) | (this.Board << 5) | ((int)CmdId.USER_SET0 + (x_select & 0x7))) << 16) | x_arg;

                Byte[] tmp_buffer = new Byte[4];
                putWord((UInt32)l_ctrl_word_tmp, tmp_buffer);
                return tmp_buffer;
            }


            /// <summary>
            /// Produces two words in one 8-byte array: a header with x_cmd in its low half, then an
            /// argument word (word ID 0x9) with the same board and command IDs and x_arg in its low
            /// half.
            /// </summary>
            public byte[] userSetCmd(UInt16 x_cmd, UInt16 x_arg) {

                Byte[] tmp_buffer_cmd32 = new Byte[8];
                UInt32 l_ctrl_word_cmd32 = ((((uint)0x1 << 15) | ((uint)this.Board << 5) | (uint)CmdId.USER_SET_CMD) << 16) | ((uint)x_cmd);
                putWord(l_ctrl_word_cmd32, tmp_buffer_cmd32, 0);
                // The board, command ID and x_arg all sit inside this second word, so the board
                // can match it to the header.
                UInt32 l_ctrl_word_arg32 = ((((uint)0x9 << 12) | ((uint)this.Board << 5) | (uint)CmdId.USER_SET_CMD) << 16) | ((uint)x_arg);
                putWord(l_ctrl_word_arg32, tmp_buffer_cmd32, 4);
                return tmp_buffer_cmd32;
            }

            public byte[] userGet(UInt16 x_addr) {
                // x_addr fills the whole low half, so the full 16-bit address range is accepted.
                int l_ctrl_word_tmp = (((0x1 << 15) | (this.Board << 5) | (int)CmdId.USER_GET) << 16) | x_addr;

                Byte[] tmp_buffer = new Byte[4];
                putWord((UInt32)l_ctrl_word_tmp, tmp_buffer);
                return tmp_buffer;
            }

            public byte[] readStatus() {
                // The argument is always zero.
                int l_ctrl_word_tmp = (((0x1 << 15) | (this.Board << 5) | (int)CmdId.READ_STATUS) << 16) | 0x0000;

                Byte[] tmp_buffer = new Byte[4];
                putWord((UInt32)l_ctrl_word_tmp, tmp_buffer);
                return tmp_buffer;
            }

            public byte[] getBoardId() {
                // Sent with board field 0; the answer's board ID is not checked for this command,
                // so a board at any address can reply.
                int l_ctrl_word_tmp = (0x1 << 31) | ((int)CmdId.GET_BOARD_ID << 16) | 0x0000;

                Byte[] tmp_buffer = new Byte[4];
                putWord((UInt32)l_ctrl_word_tmp, tmp_buffer);
                return tmp_buffer;
            }

            public byte[] validConfig(byte x_device) {
                // Uses the SET_CONFIG command ID, with the low half given by the device and table
                // value instead of a length.
                int l_ctrl_word = (((0x1 << 15) | (this.Board << 5) | (int)CmdId.SET_CONFIG) << 16) | 0x0000;
                // Low 16 bits: bit 15 set, the device in bits 12-14 and a per-device 12-bit value
                // from m_validConfigPwd.
                int pwd = ((x_device & 0x7) | 0x8) << 12;
                // Masking with 0x7 keeps the table index within its eight entries.
                pwd = pwd | m_validConfigPwd[x_device & 0x7];

                int l_ctrl_word_tmp = l_ctrl_word | pwd;

                Byte[] tmp_buffer = new Byte[4];
                putWord((UInt32)l_ctrl_word_tmp, tmp_buffer);
                return tmp_buffer;
            }

            public byte[] getConfig(byte x_device) {
                // Only the low 3 bits of x_device are sent; the answer must echo them in the
                // sub-command field.
                int l_ctrl_word_tmp = (((0x1 << 15) | (this.Board << 5) | (int)CmdId.GET_CONFIG) << 16) | (x_device & 0x7);

                Byte[] tmp_buffer = new Byte[4];
                putWord((UInt32)l_ctrl_word_tmp, tmp_buffer);
                return tmp_buffer;
            }

            public byte[] applyConfig(byte x_devices) {
                // Each of the 8 flag bits is placed directly in the low half, so the board may act
                // on several devices in one command.
                int l_ctrl_word_tmp = (((0x1 << 15) | (this.Board << 5) | (int)CmdId.APPLY_CONFIG) << 16) | x_devices;

                Byte[] tmp_buffer = new Byte[4];
                putWord((UInt32)l_ctrl_word_tmp, tmp_buffer);
                return tmp_buffer;
            }

            /********************************/
            /******** Block Commands *********/

            public byte[] sendConfig(byte x_device, int[] x_configBuffer, UInt16 x_nbArgLength, UInt16 x_crc) {
                // One word each for the header and trailer, plus one per 16-bit argument.
                Byte[] tmp_buffer = new Byte[(x_nbArgLength + 2) * 4];

                // Two arguments per int; example: ArgLen 40 allows at most 20 ints.
                if (x_configBuffer.Length > (x_nbArgLength / 2)) {
                    throw new ProtocolException(string.Format("Data buffer filled from FEBconfig structure has a length '{0}' greater than FPGA firmware config. memory '{1}'",
                        x_configBuffer.Length, x_nbArgLength / 2));
                }
                // ArgLen is packed into the 12 low bits of the header word and the frame index
                // field is 12 bits wide, so it must stay below 4096.
                if (x_nbArgLength >= 0x1000) {
                    throw new ProtocolException(string.Format("Send Config Argument Length ({0}) must be lower than 4096", x_nbArgLength));
                }

                // Header layout: word ID 0x8, board and SET_CONFIG in the upper half; the device
                // in bits 12-14 and ArgLen in bits 0-11. Example: board 1, device 3, ArgLen 40
                // gives 0x80243028.
                uint l_ctrl_word_tmp = (((0x1 << 15) | ((uint)this.Board << 5) | (uint)CmdId.SET_CONFIG) << 16);
                l_ctrl_word_tmp |= ((uint)(x_device & 0x7) << 12);
                l_ctrl_word_tmp |= (uint)x_nbArgLength;
                putWord(l_ctrl_word_tmp, tmp_buffer);

                // k indexes each 16-bit argument in order, and each word goes at byte (k+1)*4,
                // right after the header.
                for (UInt16 k = 0; k < x_nbArgLength; k++) {
                    // Argument frame: word ID 0x9 in bits 28-31 and the frame index k in bits
                    // 16-27, with no board or command ID.
                    l_ctrl_word_tmp = (((uint)0x9 << 12) | k) << 16;

                    // Even k takes the low half of int k/2 and odd k its high half; example:
                    // 0x12345678 sends 0x5678, then 0x1234.
                    if ((k & 1) == 0) {
                        l_ctrl_word_tmp |= (((uint)(x_configBuffer[k / 2] & 0xFFFF)) << 0);
                    } else {
                        // The cast to uint comes before the shift, so a negative int shifts in
                        // zeros instead of sign bits.
                        l_ctrl_word_tmp |= (((uint)x_configBuffer[k / 2] >> 16) << 0);
                    }
                    putWord(l_ctrl_word_tmp, tmp_buffer, (k + 1) * 4);
                }

                // Trailer word ID 0xA with the board and command IDs; its low 16 bits carry the
                // CRC checked by the board.
                l_ctrl_word_tmp = ((((uint)0xA << 12) | ((uint)this.Board << 5) | (uint)CmdId.SET_CONFIG) << 16);
                // x_crc fills the whole low half, which the board compares with its own CRC.
                l_ctrl_word_tmp |= x_crc;
                // The trailer lands last, at word ArgLen+1.
                putWord(l_ctrl_word_tmp, tmp_buffer, (x_nbArgLength + 1) * 4);

                return tmp_buffer;
            }

            /// <summary>
            /// Fills each word with data bits LSB first and puts the word's own index in the top
            /// x_nbAddrBits bits. Example: 4 address bits, 30 bits and 3 words give bits 0-11 in
            /// word 0, bits 12-23 in word 1 with 0x1000, and bits 24-29 in the low 6 bits of word 2
            /// with 0x2000.
            /// </summary>
            public UInt16[] userSetConfig(BitArray x_configArray, byte x_nbAddrBits, UInt16 x_nbDataWord) {
                // At least one data bit must remain, so up to 14 address bits are allowed.
                if ((x_nbAddrBits + 1) >= 16) {
                    throw new ProtocolException(string.Format("Number of address bits '{0}' for User Set is too big ", x_nbAddrBits));
                }
                // A zero word count would yield an empty array and send nothing.
                if (x_nbDataWord == 0) {
                    throw new ProtocolException("Number of words for User Set can't be zero");
                }

                // With 0 address bits all 16 bits carry data, and i << 16 masked to 16 bits adds
                // no address.
                byte l_nbDataBits = (byte)(16 - x_nbAddrBits);

                // The bit array may be shorter than the words can hold; the trailing words then
                // carry their address only.
                if (x_configArray.Length > (l_nbDataBits * x_nbDataWord)) {
                    throw new ProtocolException(string.Format("Data Array filled from FEBconfig structure has a size of '{0}' bits", x_configArray.Length) +
                         string.Format(" greater than User Set config. maximum overall buffer size '{0}'", (l_nbDataBits * x_nbDataWord)));
                }


                UInt16[] l_outputBuffer = new UInt16[x_nbDataWord];
                int l_configArrayWriteIndex = 0;

                for (UInt16 i = 0; i < x_nbDataWord; i++) {
                    // Word i carries its own index i in the top x_nbAddrBits bits, so the board
                    // can place it; example: 4 address bits leaves 12 data bits, word 3 starts as
                    // 0x3000.
                    int l_val = ((i << l_nbDataBits) & 0xFFFF);
                    // Stops filling once the bit array is used up; later words are sent with
                    // only their address bits set.
                    for (int j = 0; j < l_nbDataBits && l_configArrayWriteIndex < x_configArray.Length; j++) {
                        l_val |= ((x_configArray.Get(l_configArrayWriteIndex) == true ? 1 : 0) << j);
                        l_configArrayWriteIndex++;
                    }
                    l_outputBuffer[i] = (UInt16)l_val;
                }
                return l_outputBuffer;
            }

            /// <summary>
            /// Packs 16 data bits per word, LSB first, with no address field, because in range mode
            /// the index the word is sent to gives its place. Example: 20 bits in 2 words put bits
            /// 0-15 in word 0 and bits 16-19 in the low 4 bits of word 1.
            /// </summary>
            public UInt16[] userSetConfigRange(BitArray x_configArray, UInt16 x_nbDataWord) {
                if (x_nbDataWord == 0) {
                    throw new ProtocolException("Number of words for User Set can't be zero");
                }
                if (x_configArray.Length > 16 * x_nbDataWord) {
                    throw new ProtocolException(string.Format("Data Array filled from FEBconfig structure has a size of '{0}' bits", x_configArray.Length) +
                         string.Format(" greater than User Set config. maximum overall buffer size '{0}'", (16 * x_nbDataWord)));
                }

                UInt16[] l_outputBuffer = new UInt16[x_nbDataWord];
                int l_configArrayWriteIndex = 0;

                for (UInt16 i = 0; i < x_nbDataWord; i++) {
                    int l_val = 0;
                    for (int j = 0; j < 16 && l_configArrayWriteIndex < x_configArray.Length; j++) {
                        l_val |= ((x_configArray.Get(l_configArrayWriteIndex) == true ? 1 : 0) << j);
                        l_configArrayWriteIndex++;
                    }
                    l_outputBuffer[i] = (UInt16)l_val;
                }
                return l_outputBuffer;
            }
        }

        protected UFE_Answer m_answer;
        /// <summary>
        /// Checks each answer word against the board ID, the command's error bits and, for set-type
        /// commands, the expected echo; on any mismatch it flushes through m_flush and throws. It
        /// also decodes the multi-word get-config answer and turns user get words back into bits.
        /// </summary>
        public class UFE_Answer : Mask {
            public byte Board { get; set; }

            /// <summary>
            /// The flush action is stored once and used for every failed check of this instance.
            /// </summary>
            public UFE_Answer(Action x_flush) {
                m_flush = x_flush;
                this.Board = 0;
            }
            Action m_flush;

            /// <summary>
            /// Must match UFE_Command's IDs, since x_id chooses which checks apply to an answer.
            /// </summary>
            protected enum CmdId {
                DATA_READOUT = 0x0,
                FIRMWARE_VERSION = 0x1,
                SET_DIRECT_PARAM = 0x2,
                READ_STATUS = 0x3,
                SET_CONFIG = 0x4,
                GET_CONFIG = 0x5,
                APPLY_CONFIG = 0x6,
                USER_SET0 = 0x8,
                USER_SET7 = 0xF,
                USER_GET = 0x10,
                USER_SET_CMD = 0x11,
                GET_BOARD_ID = 0x12,
                ERROR = 0x1E,
                IDLE = 0x1F,
            }

            /// <summary>
            /// Names the error-answer bits that strCheckError tests as literal masks: bits 0-3 for
            /// frame errors, bits 13 and 14 for config errors.
            /// </summary>
            private enum Error {
                WRONG_WORD_ID_BIT = 0x1,
                WRONG_CMD_ID_BIT = 0x2,
                WRONG_SUB_CMD_ID_BIT = 0x4,
                WRONG_FRAME_INDEX_BIT = 0x8,
                WRONG_VALID_WORD_BIT = 0x2000,
                WRONG_CRC_DEV_BIT = 0x4000,
            }

            /// <summary>
            /// Values 0x0-0x7 tag readout data words; command answers use only 0x8-0xa, which are
            /// the ones checked here.
            /// </summary>
            protected enum WordId {
                SPILL_HEADER = 0x0,
                EVENT_HEADER = 0x1,
                HIT_TIME = 0x2,
                HIT_AMPLITUDE = 0x3,
                EVENT_TRAILER1 = 0x4,
                EVENT_TRAILER2 = 0x5,
                SPILL_TRAILER1 = 0x6,
                SPILL_TRAILER2 = 0x7,
                CMD_ANS_HEADER = 0x8,
                CMD_ANS_ARGUMENT = 0x9,
                CMD_ANS_TRAILER = 0xa,
            }

            /// <summary>
            /// x_param is the expected echo for set-type commands, or the address or index used to
            /// name the device for user get and set cmd errors.
            /// </summary>
            protected void checkError(UInt32 x_word, CmdId x_id, UInt16 x_param, String x_name, UInt16 x_address = 0) {
                string l_errorMessage = strCheckError(x_word, x_id, x_param, x_name, x_address);
                if (l_errorMessage != null) {
                    // The flush runs before throwing so stale bytes from the failed exchange do
                    // not shift the next answer.
                    m_flush();
                    throw new ProtocolException(l_errorMessage);
                }
            }

            /// <summary>
            /// Returns null on success or the error text. The order of checks is header word ID,
            /// then board ID (skipped for GET_BOARD_ID), then either the error bits of an ERROR-ID
            /// answer or the echo check of a normal answer.
            /// </summary>
            protected string strCheckError(UInt32 x_word, CmdId x_id, UInt16 x_param, String x_name, UInt16 x_address) {
                uint l_matchWord;

                // The header ID is compared at its full-word position, 0x8 << 28.
                l_matchWord = (uint)WordId.CMD_ANS_HEADER << (m_wordIdShift + m_wordBoardCmdShift);
                if ((x_word & m_wordIdMask) != l_matchWord) {
                    return string.Format("Error from FPGA '{0}' answer : Wrong header word ID received from FPGA : '0x{1:X}' received / '0x{2:X}' expected",
                        x_name, x_word & m_wordIdMask, l_matchWord);  // X_Format for forcing hex conversion
                }
                // In case of x_id CmdId.GET_BOARD_ID does not check the BOARD ID because FPGA return BOARD ID < 128
                if (x_id != CmdId.GET_BOARD_ID) {
                    // The board must match this checker's Board, which the outer Board setter
                    // keeps equal to the command builder's.
                    l_matchWord = (uint)(this.Board) << (m_boardIdShift + m_wordBoardCmdShift);
                    if ((x_word & m_boardIdMask) != l_matchWord) {
                        return string.Format("Error from FPGA '{0}' answer : Wrong board ID received from FPGA : '0x{1:X}' received / '0x{2:X}' expected",
                            x_name, x_word & m_boardIdMask, l_matchWord);  // X_Format for forcing hex conversion
                    }
                }

                l_matchWord = (uint)CmdId.ERROR << m_wordBoardCmdShift;
                // An ERROR command ID in the answer means the low bits are error flags rather than
                // a payload.
                if ((x_word & m_cmdIdMask) == l_matchWord) {
                    // Check cmd Error bits
                    if ((x_word & (1 << 0)) == (1 << 0)) {
                        return "Error from FPGA '" + x_name + "' answer : Wrong word ID sent by host";
                    }
                    if ((x_word & (1 << 1)) == (1 << 1)) {
                        return "Error from FPGA '" + x_name + "' answer : Wrong cmd ID sent by host";
                    }
                    if ((x_word & (1 << 2)) == (1 << 2)) {
                        return "Error from FPGA '" + x_name + "' answer : Wrong sub-cmd ID sent by host";
                    }
                    if ((x_word & (1 << 3)) == (1 << 3)) {
                        return "Error from FPGA '" + x_name + "' answer : Wrong frame index sent by host";
                    }
                    // Check per command sup-error bits
                    switch (x_id) {
                        // Zero low bits mean a timeout, bit 13 a wrong valid word and bit 14 a
                        // wrong CRC.
                        case CmdId.SET_CONFIG: {
                                // An error answer with all 16 low bits clear is read as a timeout
                                // on the board side.
                                if ((x_word & (UInt32)(0xffff << (int)(0 * 4))) == 0) {
                                    return "Error from FPGA '" + x_name + "' answer : Timeout while waiting for a frame argument or a trailer";
                                }
                                if ((x_word & (1 << 13)) == (1 << 13)) {
                                    return "Error from FPGA '" + x_name + "' answer : Wrong valid word sent by host";
                                }
                                if ((x_word & (1 << 14)) == (1 << 14)) {
                                    return "Error from FPGA '" + x_name + "' answer : Wrong CRC sent by host";
                                }
                            }
                            break;
                        // The mask 0xff0 picks bits 4-11, the apply state machine code; example:
                        // low half 0x0230 reports 0x230.
                        case CmdId.APPLY_CONFIG: {
                                if ((x_word & (UInt32)(0xffff << (int)(0 * 4))) == 0) {
                                    return "Error from FPGA '" + x_name + "' answer : Timeout while waiting for an acknowledge from FPGA apply state machine";
                                }
                                if ((x_word & (1 << 13)) == (1 << 13)) {
                                    return "Error from FPGA '" + x_name + "' answer : Valid word not validated by host";
                                }
                                // Tested after the timeout and valid-word checks, so those take
                                // precedence.
                                if ((x_word & 0xff0) > 0) {
                                    return string.Format("Error from FPGA '{0}' answer : Apply config error on state machine answer = 0x{1:X}", x_name, (x_word & 0xff0));
                                }
                            }
                            break;
                        case CmdId.GET_CONFIG: {
                                if ((x_word & (1 << 14)) == (1 << 14)) {
                                    return "Error from FPGA '" + x_name + "' answer : Wrong device requested by host";
                                }
                            }
                            break;
                        // All eight user set command IDs share one branch; the index reported is
                        // the ID minus USER_SET0.
                        case CmdId.USER_SET0:
                        case CmdId.USER_SET0 + 1:
                        case CmdId.USER_SET0 + 2:
                        case CmdId.USER_SET0 + 3:
                        case CmdId.USER_SET0 + 4:
                        case CmdId.USER_SET0 + 5:
                        case CmdId.USER_SET0 + 6:
                        case CmdId.USER_SET7: {
                                if ((x_word & (UInt32)(0xffff << (int)(0 * 4))) == 0) {
                                    return "Error from FPGA '" + x_name + "' answer : Timeout while waiting for an acknowledge from FPGA User Set state machine";
                                }
                                // Bits 4-11 form the user set field, shown shifted down 4, and
                                // bits 12-15 the sub-command looked up in the device's UserError
                                // table. Example: low half 0x3050 gives field 0x05 and sub-command
                                // 3.
                                if ((x_word & 0xff0) > 0) {
                                    byte l_subCmd = (byte)((x_word & m_subCmdIdMask) >> (m_subCmdIdShift));
                                    int l_index = (int)x_id - (int)CmdId.USER_SET0;
                                    DeviceIndexList.UserSetCommand l_userSet = null;
                                    try {
                                        // First throws when no entry matches; the empty catch
                                        // leaves the device unknown and the message shows "?".
                                        l_userSet = (DeviceIndexList.UserSetCommand)DeviceIndexList.UserSetList.Devices.First(l_u => (l_u.Index == l_index));
                                    } catch {
                                    }
                                    string l_errorText = null;
                                    // The null-conditional skips the lookup when no device
                                    // matched; l_errorText then stays null and the raw code is
                                    // shown as unknown.
                                    l_userSet?.UserError.TryGetValue(l_subCmd, out l_errorText);
                                    string l_deviceName = l_userSet == null ? "?" : (((DeviceIndexList.DeviceIndex)l_userSet).Name);
                                    if (l_errorText == null) {
                                        return string.Format("Error from FPGA '{0}' answer : User Set error on state machine answer : "
                                            + "UsrSetField = 0x'{1:X}', device '{2}' (index={3}) returns unknown user error = '{4}'", x_name, (x_word & 0xff0) >> 4, l_deviceName, l_index, l_subCmd);
                                    } else {
                                        return string.Format("Error from FPGA '{0}' answer : User Set error on state machine answer : "
                                            + "UsrSetField = 0x'{1:X}', device '{2}' (index={3} returns user error = '{4}'", x_name, (x_word & 0xff0) >> 4, l_deviceName, l_index, l_errorText);
                                    }

                                }

                            }
                            break;
                        // Only bit 4 marks a device error here; the sub-command in bits 12-15 is
                        // the code looked up by index x_param.
                        case CmdId.USER_SET_CMD: {
                                if ((x_word & (UInt32)(0xffff << (int)(0 * 4))) == 0) {
                                    return "Error from FPGA '" + x_name + "' answer : Timeout while waiting for the 2nd frame or an acknowledge from FPGA User Set Cmd state machine";
                                }
                                if ((x_word & (1 << 4)) == (1 << 4)) {
                                    byte l_subCmd = (byte)((x_word & m_subCmdIdMask) >> (m_subCmdIdShift));
                                    DeviceIndexList.UserSetCmdCommand l_userSetCmd = null;
                                    try {
                                        l_userSetCmd = (DeviceIndexList.UserSetCmdCommand)DeviceIndexList.UserSetCmdList.Devices.First(l_u => (l_u.Index == x_param));
                                    } catch {
                                    }
                                    string l_errorText = null;
                                    l_userSetCmd?.UserError.TryGetValue(l_subCmd, out l_errorText);
                                    string l_deviceName = l_userSetCmd == null ? "?" : (((DeviceIndexList.DeviceIndex)l_userSetCmd).Name);
                                    if (l_errorText == null) {
                                        return string.Format("Error from FPGA '{0}' answer : User Set Cmd error on state machine answer, "
                                            + "device '{1}' (index={2}) returns unknown user error = '{3}'", x_name, l_deviceName, x_address, l_subCmd);
                                    } else {
                                        return string.Format("Error from FPGA '{0}' answer : User Set Cmd error on state machine answer, "
                                            + "device '{1}' (index={2}) returns user error = '{3}'", x_name, l_deviceName, x_address, l_errorText);
                                    }

                                }
                            }
                            break;
                        case CmdId.USER_GET: {
                                if ((x_word & (UInt32)(0xffff << (int)(0 * 4))) == 0) {
                                    return "Error from FPGA '" + x_name + "' answer : Timeout while waiting for an acknowledge from FPGA User Get state machine";
                                }
                                // Same decoding as set cmd; for user get, x_param is the requested
                                // address.
                                if ((x_word & (1 << 4)) == (1 << 4)) {
                                    byte l_subCmd = (byte)((x_word & m_subCmdIdMask) >> (m_subCmdIdShift));
                                    DeviceIndexList.UserGetCommand l_userGetCmd = null;
                                    try {
                                        l_userGetCmd = (DeviceIndexList.UserGetCommand)DeviceIndexList.UserGetList.Devices.First(l_u => (l_u.Index == x_param));
                                    } catch {
                                    }
                                    string l_errorText = null;
                                    l_userGetCmd?.UserError.TryGetValue(l_subCmd, out l_errorText);
                                    string l_deviceName = l_userGetCmd == null ? "?" : (((DeviceIndexList.DeviceIndex)l_userGetCmd).Name);
                                    if (l_errorText == null) {
                                        return string.Format("Error from FPGA '{0}' answer : User Get Cmd error on state machine answer, "
                                            + "device '{1}' (index={2}) returns unknown user error = '{3}'", x_name, l_deviceName, x_address, l_subCmd);
                                    } else {
                                        return string.Format("Error from FPGA '{0}' answer : User Get Cmd error on state machine answer, "
                                            + "device '{1}' (index={2}) returns user error = '{3}'", x_name, l_deviceName, x_address, l_errorText);
                                    }

                                }
                            }
                            break;
                        // An ERROR answer to any other command, such as set direct param or read
                        // status, gets this generic message.
                        default: return "Error from FPGA '" + x_name + "' answer : Unknown error on state machine answer";
                    }
                    // Ok !! - If no error was detected previously
                } else {
                    // Normal answers: set-type commands must echo x_param in the low half, while
                    // reads carry a payload and only need the checks above.
                    switch (x_id) {
                        case CmdId.DATA_READOUT:
                        case CmdId.SET_DIRECT_PARAM:
                        case CmdId.SET_CONFIG:
                        case CmdId.APPLY_CONFIG:
                        case CmdId.USER_SET0:
                        case CmdId.USER_SET0 + 1:
                        case CmdId.USER_SET0 + 2:
                        case CmdId.USER_SET0 + 3:
                        case CmdId.USER_SET0 + 4:
                        case CmdId.USER_SET0 + 5:
                        case CmdId.USER_SET0 + 6:
                        case CmdId.USER_SET7:
                        case CmdId.USER_SET_CMD: {
                                UInt16 l_dPramResult = (UInt16)(x_word & 0x0000FFFF);
                                // Success answers must echo the expected 16-bit value; for user
                                // get this is skipped, since the payload is the read value.
                                if (l_dPramResult != x_param) {  // NOTE: x_param is the expected answer in USER_SET and USER_SET_CMD commmands
                                    return string.Format("Error from FPGA '{0}' answer : User parameter answer '{1}' differs from expected answer '{2}'", x_name, l_dPramResult, x_param);
                                }
                            }
                            break;
                        // Placement of this default among the cases does not matter; it catches
                        // any command ID not listed.
                        default: return "Error from FPGA '" + x_name + "' answer : Unknown error on state machine answer (unknown cmd ID)";
                        case CmdId.FIRMWARE_VERSION: break;
                        case CmdId.READ_STATUS: break;
                        case CmdId.GET_CONFIG: break;
                        case CmdId.USER_GET: break;
                        case CmdId.GET_BOARD_ID: break;
                    }
                }
                return null;

            }

            /// <summary>
            /// Both readout directions check the same DATA_READOUT echo; x_param is 1 for stop, as
            /// the outer stopReadout sets.
            /// </summary>
            public void stopReadout(UInt32 x_word, UInt16 x_param) {
                checkError(x_word, CmdId.DATA_READOUT, x_param, "stop readout");
            }

            public void startReadout(UInt32 x_word, UInt16 x_param) {
                checkError(x_word, CmdId.DATA_READOUT, x_param, "start readout");
            }

            /// <summary>
            /// No echo is checked; the caller decodes the payload after this returns.
            /// </summary>
            internal void firmwareVersion(UInt32 x_word) {
                checkError(x_word, CmdId.FIRMWARE_VERSION, 0, "firmware version");
            }

            public void setDirectParam(UInt32 x_word, UInt16 x_param) {
                checkError(x_word, CmdId.SET_DIRECT_PARAM, x_param, "set direct param");
            }

            /// <summary>
            /// x_select picks which user set branch of strCheckError applies and the index reported
            /// in errors.
            /// </summary>
            public void userSet(byte x_select, UInt32 x_word, UInt16 x_param) {
                checkError(x_word, (CmdId.USER_SET0 + (x_select & 0x7)), x_param, "set user");
            }

            public void userSetCmd(UInt32 x_word, UInt16 x_param, UInt16 x_address) {
                checkError(x_word, CmdId.USER_SET_CMD, x_param, "set user cmd", x_address);
            }

            /// <summary>
            /// x_arg is assigned only when no exception is thrown, so an out array element keeps
            /// its prior value on failure.
            /// </summary>
            public void userGet(UInt32 x_word, out UInt16 x_arg, UInt16 x_address) {
                checkError(x_word, CmdId.USER_GET, x_address, "get user", x_address);
                x_arg = (ushort)(x_word & 0x0000FFFF);
            }

            public void readStatus(UInt32 x_word, out UInt16 x_arg) {
                checkError(x_word, CmdId.READ_STATUS, 0, "read status");
                x_arg = (ushort)(x_word & 0x0000FFFF);
            }

            public void getBoardId(UInt32 x_word, out UInt16 x_arg) {
                checkError(x_word, CmdId.GET_BOARD_ID, 0, "get board ID");
                x_arg = (ushort)(x_word & 0x0000FFFF);
            }

            /// <summary>
            /// Used both by sendConfig, which expects the CRC echo, and by validConfig, which
            /// expects its own command low half.
            /// </summary>
            public void setConfig(UInt32 x_word, UInt16 x_param) {
                checkError(x_word, CmdId.SET_CONFIG, x_param, "set config");
            }

            /// <summary>
            /// x_param is the device flags, which the answer must echo.
            /// </summary>
            public void applyConfig(UInt32 x_word, UInt16 x_param) {
                checkError(x_word, CmdId.APPLY_CONFIG, x_param, "apply config");
            }

            /// <summary>
            /// Decodes a get-config answer with the same layout as the sent frame. Example: ArgLen
            /// 4 expects 24 bytes: header at 0, four argument words at 4-16, trailer at 20; the
            /// result holds 2 ints. Each argument word's ID and frame index are checked, then the
            /// trailer's ID, board, command and CRC.
            /// </summary>
            public int[] getConfig(byte[] x_buffer, UInt16 x_len, UInt16 x_nbArgLength, byte x_device) {

                // Two 16-bit arguments per int, so ArgLen is expected to be even; an odd ArgLen
                // drops the last argument.
                int[] l_rxArg = new int[x_nbArgLength / 2];
                UInt32 l_word;

                // Same 12-bit limit as sendConfig, since the frame index of each argument word
                // cannot exceed 0xFFF.
                if (x_nbArgLength >= 0x1000) {
                    throw new ProtocolException(string.Format("Get Config Argument Length ({0}) must be lower than 4096", x_nbArgLength));
                }

                // A 1-byte answer is treated as an error word; a single byte can hold no header
                // ID, so checkError always throws here.
                if (x_len == 1) {
                    // The single byte widens to a 32-bit word whose upper bits are zero.
                    checkError(x_buffer[0], CmdId.GET_CONFIG, 0, "get config");
                } else if (x_len != ((x_nbArgLength + 2) * 4))   // Answer to get config command: 2+(NbArgLength/2) * 32bits word
                  {
                    throw new ProtocolException(string.Format("Error from FPGA 'get config' answer : buffer received from USB has a length '{0}' "
                        + "different than FEBconfig structure '{1}'", x_len, (x_nbArgLength + 2) * 4));
                } else {
                    /* Check the word for the first frame */
                    l_word = System.BitConverter.ToUInt32(x_buffer, 0);

                    /* check the error word */
                    checkError(l_word, CmdId.GET_CONFIG, 0, "get config");

                    /* check the device */
                    if (((l_word & m_subCmdIdMask) >> (m_subCmdIdShift)) != x_device) {
                        // The device echo sits in the sub-command bits of the header's low half.
                        throw new ProtocolException(string.Format("Error from FPGA 'get config' answer : Wrong sub-cmd ID received from FPGA : "
                            + "'0x{0:X}' received", l_word));
                    }

                    /* decode the config */
                    for (ushort j = 0; j < x_nbArgLength; j++) {
                        // Each argument word must carry word ID 0x9 in bits 28-31.
                        uint l_matchWord = (uint)WordId.CMD_ANS_ARGUMENT << (m_wordIdShift + m_wordBoardCmdShift);
                        // Argument j sits right after the header, at byte (j+1)*4.
                        l_word = System.BitConverter.ToUInt32(x_buffer, (j + 1) * 4);
                        if ((l_word & m_wordIdMask) != l_matchWord) {
                            throw new ProtocolException(string.Format("Error from FPGA 'get config' answer : Wrong argument word ID received "
                                + "from FPGA : '0x{0:X}' received / '0x{1:X}' expected", l_word & m_wordIdMask, l_matchWord));
                        }

                        // The frame index sits in bits 16-27 and must equal the argument position
                        // j, catching lost or reordered frames.
                        if (((l_word & m_frameIndexMask) >> 16) != j) {
                            throw new ProtocolException(string.Format("Error from FPGA 'get config' answer : Wrong frame index received from "
                                + "FPGA : '0x{0:X}' received / '0x{1:X}' expected", (l_word & m_frameIndexMask), j));
                        }

                        // Even frames assign the low half, clearing the int, so the following odd
                        // frame's OR only adds the upper half.
                        if ((j & 0x0001) == 0) {
                            l_rxArg[j >> 1] = (int)((l_word) & 0xFFFF);
                        } else {
                            // Odd frames carry the upper 16 bits; the shift drops the word/frame
                            // header bits, so only the argument half reaches the top of the int.
                            l_rxArg[j >> 1] |= (int)((l_word << 16));
                        }
                    }

                    // Check trailer
                    uint l_trailerMatchWord = (uint)WordId.CMD_ANS_TRAILER << (m_wordIdShift + m_wordBoardCmdShift);
                    // The trailer is the last word, at byte (ArgLen+1)*4.
                    l_word = System.BitConverter.ToUInt32(x_buffer, (x_nbArgLength + 1) * 4);
                    if ((l_word & m_wordIdMask) != l_trailerMatchWord) {
                        throw new ProtocolException(string.Format("Error from FPGA 'get config' answer : Wrong trailer word ID received from FPGA : "
                            + "'0x{0:X}' received / '0x{1:X}' expected", l_word & m_wordIdMask, l_trailerMatchWord));
                    }

                    // Unlike the header, the trailer's board is compared directly here rather than
                    // through checkError.
                    l_trailerMatchWord = (uint)(this.Board) << (m_boardIdShift + m_wordBoardCmdShift);
                    if ((l_word & m_boardIdMask) != l_trailerMatchWord) {
                        throw new ProtocolException(string.Format("Error from FPGA 'get config' answer : Wrong board ID received from FPGA : "
                            + "'0x{0:X}' received / '0x{1:X}' expected", (l_word & m_boardIdMask), l_trailerMatchWord));
                    }

                    // The trailer must carry the GET_CONFIG command ID in bits 16-20.
                    l_trailerMatchWord = (uint)CmdId.GET_CONFIG << m_wordBoardCmdShift;
                    if ((l_word & m_cmdIdMask) != l_trailerMatchWord) {
                        throw new ProtocolException(string.Format("Error from FPGA 'get config' answer : Wrong command ID received from FPGA : "
                            + "'0x{0:X}' received / '0x{1:X}' expected", l_word, l_trailerMatchWord));
                    }

                    // Two bytes per argument, the same byte count sendConfig hashes.
                    int l_configLen = x_nbArgLength * 2;

                    byte[] l_crcBuffer = new byte[l_configLen];

                    // Copies ArgLen*2 bytes, which is exactly the size of l_rxArg (ArgLen/2 ints
                    // of 4 bytes), in the same layout sendConfig hashes, so the CRCs match.
                    Buffer.BlockCopy(l_rxArg, 0, l_crcBuffer, 0, l_configLen);
                    // Uses the same static UFE_CRC as sendConfig, truncated to 16 bits in the same
                    // way.
                    UInt16 l_crcCompute = (UInt16)m_crc.crc(l_crcBuffer);

                    // The trailer's low 16 bits carry the board's CRC; it is compared with a CRC
                    // recomputed over the decoded arguments, so a change to either side of the
                    // packing breaks every read-back.
                    if ((UInt16)l_word != l_crcCompute) {
                        throw new ProtocolException(string.Format("Error from FPGA 'get config' answer : CRC received differs from CRC computed : "
                            + "'0x{0:X}' received / '0x{1:X}' computed", (UInt16)l_word, l_crcCompute));
                    }
                }
                // Returns a copy of the decoded array; after a failed check nothing is returned,
                // since each check throws.
                return (int[])l_rxArg.Clone();
            }

            /// <summary>
            /// Reverses userSetConfig: each word's top x_nbAddrBits bits give its slot, so words
            /// may arrive in any order, and a repeated address throws. Example: 4 address bits and
            /// word 0x2ABC give address 2, with data 0xABC written to bits 24-35, LSB first.
            /// </summary>
            public BitArray userGetConfig(UInt16[] x_configBuffer, byte x_nbAddrBits, UInt16 x_nbDataWord, string x_userGetConfigText) {
                if ((x_nbAddrBits + 1) >= 16) {
                    throw new ProtocolException(string.Format("Number of address bits '{0}' for User Get ({1}) is too big ", x_nbAddrBits, x_userGetConfigText));
                }
                if (x_nbDataWord == 0) {
                    throw new ProtocolException("Number of words for User Get (" + x_userGetConfigText + ") can't be zero");
                }
                // The buffer must hold exactly one word per expected address.
                if (x_configBuffer.Length != x_nbDataWord) {
                    throw new ProtocolException(string.Format("Data buffer filled from FEBconfig structure has a size of '{0}' bits", x_configBuffer.Length) +
                        string.Format(" different than User Get config. Array to be read '{0}', ({1})", x_nbDataWord, x_userGetConfigText));
                }

                // With 0 address bits every word decodes to address 0, so a second word is
                // rejected as a duplicate.
                int l_nbDataBits = 16 - x_nbAddrBits;

                // Sized for every data bit of every word, matching the capacity userSetConfig
                // packs into.
                BitArray l_configBits = new BitArray(l_nbDataBits * x_nbDataWord);
                // Remembers each decoded address so later words can be checked against all earlier
                // ones.
                int[] l_readIndex = new int[x_nbDataWord];

                for (UInt16 i = 0; i < x_nbDataWord; i++) {
                    // Compute address of returned UserGetWord[i]  (address provided in upper bits of returned words)
                    l_readIndex[i] = (x_configBuffer[i] >> l_nbDataBits);
                    // Check address to verify if they are not duplicated (may occur if a spilled read is missing the returned words)
                    for (int dest = 0; dest < i; dest++) {
                        // Comparison against all earlier words makes the check quadratic in the
                        // word count.
                        if (l_readIndex[dest] == l_readIndex[i]) {
                            throw new ProtocolException(string.Format("The User Get decoded word address '{0}' at index '{1}' has already been read at index '{2}'" +
                                " for this User Get configuration ({3})", l_readIndex[i], i, dest, x_userGetConfigText));
                        }
                    }
                    // Fill BitArray with decoded words
                    int l_word = x_configBuffer[i];
                    // Data bits are taken LSB first, mirroring the order userSetConfig wrote them.
                    for (int j = 0; j < l_nbDataBits; j++) {
                        bool l_bit = ((l_word & 0x01) == 0x01) ? true : false;
                        // An address beyond x_nbDataWord-1 indexes past the BitArray and throws.
                        l_configBits.Set((l_readIndex[i] * (l_nbDataBits)) + j, l_bit);
                        // Shifting after each bit brings the next data bit into position 0; the
                        // address bits above are never read here.
                        l_word >>= 1;
                    }
                }
                return l_configBits;
            }

            /// <summary>
            /// Reverses userSetConfigRange: word i fills bits i*16 to i*16+15, LSB first, with no
            /// address to check. Example: word 1 = 0x000F sets bits 16-19.
            /// </summary>
            public BitArray userGetConfigRange(UInt16[] x_configBuffer, UInt16 x_nbDataWord, string x_userGetConfigText) {
                if (x_nbDataWord == 0) {
                    throw new ProtocolException("Number of words for User Get (" + x_userGetConfigText + ") can't be zero");
                }
                if (x_configBuffer.Length != x_nbDataWord) {
                    throw new ProtocolException(string.Format("Data buffer filled from FEBconfig structure has a size of '{0}' bits", x_configBuffer.Length) +
                        string.Format(" different than User Get config. Array to be read '{0}', ({1})", x_nbDataWord, x_userGetConfigText));
                }

                int l_nbDataBits = 16;
                // The result always has 16 bits per word, even when the set side packed fewer; the
                // extra bits decode as whatever the board returned.
                BitArray l_configBits = new BitArray(l_nbDataBits * x_nbDataWord);

                for (UInt16 i = 0; i < x_nbDataWord; i++) {
                    int l_word = x_configBuffer[i];
                    for (int j = 0; j < l_nbDataBits; j++) {
                        bool l_bit = ((l_word & 0x01) == 0x01) ? true : false;
                        l_configBits.Set((i * (l_nbDataBits)) + j, l_bit);
                        l_word >>= 1;
                    }
                }
                return l_configBits;
            }
        }
    }
}
