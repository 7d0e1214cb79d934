/*
 * Drives a node bootloader over an ITTComm link: an Intel HEX image is parsed into a sorted
 * address-to-byte map, then erase and block-programming commands are sent, each confirmed by a
 * single acknowledgement character. LoadFwFile fills the map, its address range and the block
 * size; EraseFlash uses that range, and repeated ProgrammBlock calls walk a cursor through the map
 * until a block marked *BINLAST has been built. Most node commands go through SendCmd, which
 * clears pending input, writes a framed request and waits for a ':' from the node. Query methods
 * then read text until the line stays silent and take the field after '~'. A static helper turns
 * hex text back into Intel HEX records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Syvetra.Comm;
using System.IO;
using System.Text;

namespace Syvetra
{
    /// <summary>
    /// Holds per-load state (image map, cursor, address range, block size), so one instance serves
    /// one image at a time, and LoadFwFile must run before EraseFlash or ProgrammBlock.
    /// </summary>
    public class FwComm
    {
        private readonly ITTComm comm;

        // Intel Hex file
        private SortedList<uint, byte> virtMem = new SortedList<uint, byte>();
        /// <summary>
        /// Position in virtMem of the next byte to place in a block; LoadFwFile resets it to 0 and
        /// GetBinBlock advances it.
        /// </summary>
        private int virtMemIdx;
        /// <summary>
        /// Running write address while parsing; each data byte is stored at it and it then steps by
        /// one.
        /// </summary>
        private uint prgAddr;
        /// <summary>
        /// Lowest and highest addresses holding data, both taken from the map's keys when the END
        /// record is read.
        /// </summary>
        private uint startAddr;
        private uint endAddr;
        /// <summary>
        /// Running sum of every byte read through GetByte in the current record, wrapping at 256; a
        /// valid record, checksum byte included, leaves it at zero.
        /// </summary>
        private byte checksum;
        private bool lastProgrammedBlock;
        /// <summary>
        /// Block size from the last LoadFwFile call; EraseFlash divides by it, so it stays zero and
        /// unusable until a file has been loaded.
        /// </summary>
        private int blockSize;
        /// <summary>
        /// Milliseconds ScanIDs keeps collecting replies; the constructor fills it from its
        /// argument or the default.
        /// </summary>
        private int idInfoScanTime;
        private int waitAfterBootloaderWasFoundTime;

        // Binary blocks
        private const string SEP_STR = ";";
        private const int READ_RETRIES = 4;
        /// <summary>
        /// Number of probes IsBootloaderActive sends by default, each waiting up to 1000 ms, so a
        /// full miss takes about 40 seconds.
        /// </summary>
        private const int BR_RETRIES = 40;
        /// <summary>
        /// Attempts made by EraseFlash and ProgrammBlock before they throw.
        /// </summary>
        private const int SEND_RETRIES = 6;
        private const int ID_INFO_SCAN_TIME = 7500;
        /// <summary>
        /// Capacity in characters of the buffer that ScanIDs fills.
        /// </summary>
        private const int ID_INFO_MAX_LENGTH = 200;
        private const int WAIT_AFTER_BOOTLOADER_WAS_FOUND_TIME = 2500;
        /// <summary>
        /// The node answers a command with AckChar on success or NakChar on refusal; CheckAck
        /// treats every other character as noise.
        /// </summary>
        private const char AckChar = '*';
        private const char NakChar = '#';
        /// <summary>
        /// Silence window for ReadBytes: reading ends once no byte has arrived for this many
        /// milliseconds.
        /// </summary>
        private const int ReadBytesTimeoutTime = 500;
        // Intel Hex consts
        private const int DATA = 0;
        private const int END = 1;
        private const int EXTEND_SEG_ADDRESS = 2;
        private const int START_SEG_ADDRESS = 3;
        private const int EXTEND_ADDRESS = 4;
        private const int START_LINEAR_ADDRESS_RECORD = 5;
        /// <summary>
        /// Fixed overhead of a binary block: 8 header characters, 4 address bytes and a 2-byte sum
        /// around the data.
        /// </summary>
        private const int BIN_BLOCK_OFFSET = 8 + 4 + 2;

        public FwComm(ITTComm comm, int idInfoScanTime, int waitAfterBootloaderWasFoundTime)
        {
            this.comm = comm;
            // Passing -1 selects the default; for example FwComm(comm) gives 7500 ms of ID
            // scanning and 2500 ms of waiting after the bootloader answers.
            this.idInfoScanTime = (idInfoScanTime != -1) ? idInfoScanTime : ID_INFO_SCAN_TIME;
            this.waitAfterBootloaderWasFoundTime = (waitAfterBootloaderWasFoundTime != -1) ? waitAfterBootloaderWasFoundTime : WAIT_AFTER_BOOTLOADER_WAS_FOUND_TIME;
        }

        public FwComm(ITTComm comm) : this(comm, -1, -1)
        {
        }


        /// <summary>
        /// Indicates that the last programmed block was sent to a Node.
        /// </summary>
        public bool LastProgrammedBlock
        {
            get
            {
                return lastProgrammedBlock;
            }
            set
            {
                lastProgrammedBlock = value;
            }
        }

        #region HexFile

        private byte GetNibble(ref StreamReader reader)
        {
            // Reads one character and parses it as a hex digit; a non-hex character makes
            // Convert.ToByte throw a FormatException.
            return Convert.ToByte(((char)reader.Read()).ToString(), 16);
        }

        private byte GetByte(ref StreamReader reader)
        {
            // Combines two hex characters into one byte, high nibble first, and adds it to the
            // record checksum as a side effect, so every byte of a record must be read through
            // here.
            byte data = 0;
            data = GetNibble(ref reader);
            data <<= 4;
            data |= GetNibble(ref reader);
            checksum += data;
            return data;
        }

        private ushort GetShort(ref StreamReader reader)
        {
            // C# evaluates the operands left to right, so the first byte read becomes the high
            // byte, matching the big-endian fields of Intel HEX.
            return (ushort)((ushort)(GetByte(ref reader) << 8) | GetByte(ref reader));
        }

        private void HexFileToVirtualMem(Stream ihexStream)
        {
            byte byteCount = 0, type = 0;
            ushort actElement;
            uint baseAddr = 0;

            // Rewinding allows a stream that was already read to be parsed again; the stream must
            // therefore be seekable.
            ihexStream.Position = 0;

            StreamReader reader = new StreamReader(ihexStream);

            // Clearing the map first means each load replaces the previous image instead of
            // merging with it.
            virtMem.Clear();

            prgAddr = 0;

            while (true)
            {
                // Reaching the end of input before an END record is treated as a damaged file.
                if (reader.EndOfStream)
                {
                    throw new FwCommException("An error has occurred while reading the firmware files! EOF detected prematurely!");
                }

                // Characters other than ':' between records, such as line breaks, are skipped.
                if ((ushort)reader.Read() == (ushort)':')
                {
                    // The sum restarts with each record, so the check after the record covers only
                    // that record's own bytes.
                    checksum = 0;

                    byteCount = GetByte(ref reader);

                    actElement = GetShort(ref reader);
                    // This record's address is an offset from the base set by the last extended
                    // address record.
                    prgAddr = baseAddr + actElement;

                    type = GetByte(ref reader);

                    switch (type)
                    {
                        case DATA:
                            {
                                while (byteCount > 0)
                                {
                                    // SortedList.Add throws on a key that already exists, so two
                                    // data records covering the same address make the load fail.
                                    virtMem.Add(prgAddr++, GetByte(ref reader));
                                    byteCount--;
                                }
                                break;
                            }

                        case END:
                            {
                                // Keys are sorted, so the first and last keys are the lowest and
                                // highest data addresses; an END record with no data before it
                                // leaves the map empty and Keys[0] throws.
                                startAddr = virtMem.Keys[0];
                                endAddr = virtMem.Keys[virtMem.Keys.Count - 1];
                                // Closing the reader also closes ihexStream.
                                reader.Close();
                                return;
                            }

                        case EXTEND_SEG_ADDRESS:
                            {
                                actElement = GetShort(ref reader);
                                // A segment address record sets the base to the value times 16.
                                baseAddr = (uint)actElement << 4;
                                break;
                            }

                        case EXTEND_ADDRESS:
                            {
                                actElement = GetShort(ref reader);
                                // The value becomes the upper 16 address bits; for example 0x0800
                                // gives a base of 0x08000000.
                                baseAddr = (uint)actElement << 16;
                                break;
                            }
                        case START_SEG_ADDRESS:
                        case START_LINEAR_ADDRESS_RECORD:
                            {
                                // Start-address records carry nothing for the image, but their
                                // bytes are still read so that they count toward the record
                                // checksum.
                                while (byteCount > 0)
                                {
                                    GetByte(ref reader);
                                    byteCount--;
                                }
                                break;
                            }
                    }

                    // Reading the checksum byte adds it to the running sum; a correct file makes
                    // the total wrap to exactly zero.
                    var checksumVal = GetByte(ref reader);

                    if (checksum != 0)
                    {
                        // should equal '0', if not throw exception
                        throw new InvalidOperationException("Intel-Hex-checksum-verify failed!");
                    }
                }
            }
        }

        #endregion //HexFile

        #region Blocks

        /// <summary>
        /// Counter of the total amount of (blockSize) blocks.
        /// </summary>
        /// <param name="blockSize"></param>
        /// <returns></returns>
        private int GetBlockCount(int blockSize)
        {
            // Counts bytes held rather than the address span; for example 1000 data bytes with
            // blockSize 256 give ceiling(3.9) = 4.
            return (int)Math.Ceiling((decimal)virtMem.Count / blockSize);
        }

        /// <summary>
        /// Creates a block with header, start address, data and a two byte block sum.
        /// </summary>
        /// <param name="binBlock">Content will be filled with sequence.</param>
        /// <param name="header">Different for first or last blocks.</param>
        /// <param name="addr">Address of this block.</param>
        /// <param name="data">Data</param>
        /// <param name="blockSize">Block size</param>
        private void CreateBinBlock(ref byte[] binBlock, string header, uint addr, byte[] data, int blockSize)
        {
            // Block layout: header characters at 0..7, address LSB-first at 8..11, data from 12,
            // then the 2-byte sum; binBlock must hold BIN_BLOCK_OFFSET + blockSize bytes.
            int i = 0;

            // header
            for (int m = 0; m < header.Length; m++)
            {
                binBlock[i++] = (byte)header[m];
            }

            // start address in the block
            binBlock[i++] = (byte)addr;
            binBlock[i++] = (byte)(addr >> 8);
            binBlock[i++] = (byte)(addr >> 16);
            binBlock[i++] = (byte)(addr >> 24);

            // block data
            for (int m = 0; m < blockSize; m++)
            {
                binBlock[i++] = data[m];
            }

            // block sum over header, address and data
            ushort bcc = 0;
            // Adds up 16-bit little-endian words over the header, address and data, which is every
            // byte except the final two; the sum wraps at 65536.
            for (int m = 0; m < (blockSize + BIN_BLOCK_OFFSET - 2); m += 2) //-2 because two bytes are at the end last address is i+2
            {
                ushort buffer;
                buffer = (ushort)(binBlock[m + 1] << 8);
                buffer |= (byte)binBlock[m];
                bcc += buffer;
            }
            // two byte block sum to send, LSByte first
            binBlock[(i + 1)] = (byte)(bcc >> 8);
            binBlock[i] = (byte)bcc;
        }

        /// <summary>
        /// Get header, CRC and size for the bin block.
        /// </summary>
        /// <param name="binBlock">Binary output buffer.</param>
        /// <param name="blockSize"></param>
        private void GetBinBlock(ref byte[] binBlock, int blockSize)
        {
            // Bytes of the block that the image does not cover stay 0xFF.
            byte[] data = new byte[blockSize];
            uint alignedAddr;
            uint addr = 0;
            uint addrTemp;

            //Prepare empty data array
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = 0xFF;
            }

            //Set start address
            alignedAddr = virtMem.Keys[virtMemIdx];

            //Add padding data to avoid overlapped blocks
            alignedAddr /= (uint)blockSize;
            // Rounds down to a block boundary; for example with blockSize 256 a first address of
            // 0x1234 starts the block at 0x1200.
            alignedAddr *= (uint)blockSize;

            addrTemp = 0;

            while (true)
            {
                // Stops once every byte of the image has been placed.
                if (virtMemIdx >= virtMem.Values.Count)
                {
                    break;
                }

                // Keys are ascending, so the first address outside the current block ends this
                // block and stays for the next call.
                addr = virtMem.Keys[virtMemIdx];

                // virtMem.Key[i] isn't in the current block
                if ((addr - alignedAddr) >= blockSize)
                {
                    break;
                }

                // copy value from virtMem in the buffer
                data[addr - alignedAddr] = virtMem.Values[virtMemIdx];
                // Only consumed bytes advance the cursor, which lets the next call start exactly
                // where this one stopped.
                virtMemIdx++;
            }

            // last bin block
            if (alignedAddr + blockSize > endAddr)
            {
                // The block whose range passes endAddr is the final one; for example a block at
                // 0x1200 of size 256 with endAddr 0x12FF gets *BINLAST and sets
                // lastProgrammedBlock.
                CreateBinBlock(ref binBlock, "*BINLAST", alignedAddr, data, blockSize);
                lastProgrammedBlock = true;
            }
            else
            {
                CreateBinBlock(ref binBlock, "*BINNEXT", alignedAddr, data, blockSize);
            }
        }

        #endregion // Blocks

        #region CommandHandling

        private bool CheckAck(int timeout)
        {
            // Polls without sleeping and returns true on AckChar, false on NakChar, and false when
            // the timeout runs out.
            int c = 0;
            var sw = new Stopwatch();
            try
            {
                sw.Start();

                while (sw.ElapsedMilliseconds < timeout)
                {
                    if (comm.DataAvailable)
                    {
                        // Characters that are neither ACK nor NAK are read and dropped, so stale
                        // bytes before the answer do no harm.
                        if ((c = comm.ReadChar()) == AckChar)
                        {
                            return true;
                        }
                        else if (c == NakChar)
                        {
                            return false;
                        }
                    }
                }
            }
            finally
            {
                sw.Stop();
            }
            return false;
        }

        /// <summary>
        /// Reads and drops characters until a ':' arrives or the timeout expires, polling every 10
        /// ms.
        /// </summary>
        private bool CheckRecognition(int timeout)
        {
            var sw = new Stopwatch();
            try
            {
                sw.Start();

                while (sw.ElapsedMilliseconds < timeout)
                {
                    if (comm.DataAvailable && comm.ReadChar() == ':')
                    {
                        return true;
                    }
                    System.Threading.Thread.Sleep(10);
                }
            }
            finally { sw.Stop(); }

            return false;
        }

        private void SendCmd(int id, char cmd)
        {
            // Pending input is dropped first so that earlier replies cannot be taken as the answer
            // to this command.
            comm.DiscardBuffer();

            // The frame carries the node id in hex twice, before and after the SOH character, with
            // the command letter after the ';' separator.
            var cmdString = string.Format("@MessageStart@{0:X}@{1}{2:X}" + SEP_STR + "{3}", id, (char)ASCII.SOH, id, cmd);
            comm.Write(cmdString);
            // Consumes input up to and including the node's ':' so that later reads start after
            // it; the result is not checked here.
            CheckRecognition(1000);
        }

        /// <summary>
        /// Reads the specified amount of bytes or waits for ReadBytesTimeoutTime until no data should arrive anymore.
        /// </summary>
        /// <param name="requestedCount">-1 means it isn't known how many needed</param>
        /// <returns></returns>
        private byte[] ReadBytes(int requestedCount)
        {
            var bytes = new List<byte>();

            var sw = new Stopwatch();

            // An unknown count turns into an unreachable limit, so only the silence window ends
            // the read.
            if (requestedCount == -1)
                requestedCount = int.MaxValue;

            try
            {
                sw.Start();

                // The stopwatch restarts whenever data is seen, so a reply arriving in bursts
                // keeps being read until 500 ms pass with nothing new.
                while (sw.ElapsedMilliseconds < ReadBytesTimeoutTime && bytes.Count < requestedCount)
                {
                    if (comm.DataAvailable)
                    {
                        //Reset timeout time
                        sw.Restart();

                        // Drains everything already buffered before checking the timer again.
                        while (comm.DataAvailable)
                        {
                            bytes.Add((byte)comm.ReadByte());

                            // Leaves only the inner loop; the outer loop condition then ends the
                            // read at the requested count.
                            if (bytes.Count >= requestedCount)
                                break;
                        }
                    }
                }
            }
            finally { sw.Stop(); }

            return bytes.ToArray();
        }

        private byte[] ReadBytes()
        {
            return ReadBytes(-1);
        }

        private string ReadStr()
        {
            // Each received byte is decoded as ASCII.
            return Encoding.ASCII.GetString(ReadBytes());
        }

        #endregion //CommandHandling


        public bool IsBootloaderActive(int retries)
        {
            // Each probe is a bare SOH, node 0, ';' and 't' without the SendCmd prefix; it
            // succeeds as soon as the node sends ':'.
            for (int i = 0; i < retries; i++)
            {
                // An exception in a probe is swallowed and that probe simply counts as failed.
                try
                {
                    string cmdString = null;
                    cmdString += (char)ASCII.SOH;
                    cmdString += "0" + SEP_STR;
                    cmdString += "t";
                    comm.Write(cmdString);
                    if (CheckRecognition(1000))
                        return true;
                }
                catch { }
            }
            return false;
        }

        public bool IsBootloaderActive()
        {
            return this.IsBootloaderActive(BR_RETRIES);
        }

        public string[] ScanIDs()
        {
            char[] chars = new char[ID_INFO_MAX_LENGTH];

            var sw = new Stopwatch();
            // Sends 'i' to id 0; SendCmd already consumes the reply up to its first ':', so only
            // the text after that is collected here.
            SendCmd(0, 'i');
            int i = 0;
            try
            {
                sw.Start();

                // Gathers every character that arrives during the whole scan period, which lets
                // several nodes answer in turn.
                while (sw.ElapsedMilliseconds < idInfoScanTime)
                {
                    while (comm.DataAvailable)
                    {
                        chars[i++] = (char)comm.ReadChar();
                    }
                }
            }
            finally { sw.Stop(); }

            // Replies are separated by ':', so a trailing ':' yields an empty last element.
            return new string(chars, 0, i).Split(':');
        }

        public int GetBlockSize(int id)
        {
            SendCmd(id, 'g');
            string response = ReadStr();
            // The value is the text after the first '~'; for example "abc~256" splits into "abc"
            // and "256" and returns 256, while text without '~' gives -1.
            if (response.Contains('~'))
            {
                // int.Parse throws a FormatException when that field is not a number.
                return int.Parse(response.Split('~')[1]);
            }
            else
            {
                return -1;
            }
        }

        public int GetMemSize(int id)
        {
            SendCmd(id, 'm');
            string response = ReadStr();
            if (response.Contains('~'))
            {
                return int.Parse(response.Split('~')[1]);
            }
            else
            {
                return -1;
            }
        }

        public string GetBootLoaderVersion(int id)
        {
            SendCmd(id, 'v');
            string response = ReadStr();
            if (response.Contains('~'))
            {
                return response.Split('~')[1];
            }
            // A reply without '~' yields an empty string rather than null.
            return string.Empty;
        }

        public string GetUserVersion(int id)
        {
            SendCmd(id, 'u');
            string response = ReadStr();
            if (response.Contains('~'))
            {
                return response.Split('~')[1];
            }
            return string.Empty;
        }

        public string GetName(int id)
        {
            SendCmd(id, 'n');
            string response = ReadStr();
            if (response.Contains('~'))
            {
                return response.Split('~')[1];
            }
            return string.Empty;
        }

        public string GetGlobalBootLoaderStatus(int id)
        {
            SendCmd(id, 'a');
            string response = ReadStr();
            if (response.Contains('~'))
            {
                return response.Split('~')[1];
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns List<StartPos, EndPos as KeyValuePair> or null.
        /// </summary>
        public List<KeyValuePair<ulong, ulong>> GetFlashAddresses(int id)
        {
            // Asks the node for its flash ranges; the reply after '~' is read as fixed
            // 20-character groups.
            SendCmd(id, 'f');
            string response = ReadStr();
            List<KeyValuePair<ulong, ulong>> addresses = new List<KeyValuePair<ulong, ulong>>();

            if (response.Contains('~'))
            {
                response = response.Split('~')[1];

                // In each group, characters 2..9 are the start and 12..19 the end, both in hex;
                // for example "xx00008000yy0000FFFF" gives (0x8000, 0xFFFF), and a tail shorter
                // than 20 characters is dropped.
                while (response.Length >= 20)
                {
                    string startValue = response.Substring(2, 8);
                    string endValue = response.Substring(12, 8);
                    response = response.Remove(0, 20);
                    ulong start = Convert.ToUInt32(startValue, 16);
                    ulong end = Convert.ToUInt32(endValue, 16);
                    addresses.Add(new KeyValuePair<ulong, ulong>(start, end));
                }

                return addresses;
            }

            // A reply without '~' yields null, while a '~' without full groups yields an empty
            // list.
            return null;
        }

        public void LoadFwFile(ref int bCount, Stream ihexStream, int memSize, int blockSize)
        {
            // Stores the block size that EraseFlash later uses, then parses the image and reports
            // the block count through bCount.
            this.blockSize = blockSize;

            HexFileToVirtualMem(ihexStream);
            bCount = GetBlockCount(blockSize);

            // Resets the cursor and the last-block flag so that programming starts again from the
            // first block of the new image.
            prgAddr = startAddr;
            virtMemIdx = 0;
            lastProgrammedBlock = false;
        }

        public void LoadFwFile(ref int bCount, string path, int memSize, int blockSize)
        {
            FileStream fs = null;

            try
            {
                fs = new FileStream(path, FileMode.Open, FileAccess.Read);

                LoadFwFile(ref bCount, fs, memSize, blockSize);
            }
            finally
            {
                // Runs even when parsing throws.
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// Erases all Blocks from first to last.
        /// </summary>
        public void EraseFlash(int id)
        {
            string cmdStr = null;
            uint eAddr = 0;

            // The range sent is the start rounded down to a block boundary and the end rounded up
            // to its block's last byte; with blockSize 0x100, startAddr 0x1234 and endAddr 0x5678
            // the text is "00001200000056FF".
            eAddr = startAddr / (uint)blockSize;
            eAddr *= (uint)blockSize;
            cmdStr += eAddr.ToString("X8");

            eAddr = endAddr / (uint)blockSize + 1;
            eAddr *= (uint)blockSize;
            cmdStr += (eAddr - 1).ToString("X8");

            // Each attempt waits up to 15 seconds, since erasing can take much longer than a block
            // write.
            for (int i = 0; i < SEND_RETRIES; i++)
            {
                SendCmd(id, 'e');
                comm.Write(cmdStr);
                if (CheckAck(15000))
                    return;
            }

            throw new FwCommException("Acknowledge has not been received! Please check for proper connection or paired secured communication.");
        }

        public string ReadFlash(int id, long startAdr, int size)
        {
            string cmdStr = null;
            cmdStr += startAdr.ToString("X8");
            cmdStr += size.ToString("X8");

            int i = 0;

            // Sends 'd' with the start address and size as 8 hex digits each and returns the reply
            // text that arrives until the line goes quiet.
            while (i < SEND_RETRIES)
            {
                SendCmd(id, 'd');
                comm.Write(cmdStr);


                return ReadStr();


            }

            throw new Exception("Acknowledge has not been received!");
        }

        /// <summary>
        /// This is the low level interface for a Bootloader. The Callers (Ct32Comm, Xm32Comm) must choose the size of the block.
        /// </summary>
        /// <param name="blockSize"></param>
        public void ProgrammBlock(int id, int blockSize)
        {
            // The block is built once, before the retry loop, so each retry resends the same bytes
            // and the cursor moves by exactly one block per call.
            byte[] blockData = new byte[BIN_BLOCK_OFFSET + blockSize];
            GetBinBlock(ref blockData, blockSize);

            // Each attempt repeats the 'b' command followed by the whole block and waits up to 3
            // seconds for ACK; a NAK starts the next attempt at once.
            for (int i = 0; i < SEND_RETRIES; i++)
            {
                SendCmd(id, 'b');
                comm.Write(blockData, 0, blockData.Length);

                if (CheckAck(3000)) return;
            }

            throw new FwCommException("Acknowledge has not been received! Please check for proper connection or paired secured communication.");
        }

        public void Reset(int id)
        {
            SendCmd(id, 'r'); // this bootloader command is not implemented, use iApp command instead!
        }

        public void SetIdleMode(int id)
        {
            SendCmd(id, 'x'); // this bootloader command is not implemented, use iApp command instead!
        }

        public void ReSetIdleMode(int id)
        {
            // Unlike SendCmd, this writes a bare SOH-framed message without the prefix and does
            // not wait for any reply.
            comm.DiscardBuffer();

            string cmdString = null;
            cmdString += (char)ASCII.SOH;
            cmdString += id.ToString("X") + ";";
            cmdString += "REActivate from Idle";
            comm.Write(cmdString);
        }

        public void WaitForBootloader()
        {
            // After detection the code pauses for the configured time before returning, so the
            // bootloader is given that time before the next command.
            if (IsBootloaderActive())
            {
                // needed for all Bootloaders
                Thread.Sleep(waitAfterBootloaderWasFoundTime);
            }
            else
            {
                throw new Exception("Could not find a bootloader!");
            }
        }

        public void StartBootLoaderLoader(int id)
        {
            // Sends 'l', restarts a VCP link at 115200 baud without handshaking, and then waits
            // for the bootloader to answer.
            SendCmd(id, 'l');

            if (comm is ITTCommVCP vcp)
            {
                vcp.Restart(115200, System.IO.Ports.Handshake.None, 6000);
            }

            WaitForBootloader();
        }

        public void CloseFwLoader()
        {

        }

        #region IntelHexStringEncoding

        /// <summary>
        /// Builds an IntelHex file string for hcu and hiu bootloader updates.
        /// </summary>
        /// <param name="rawData">Binary data. For remote config, only 2E different bytes are used.</param>
        /// <param name="startAddr">Start address depending on bootloader type.</param>
        /// <returns>IntelHex file string for Fw loader.</returns>
        public static string ConvertToIntexHexString(string rawData, uint startAddr)
        {
            string stringBlock = string.Empty;
            int block = 0;
            var output = new StringBuilder();

            // rawData is hex text, so 32 characters make one 16-byte data record; for example 40
            // characters give one 16-byte record and one 4-byte record.
            while (block < rawData.Length)
            {
                int blockSize;

                // The last block takes what is left after 'block'.
                if (rawData.Length - block < 32)
                {
                    blockSize = rawData.Length - block;
                }
                else
                {
                    blockSize = 32;
                }

                stringBlock = rawData.Substring(block, blockSize);
                block += blockSize;

                // The low 16 bits are zero exactly when startAddr sits on a 64 KiB boundary, so an
                // extended linear address record (type 04) is emitted before the first data line
                // and before the first data line of each further 64 KiB segment.
                if (output.Length == 0 || ((startAddr & (uint)0xFFFF) % (uint)0x00010000) == 0)
                {
                    string eac = string.Format("02000004{0}", ((startAddr & 0xFFFF0000) >> 16).ToString("X4").ToUpper());
                    output.AppendFormat(string.Format(":{0}{1}\r\n", eac, GetChecksum(StringToByteArray(eac))));
                }

                // The record length is half the character count, and the address field is the low
                // 16 bits of startAddr.
                string temp = string.Format("{0}{1}00{2}", (blockSize / 2).ToString("X2"), (startAddr & 0xFFFF).ToString("X4").ToUpper(), stringBlock);
                string checksum = GetChecksum(StringToByteArray(temp));
                output.AppendFormat(":{0}{1}\r\n", temp, checksum);

                // Advances by the bytes written; for example a start of 0x10000 becomes 0x10010
                // after a full line, which is not a 64 KiB boundary, so no new 04 record follows.
                startAddr = startAddr + ((uint)blockSize / 2);
            }

            // end
            output.AppendFormat(":00000001FF\r\n");
            // The type 01 END record closes the text.
            return output.ToString();
        }

        private static string GetChecksum(byte[] data)
        {
            // Returns the two's complement of the byte sum; for the bytes 02 00 00 04 00 01 the
            // sum is 7 and the result is "F9".
            byte checksum = 0;

            foreach (byte b in data)
            {
                checksum = (byte)(checksum + b);
            }

            checksum = (byte)(~checksum);
            checksum = (byte)(checksum + 1);

            return checksum.ToString("X2");
        }

        private static byte[] StringToByteArray(string hex)
        {
            // Parses each two-character pair as one hex byte, so "0A10" gives 0x0A and 0x10.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        #endregion

        private enum ASCII : int
        {
            /// <summary>
            /// Start-of-heading control character that begins each command frame sent to a node.
            /// </summary>
            SOH = 1,
        }
    }
}
