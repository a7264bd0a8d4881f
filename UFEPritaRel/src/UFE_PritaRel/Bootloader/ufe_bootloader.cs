/*
 * Programs a USB device over its control endpoint from an image file, either into I2C EEPROM
 * (downloadFw) or into device RAM (downloadRAM). Each public download call stores the file in
 * m_file and starts a background thread, so results come back only through the end callbacks, with
 * m_statusCb reporting progress, all invoked on that worker thread. Both paths parse the same
 * layout: a "CY" signature, records of a 32-bit word count and a 32-bit load address followed by
 * the words, a zero-count terminator, then a 32-bit checksum that is the wrapping sum of all data
 * words. The EEPROM path first confirms the programmer is present, then writes the whole file in
 * 128-byte chunks, reading each back to compare. The RAM path writes each record in 4096-byte
 * chunks with read-back and finishes with a zero-length write to the terminator's address.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using CyUSB;
using UFE_PritaRel.USB;

namespace UFE_PritaRel.Bootloader
{
    /// <summary>
    /// Holds one UFE_USB and one worker thread at a time; after Dispose clears the device
    /// reference, both download calls return false without starting anything.
    /// </summary>
    public class UFE_Bootloader : IDisposable
    {
        const int _I2C_CTRL_EP_DATA_LEN = 128;
        const int _RAM_CTRL_EP_DATA_LEN = 4096;
        /// <summary>
        /// Upper bound (512 KiB) on EEPROM addresses; writeI2C and compareI2C refuse any start
        /// address at or above it.
        /// </summary>
        const int _I2C_EEPROM_MAX_DATA = 1024 * 512;
        const int _RAM_MAX_DATA = 1024 * 512;
        /// <summary>
        /// Milliseconds slept after each EEPROM chunk write, before that chunk is read back.
        /// </summary>
        const byte _WR_SLEEP_TIME = 10;

        /// <summary>
        /// End callbacks get a success flag and a message; each failing step reports through them
        /// and stops the run, and success is reported once at the end.
        /// </summary>
        readonly Action<bool, string> m_endCbFw;
        readonly Action<bool, string> m_endCbRam;
        /// <summary>
        /// Optional progress callback: a progress byte (0 to 100 in the EEPROM path, always 0 in
        /// the RAM path) plus a stage text.
        /// </summary>
        readonly Action<byte, string> m_statusCb;

        /// <summary>
        /// Only the most recently started worker is tracked; kill and Dispose act on that one.
        /// </summary>
        Thread m_thread;
        UFE_USB m_usb;
        /// <summary>
        /// Image stream handed to the next worker; it is read from its current position and is not
        /// closed here.
        /// </summary>
        FileStream m_file;
        bool m_disposed;
        /// <summary>
        /// Milliseconds the EEPROM worker sleeps before looking for the programmer device (500 by
        /// default).
        /// </summary>
        ushort m_bootProgrammerWait;

        /// <summary>
        /// Throws NullReferenceException for a null device or either end callback; the status
        /// callback may be null because every use goes through ?.Invoke.
        /// </summary>
        public UFE_Bootloader(UFE_USB x_usb, Action<bool, string> x_endCbFw, Action<bool, string> x_endCbRam, Action<byte, string> x_statusCb = null, ushort x_bootProgrammerWait = 500)
        {
            if (x_usb == null)
            {
                throw new NullReferenceException("The usb 'x_usb' in UFE_Bootloader is null");
            }
            if (x_endCbFw == null)
            {
                throw new NullReferenceException("The end callback FW 'x_endCbFw' in UFE_Bootloader is null");
            }
            if (x_endCbRam == null)
            {
                throw new NullReferenceException("The enc callback RAM 'x_endCbRam' in UFE_Bootloader is null");
            }
            m_usb = x_usb;
            m_endCbFw = x_endCbFw;
            m_endCbRam = x_endCbRam;
            m_statusCb = x_statusCb;
            m_bootProgrammerWait = x_bootProgrammerWait;
        }

        /// <summary>
        /// Runs Dispose when the object is collected without having been disposed.
        /// </summary>
        ~UFE_Bootloader()
        {
            Dispose();
        }

        /// <summary>
        /// Idempotent: the first call stops the worker and clears m_usb, and m_disposed is set even
        /// if kill throws, so later calls do nothing.
        /// </summary>
        public virtual void Dispose()
        {
            if (!m_disposed)
            {
                try
                {
                    kill();
                    m_usb = null;
                }
                finally
                {
                    m_disposed = true;
                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// Aborts a live worker and waits for it to end, so no callback fires from it after this
        /// returns; does nothing when no worker is running.
        /// </summary>
        public void kill()
        {
            if (m_thread != null && m_thread.IsAlive)
            {
                m_thread.Abort();
                m_thread.Join();
                m_thread = null;
            }
        }

        /// <summary>
        /// Compares the attached device against a fixed vendor/product id pair; false when there is
        /// no device.
        /// </summary>
        public static bool checkBootLoader(UFE_USB x_usb)
        {
            bool isBld = false;

            if (x_usb.Device != null)
            {
                isBld = (x_usb.Device.VendorID == 0x04B4) && (x_usb.Device.ProductID == 0x00F3);
            }
            return isBld;
        }

        /// <summary>
        /// Same test as checkBootLoader with a different product id; the private overload uses it
        /// before talking to the programmer.
        /// </summary>
        public static bool checkBootProgrammer(UFE_USB x_usb)
        {
            bool isBldPgrm = false;

            if (x_usb.Device != null)
            {
                isBldPgrm = (x_usb.Device.VendorID == 0x04B4) && (x_usb.Device.ProductID == 0x4720);
            }
            return isBldPgrm;
        }

        /// <summary>
        /// Returns false only once disposed; true means the worker started, not that programming
        /// succeeded, whose outcome arrives through m_endCbFw.
        /// </summary>
        public bool downloadFw(FileStream x_file)
        {
            if (m_usb == null)
            {
                return false;
            }
            m_file = x_file;
            // As in downloadRAM, a record count running past the image is reported as a failure.
            m_thread = new Thread(() => { try { downloadFwThread(); } catch (ArgumentException) { m_endCbFw?.Invoke(false, "I2C EEPROM firmware programming failed : image file is truncated or corrupt"); } });
            m_thread.Name = "ThreadDownload";
            m_thread.IsBackground = true;
            m_thread.Priority = ThreadPriority.Normal;
            m_thread.Start();
            return true;
        }

        /// <summary>
        /// Vendor request codes sent on the control endpoint.
        /// </summary>
        enum CtrlRequest
        {
            FIRMWARE_ID = 0xB0,   // to select the FIRMWARE_ID command
            WRITE_I2C = 0xBA,   // to select the write I2C command
            READ_I2C = 0xBB,   // to select the read I2C command
            RW_RAM = 0xA0    // to read or write the RAM (FX3S interne)
        };

        /// <summary>
        /// Waits x_bootProgrammerWait ms, checks the device ids, then issues an 8-byte FIRMWARE_ID
        /// vendor read and requires its first 7 bytes to spell FX3PROG; each failure is reported
        /// through m_endCbFw.
        /// </summary>
        private bool checkBootProgrammer(ushort x_bootProgrammerWait)
        {
            Thread.Sleep(x_bootProgrammerWait);
            if (!(checkBootProgrammer(m_usb)))
            {
                m_endCbFw?.Invoke(false, "I2C EEPROM firmware programming failed : Bootloader Programmer is not present into the Cypress USB chip (wrong device name)");
                return false;
            };

            // ReqType and Target set here stay on the control endpoint; writeI2C and compareI2C
            // change only ReqCode, Value and Index, so this check must run before them.
            m_usb.Device.ControlEndPt.ReqType = CyConst.REQ_VENDOR;            
            m_usb.Device.ControlEndPt.Target = CyConst.TGT_ENDPT;
            m_usb.Device.ControlEndPt.ReqCode = (byte)CtrlRequest.FIRMWARE_ID;
            m_usb.Device.ControlEndPt.Value = 0;
            m_usb.Device.ControlEndPt.Index = 0;
            byte[] buf = new byte[8];
            int len = buf.Length;
            m_usb.Device.ControlEndPt.Read(buf, ref len);
            if (Encoding.UTF8.GetString(buf, 0, 7) != "FX3PROG")
            {
                m_endCbFw?.Invoke(false, "I2C EEPROM firmware programming failed : Bootloader Programmer is not present into the Cypress USB chip (wrong fx3prog FIRMWARE_ID)");
                return false;

            }
            return true;
        }

        /// <summary>
        /// Writes x_len bytes from x_buf at x_i2cAddr with one WRITE_I2C request, then advances
        /// x_i2cAddr by x_len and sleeps _WR_SLEEP_TIME.
        /// </summary>
        private bool writeI2C(ref int x_i2cAddr, ref byte[] x_buf, ref int x_len)
        {

            if (x_i2cAddr >= _I2C_EEPROM_MAX_DATA)
            {
                m_endCbFw?.Invoke(false, "I2C EEPROM firmware programming failed : I2C address is incompatible with max number of I2C EEPROM");
                return false;
            }

            m_usb.Device.ControlEndPt.ReqCode = (byte)CtrlRequest.WRITE_I2C;
            // Upper address bits go in Value and the low 16 in Index: for 0x30080, addr>>16 is 3
            // and its bit 0 is 1, so Value becomes (3>>1)|(1<<2) = 5 and Index is 0x0080.
            m_usb.Device.ControlEndPt.Value = (ushort)(x_i2cAddr >> 16);
            int a17 = m_usb.Device.ControlEndPt.Value & 0x01;
            m_usb.Device.ControlEndPt.Value = (ushort)((m_usb.Device.ControlEndPt.Value >> 1) | (a17 << 2));
            m_usb.Device.ControlEndPt.Index = (ushort)x_i2cAddr;

            int l_res = x_len;
            if (!(m_usb.Device.ControlEndPt.Write(x_buf, ref l_res)))
            {
                m_endCbFw?.Invoke(false, String.Format("I2C EEPROM firmware programming failed : Ctrl EP write error at i2cAddr={0}", x_i2cAddr));
                return false;
            }
            if (l_res != (x_len))
            {
                m_endCbFw?.Invoke(false, String.Format("I2C EEPROM firmware programming failed : Ctrl EP write length error at i2cAddr={0}", x_i2cAddr));
                return false;
            }
            x_i2cAddr += x_len;
            Thread.Sleep(_WR_SLEEP_TIME);
            return true;
        }

        /// <summary>
        /// Reads x_len bytes back from x_i2cAddr with READ_I2C using the same Value/Index split as
        /// writeI2C, compares them byte by byte, reports the first mismatching address, and
        /// advances x_i2cAddr only when all bytes match.
        /// </summary>
        private bool compareI2C(ref int x_i2cAddr, byte[] x_buf, int x_len)
        {
            var buf = new byte[x_len];
            int len = x_len;
            if (x_i2cAddr >= _I2C_EEPROM_MAX_DATA)
            {
                m_endCbFw?.Invoke(false, "I2C EEPROM firmware programming failed : I2C address is incompatible with max number of I2C EEPROM");
                return false;
            }

            m_usb.Device.ControlEndPt.ReqCode = (byte)CtrlRequest.READ_I2C;
            m_usb.Device.ControlEndPt.Value = (ushort)(x_i2cAddr >> 16);
            int a17 = m_usb.Device.ControlEndPt.Value & 0x01;
            m_usb.Device.ControlEndPt.Value = (ushort)((m_usb.Device.ControlEndPt.Value >> 1) | (a17 << 2));
            m_usb.Device.ControlEndPt.Index = (ushort)x_i2cAddr;
            if (!(m_usb.Device.ControlEndPt.Read(buf, ref len)))
            {
                m_endCbFw?.Invoke(false, String.Format("I2C EEPROM firmware programming firmware failed : Ctrl EP read error at i2cAddr={0}", x_i2cAddr));
                return false;
            }
            if (len != x_len)
            {
                m_endCbFw?.Invoke(false, String.Format("I2C EEPROM firmware programming failed : Ctrl EP read length error at i2cAddr={0}", x_i2cAddr));
                return false;
            }

            for (int index = 0; index < len; index++)
            {
                if (buf[index] != x_buf[index])
                {
                    m_endCbFw?.Invoke(false, String.Format("I2C EEPROM firmware programming failed : I2C check of written data failed at i2cAddr={0}", x_i2cAddr + index));
                    return false;
                }
            }

            x_i2cAddr += x_len;
            return true;
        }

        /// <summary>
        /// Same contract as downloadFw, with the outcome delivered through m_endCbRam.
        /// </summary>
        public bool downloadRAM(FileStream x_file)
        {
            if (m_usb == null)
            {
                return false;
            }
            m_file = x_file;
            // A record running past the end of the image throws while it is read; that is reported
            // as a failure like the others.
            m_thread = new Thread(() => { try { downloadRAMThread(); } catch (ArgumentException) { m_endCbRam?.Invoke(false, "RAM programming failed : image file is truncated or corrupt"); } });
            m_thread.Name = "ThreadDownloadRAM";
            m_thread.IsBackground = true;
            m_thread.Priority = ThreadPriority.Normal;
            m_thread.Start();
            return true;
        }

        /// <summary>
        /// Reads the whole file into memory, checks the signature, then for each record sums its
        /// words and sends them to RAM in chunks, reading every chunk back to compare. A zero word
        /// count ends the loop; the word after it must equal the sum, and the terminator's load
        /// address becomes the entry point. It reads m_file and m_usb, so it relies on the state
        /// downloadRAM sets.
        /// </summary>
        public void downloadRAMThread()
        {
            int len;
            int addr=0;
            int loadAddr;
            int read;
            uint checksum = 0;

            byte[] buf = new byte[m_file.Length];
            byte[] u8TxBuf = new byte[_RAM_CTRL_EP_DATA_LEN];
            byte[] u8RBuf = new byte[_RAM_CTRL_EP_DATA_LEN];

            m_file.Read(buf, 0, (int)m_file.Length);

            String fileSignatureStr = System.Text.Encoding.UTF8.GetString(buf, addr, 2);
            // Skips the two signature bytes and the two that follow; record parsing starts at
            // offset 4.
            addr += 4;

            m_statusCb?.Invoke(0, "RAM programming image file check & download");

            if (fileSignatureStr != "CY")
            {
                m_endCbRam?.Invoke(false, "RAM programming failed : CY signature not found in image file");
                return;
            }

            m_usb.Device.ControlEndPt.ReqType = CyConst.REQ_VENDOR;
            m_usb.Device.ControlEndPt.Target = CyConst.TGT_ENDPT;
            m_usb.Device.ControlEndPt.ReqCode = (byte)CtrlRequest.RW_RAM;
            while (true)
            {
                // Each record header is a word count then a load address; the count is in 32-bit
                // words and is multiplied by 4 below to get bytes.
                len = BitConverter.ToInt32(buf, addr);
                addr += 4;               
                loadAddr = BitConverter.ToInt32(buf, addr);
                addr += 4;
                if (len == 0) break;
                for (int index = 0; index < len; index++)
                {
                    // Unsigned addition wraps modulo 2^32 in the default unchecked context,
                    // matching a 32-bit checksum word.
                    checksum += BitConverter.ToUInt32(buf, index * 4 + addr);
                }
                len *= 4;
                while (len > 0)
                {
                    // A 1500-word record is 6000 bytes, sent as 4096 then 1904 bytes, with
                    // loadAddr and addr advancing by each chunk.
                    int tfrSize = _RAM_CTRL_EP_DATA_LEN;
                    if (tfrSize > len) tfrSize = len;

                    // The target address is split across the setup packet: 0x40003000 gives Index
                    // 0x4000 and Value 0x3000.
                    m_usb.Device.ControlEndPt.Index = (ushort)(loadAddr >> 16);
                    m_usb.Device.ControlEndPt.Value = (ushort)(loadAddr & 0xffff);
                    
                    Buffer.BlockCopy(buf, addr, u8TxBuf, 0, tfrSize);
                    read = tfrSize;
                    if (!(m_usb.Device.ControlEndPt.Write(u8TxBuf, ref read)))
                    {
                        m_endCbRam?.Invoke(false, String.Format("RAM programming failed : Ctrl EP write error at addr={0}", addr));
                        return;
                    }
                    if (tfrSize != read)
                    {
                        m_endCbRam?.Invoke(false, String.Format("RAM programming failed : Ctrl EP write length error at addr={0}", addr));
                        return;
                    }

                    read = tfrSize;
                    // Index and Value are unchanged since the write, so this reads the same RAM
                    // range back for comparison.
                    if (!(m_usb.Device.ControlEndPt.Read(u8RBuf, ref read)))
                    {
                        m_endCbRam?.Invoke(false, String.Format("RAM programming failed : Ctrl EP write error at addr={0}", addr));
                        return;
                    }
                    if (tfrSize != read)
                    {
                        m_endCbRam?.Invoke(false, String.Format("RAM programming failed : Ctrl EP write length error at addr={0}", addr));
                        return;

                    }
                    for (int index = 0; index < tfrSize; index++)
                    {
                        if (u8TxBuf[index] != u8RBuf[index])
                        {
                            m_endCbRam?.Invoke(false, String.Format("RAM programming failed : check of written data failed at addr={0}", addr + index));
                            return;
                        }
                    }

                    len -= tfrSize;
                    addr += tfrSize;
                    loadAddr += tfrSize;

                }
            }

            // addr now points just past the terminator header, where the image stores its
            // checksum.
            if (BitConverter.ToUInt32(buf, addr) != checksum)
            {
                m_endCbRam?.Invoke(false, "RAM programming failed : Checksum computed is different than checksum in image file");
                return;
            }

            m_statusCb?.Invoke(0, "RAM programming jump");
            // A zero-length RW_RAM write to the terminator record's load address serves as the
            // program entry request.
            read = 0;
            m_usb.Device.ControlEndPt.Index = (ushort)(loadAddr >> 16);
            m_usb.Device.ControlEndPt.Value = (ushort)(loadAddr & 0xffff);
            if (!(m_usb.Device.ControlEndPt.Write(u8TxBuf, ref read)))
            {
                m_endCbRam?.Invoke(false, "RAM programming failed : Ctrl EP write error on Program entry");
                return;
            }

            Thread.Sleep(500);// Allow application to start-up.

            m_endCbRam?.Invoke(true, "RAM programming succeeded");
        }


        /// <summary>
        /// Three steps gated by isOK: programmer and file checks, a checksum over the records, then
        /// writing the entire file, headers and checksum included, to EEPROM from address 0. Each
        /// failing step reports through m_endCbFw itself, so only success is reported at the end.
        /// </summary>
        void downloadFwThread()
        {
            const int MAX_I2C_CHUNK_SIZE = 128;// max EP0 data size for accessing the EEPROM.
            const int MAX_I2C_EEPROM_SIZE = 512 * 1024; // 4 EEPROMs * 128 kB maximum.

            // Fixed 512 KiB buffer: bytes past the file's data stay zero, so a record header read
            // there has a zero count and ends the record loop.
            var buf = new byte[MAX_I2C_EEPROM_SIZE];
            bool isOK = true;
            int len=0;
            int addr=0;

            //STEP 1 FW CHECK
            m_statusCb?.Invoke(0, "BootProgrammer check");
            isOK = checkBootProgrammer(m_bootProgrammerWait);

            if (isOK)
            {
                m_statusCb?.Invoke(1, ".img file check");
                // Files larger than the buffer are rejected before anything is read.
                if (m_file.Length > MAX_I2C_EEPROM_SIZE)
                {
                    m_endCbFw?.Invoke(false, "I2C EEPROM firmware programming failed : .img File length too large (>4 x 128KB)");
                    isOK = false;
                }
                else
                {
                    len = (int)m_file.Length;
                    m_file.Read(buf, 0, len);

                    String fileSignatureStr = System.Text.Encoding.UTF8.GetString(buf, addr, 2);
                    addr += 4;

                    if (fileSignatureStr != "CY")
                    {
                        m_endCbFw?.Invoke(false, "I2C EEPROM firmware programming failed : CY signature not found in image file");
                        isOK = false;
                    }
                }
            }

            // STEP 2 COMPUTE THE CHECKSUM
            if (isOK)
            {
                int l_recordBytes;
                uint checksum=0;
                // Walks the records as the RAM path does but only sums data words; the load
                // address is read and discarded.
                l_recordBytes = 4*BitConverter.ToInt32(buf, addr);
                addr += 4;
                BitConverter.ToInt32(buf, addr);
                addr += 4;
                while (l_recordBytes != 0)
                {
                    // On a *4 car il y a 4 bytes dans un bloc
                    for (int i = 0; i < l_recordBytes; i += 4)
                    {
                        var val = BitConverter.ToUInt32(buf, addr);
                        addr += 4;
                        checksum += val;
                        if (i / l_recordBytes * 100 % 10 == 0)
                        {
                            // Progress during this step goes from 1 toward 10 as i approaches the
                            // record's byte count.
                            m_statusCb?.Invoke((byte)(i*10/l_recordBytes + 1), ".img file check");
                        }
                    }
                    l_recordBytes = 4*BitConverter.ToInt32(buf, addr);
                    addr += 4;
                    BitConverter.ToInt32(buf, addr);
                    addr += 4;
                }

                if (BitConverter.ToUInt32(buf, addr) != checksum)
                {
                    m_endCbFw?.Invoke(false, "I2C EEPROM firmware programming failed : Checksum computed is different than checksum in image file");
                    isOK = false;
                }
            }

            // STEP 3 WRITE FW
            if (isOK)
            {
                int count=0;
                int chunkLen;
                var chunk = new byte[MAX_I2C_CHUNK_SIZE];
                int i2cAddr = 0x00;
                // Separate write and read-back addresses. Both advance by chunkLen per chunk, so they
                // stay equal.
                int readBackAddr = 0x00;

                while (count < len)
                {
                    // Chunks are up to 128 bytes, the last one shorter: a 300-byte file is written
                    // as 128, 128 and 44 bytes.
                    chunkLen = MAX_I2C_CHUNK_SIZE;
                    if (chunkLen > len - count)
                    {
                        chunkLen = len - count;
                    }
                    Buffer.BlockCopy(buf, count, chunk, 0, chunkLen);
                    count += chunkLen;

                    // Each chunk is written, then read back from the same address and compared;
                    // the first failure ends the loop with isOK false.
                    isOK = writeI2C(ref i2cAddr, ref chunk, ref chunkLen);
                    if (isOK)
                    {
                        isOK = compareI2C(ref readBackAddr, chunk, chunkLen);
                    }

                    if (!isOK)
                    {
                        break;
                    }
                    if (count/len*90%5==0)
                    {
                        // Maps progress into 10..100 for this step: after 150 of 300 bytes,
                        // 150*90/300+10 = 55.
                        m_statusCb?.Invoke((byte)(count*90/len+10), "USB to I2C programming");
                    }
                }
            }

            if (isOK)
            {
                m_endCbFw?.Invoke(true, "I2C EEPROM firmware programming succeeded, please switch off and on the board");
            }

        }
    }
}
