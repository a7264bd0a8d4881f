/*
 * Checks the slow-control protocol bit by bit and drives the command interpreter and the script
 * runner. Request and answer words are built or checked for board 0x55 and compared with hand-made
 * 32-bit words. Refused answers must flush exactly once. CRCs are checked against fixed values.
 * Interp builds, on first use, one static link, socket server and interpreter, which all tests
 * share. RunScript writes a script to a per-test folder and runs it through the interpreter's
 * Sync.RunScript. It then waits on a static event set when the runner completes and returns the
 * captured console text. Dispose restores the console and current directory and deletes the
 * folder.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Scripting;
using PritaRel.Tools;
using UFE_PritaRel.Protocol;
using UFE_PritaRel.Scripting;
using Xunit;
using Cmd = UFE_PritaRel.Protocol.UFE_Protocol.UFE_Command;
using Ans = UFE_PritaRel.Protocol.UFE_Protocol.UFE_Answer;

namespace PritaRel.Tests
{
    /// <summary>
    /// Slow-control request/answer words and CRC, the socket line interpreter and the C#
    /// script runner joined as UFE_SocketServer joins them, over a USB link to the stand-in.
    /// </summary>
    public class ProtocolScriptingTests : IDisposable
    {
        // Words below are for board 0x55: bits 27-21 = 0x55 << 21 = 0x0AA00000.
        const byte m_board = 0x55;

        class Loader : IConfigLoader
        {
            public string Opened;
            public void NewConfig() { }
            public bool OpenConfigFile(string x_filename) { Opened = x_filename; return true; }
            public bool SaveConfigFile(string x_filename = null) { return true; }
        }

        /// <summary>
        /// Static, like the interpreter, so the name recorded by OpenConfigFile can be read by the
        /// test that made the call.
        /// </summary>
        static readonly Loader s_loader = new Loader();
        /// <summary>
        /// An auto-reset event, so each wait in RunScript consumes one completion signal.
        /// </summary>
        static readonly AutoResetEvent s_scriptDone = new AutoResetEvent(false);
        static UFE_SocketServer s_server;
        /// <summary>
        /// Created once and kept for the whole test run, so every test shares one link and runner.
        /// </summary>
        static Interpreter s_interpreter;

        /// <summary>
        /// Captured per test instance, so Dispose can put back whatever Interp or a script run
        /// changed.
        /// </summary>
        readonly string m_cwd = Environment.CurrentDirectory;
        readonly TextWriter m_out = Console.Out;
        readonly StringWriter m_console = new StringWriter();
        /// <summary>
        /// The folder name holds a comma, spaces and parentheses, and so does the script's file
        /// name. The interpreter's string parsing and the runner's handling of the path are tested
        /// with them.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "scripts, (" + Guid.NewGuid().ToString("N") + ")");

        public void Dispose()
        {
            Console.SetOut(m_out);
            Environment.CurrentDirectory = m_cwd;
            if (Directory.Exists(m_dir)) Directory.Delete(m_dir, true);
        }

        /// <summary>Builds the link like PritaRel MainWindow and the interpreter like UFE_SocketServer.Start.</summary>
        static Interpreter Interp()
        {
            // Everything is built on first use only.
            if (s_interpreter != null) return s_interpreter;
            Environment.CurrentDirectory = Utils.ApplicationPath;
            var l_tree = new DataTreeRoot(JsonConverter.LoadConfigDescTree("config-desc.json", false));
            var l_settings = new BoardLibSettings();
            var l_link = new USBBoardLink(l_tree, l_settings, x_usb => new App.Protocol(x_usb, l_settings, x_msg => { }),
                new MainThread(x_action => x_action()), new UserInput());
            // The socket server is never started. It only assembles the scripting objects the
            // interpreter uses.
            s_server = new UFE_SocketServer(new BackgroundWorker(), null, l_link, s_loader, new App.AppScripting(null));
            // Completion of any script run sets the shared event that RunScript waits on.
            s_server.Sync.ScriptRunner.DoRunWorkerCompleted += _ => s_scriptDone.Set();
            // The two attribute types are passed so that members marked with them can be called
            // from a line.
            return s_interpreter = new Interpreter(s_server.BoardLinkScripting.MainThread, s_server.Sync, s_server.BoardLinkScripting,
                s_server.AppScriptingObj, typeof(VisibleFromSocketAttribute), typeof(VisibleFromSocketNoInvokeAttribute), true);
        }

        string RunScript(string x_source)
        {
            // The test later reads done.txt from this folder, where the script wrote it under a
            // relative name.
            Directory.CreateDirectory(m_dir);
            string l_file = Path.Combine(m_dir, "run, (1).cs");
            File.WriteAllText(l_file, x_source);
            Console.SetOut(m_console);
            // Runs the script through an interpreter line with the path in quotes, the way a
            // socket client would.
            Interp().Interpret("Sync.RunScript(\"" + l_file + "\");");
            // A failed compile also completes the run, so both script tests wait on the same
            // signal.
            Assert.True(s_scriptDone.WaitOne(60000), "script run did not complete");
            Console.SetOut(m_out);
            return m_console.ToString();
        }

        /// <summary>
        /// Worked example: setDirectParam(0x1234) gives 0x8AA21234. That is header 0x80000000,
        /// board 0x0AA00000, command 2 in bits 20-16 (0x00020000) and argument 0x1234. getBoardId
        /// puts command 0x12 with board 0. userSetCmd gives two words: a 0x8 header, then a 0x9
        /// header, both with command 0x11.
        /// </summary>
        public static readonly object[][] Requests =
        {
            new object[] { (Func<Cmd, byte[]>)(c => c.setDirectParam(0x1234)), new[] { 0x8AA21234u } },
            new object[] { (Func<Cmd, byte[]>)(c => c.userSet(3, 0xBEEF)), new[] { 0x8AABBEEFu } },        // command 8 + select
            new object[] { (Func<Cmd, byte[]>)(c => c.startReadout(0x0003)), new[] { 0x8AA00002u } },     // argument forced even
            new object[] { (Func<Cmd, byte[]>)(c => c.getBoardId()), new[] { 0x80120000u } },              // board field 0
            new object[] { (Func<Cmd, byte[]>)(c => c.validConfig(2)), new[] { 0x8AA4A9CDu } },           // (2|8)<<12 | password 0x9CD
            new object[] { (Func<Cmd, byte[]>)(c => c.userSetCmd(0x0102, 0x0304)), new[] { 0x8AB10102u, 0x9AB10304u } },
        };

        [Theory, MemberData(nameof(Requests))]
        public void RequestWordsCarryHeaderBoardCommandAndArgument(Func<Cmd, byte[]> x_request, uint[] x_words)
        {
            // The requested board must appear in the words, except where the command clears that
            // field.
            byte[] l_bytes = x_request(new Cmd { Board = m_board });
            // Each word is 4 bytes, read little-endian. X8 strings make a failing word readable.
            Assert.Equal(x_words.Length * 4, l_bytes.Length);
            for (int i = 0; i < x_words.Length; i++)
                Assert.Equal(x_words[i].ToString("X8"), BitConverter.ToUInt32(l_bytes, i * 4).ToString("X8"));
        }

        /// <summary>
        /// Each case feeds one received word and the expected argument. 0x9AA21234 has the wrong
        /// header, 0x8A821234 has board 0x54, and 0x8AA21235 has a different argument. Words with
        /// command field 0x1E carry an error from the board, and their argument picks the message.
        /// The last word comes from board 9 with value 9, and that value is returned.
        /// </summary>
        public static readonly object[][] Answers =
        {
            new object[] { (Func<Ans, int>)(a => { a.setDirectParam(0x8AA21234, 0x1234); return 0; }), 0, null },
            new object[] { (Func<Ans, int>)(a => { a.setDirectParam(0x9AA21234, 0x1234); return 0; }), 0, "Wrong header word ID" },
            new object[] { (Func<Ans, int>)(a => { a.setDirectParam(0x8A821234, 0x1234); return 0; }), 0, "Wrong board ID" },
            new object[] { (Func<Ans, int>)(a => { a.setDirectParam(0x8AA21235, 0x1234); return 0; }), 0, "differs from expected answer" },
            new object[] { (Func<Ans, int>)(a => { a.setDirectParam(0x8ABE0002, 0x1234); return 0; }), 0, "Wrong cmd ID sent by host" },
            new object[] { (Func<Ans, int>)(a => { a.setConfig(0x8ABE0000, 0); return 0; }), 0, "Timeout while waiting for a frame argument" },
            new object[] { (Func<Ans, int>)(a => { a.setConfig(0x8ABE4000, 0); return 0; }), 0, "Wrong CRC sent by host" },
            new object[] { (Func<Ans, int>)(a => { a.getBoardId(0x81320009, out ushort v); return v; }), 9, null }, // any board may answer
        };

        [Theory, MemberData(nameof(Answers))]
        public void AnswerWordsAreAcceptedOrRefusedWithAFlush(Func<Ans, int> x_answer, int x_value, string x_error)
        {
            int l_flushes = 0;
            // The flush callback counts calls, so a refusal can be shown to flush once.
            var l_answer = new Ans(() => l_flushes++) { Board = m_board };
            if (x_error == null)
                Assert.Equal(x_value, x_answer(l_answer));
            else
                Assert.Contains(x_error, Assert.Throws<ProtocolException>(() => x_answer(l_answer)).Message);
            // Accepted answers must not flush, and each refused one flushes exactly once.
            Assert.Equal(x_error == null ? 0 : 1, l_flushes);
        }

        // Expected values worked out once, bit by bit, from the CRC definitions (python); the last
        // three are the published check values of CRC-16/CCITT-FALSE, CRC-16/ARC and CRC-32.
        public static readonly object[][] Crcs =
        {
            new object[] { CRC_16_1A2EB.CRC, 0xCD8Du },   // the protocol's CRC
            new object[] { CRC_CCITT_11021.CRC, 0x29B1u },
            new object[] { CRC_16_18005.CRC, 0xBB3Du },
            new object[] { CRC_32_104C11DB7.CRC, 0xCBF43926u },
        };

        /// <summary>
        /// The input is the ASCII string "123456789". Results are compared as hex strings.
        /// </summary>
        [Theory, MemberData(nameof(Crcs))]
        public void CrcOfCheckStringMatchesIndependentValue(UFE_CRC.CRCstruct x_crc, uint x_expected)
        {
            Assert.Equal(x_expected.ToString("X"), new UFE_CRC(x_crc).crc(System.Text.Encoding.ASCII.GetBytes("123456789")).ToString("X"));
        }

        [Fact]
        public void ConfigFramesCarryTheCrcAndReadBackIsCheckedAgainstIt()
        {
            // Arguments 1,2,3,4 as bytes 01 00 02 00 03 00 04 00: protocol CRC 0x4F78.
            int[] l_config = { 0x00020001, 0x00040003 };
            // Two ints hold four 16-bit arguments, low half first: 0x00020001 gives 1 then 2.
            byte[] l_request = new Cmd { Board = m_board }.sendConfig(2, l_config, 4, 0x4F78);
            // The header 0x8AA42004 holds command 4 and, as its argument, device 2 in bits 14-12
            // plus a count of 4. Each data word has a 0x9 header, its index in bits 19-16 and its
            // value. The trailer has an 0xA header, the board, command 4 and the CRC.
            uint[] l_words = { 0x8AA42004, 0x90000001, 0x90010002, 0x90020003, 0x90030004, 0xAAA44F78 };
            for (int i = 0; i < l_words.Length; i++)
                Assert.Equal(l_words[i], BitConverter.ToUInt32(l_request, i * 4));

            // The answer: get-config header with the device in bits 14-12, same arguments, trailer.
            uint[] l_reply = { 0x8AA52000, 0x90000001, 0x90010002, 0x90020003, 0x90030004, 0xAAA54F78 };
            // Copies the 6 reply words into 24 bytes, the form getConfig reads.
            byte[] l_buffer = new byte[24];
            Buffer.BlockCopy(l_reply, 0, l_buffer, 0, 24);
            var l_answer = new Ans(() => { }) { Board = m_board };
            // getConfig takes the buffer, its length, the argument count and the device, and
            // returns the arguments in the same packed-int form that was sent.
            Assert.Equal(l_config, l_answer.getConfig(l_buffer, 24, 4, 2));

            // Byte 20 is the low byte of the trailer word, so flipping its bit 0 turns the CRC
            // 0x4F78 into 0x4F79.
            l_buffer[20] ^= 1;   // CRC 0x4F79
            Assert.Contains("CRC received differs", Assert.Throws<ProtocolException>(() => l_answer.getConfig(l_buffer, 24, 4, 2)).Message);
        }

        [Fact]
        public void InterpreterPassesQuotedStringsAndEnums()
        {
            // The string literal keeps its commas, parentheses, space and escaped quotes intact,
            // so the loader receives the name exactly.
            Assert.Equal(true, Interp().Interpret("BoardLib.OpenConfigFile(\"a, (b) \\\"c\\\".json\")"));
            Assert.Equal("a, (b) \"c\".json", s_loader.Opened);
            // Enum parsed; device 99 is not in the tree, so nothing reaches the board.
            Assert.Equal(false, Interp().Interpret("BoardLib.DeviceConfigure(99, Verify, false)"));
            // Devices numbered 3, 1, 2, the sanity check skipped (a BabyMindFrontEnd setting): index 0 is below their count but names none.
            string l_desc = Path.Combine(Directory.CreateDirectory(m_dir).FullName, "desc.json");
            // Renumbering device 0 as 3 leaves devices 3, 1 and 2, and passing true to the loader
            // skips its check of that numbering.
            File.WriteAllText(l_desc, File.ReadAllText("config-desc.json").Replace("{\"Index\": 0, \"ArgLength\": 2}", "{\"Index\": 3, \"ArgLength\": 2}"));
            var l_settings = new BoardLibSettings();
            var l_link = new USBBoardLink(new DataTreeRoot(JsonConverter.LoadConfigDescTree(l_desc, true)), l_settings,
                x_usb => new App.Protocol(x_usb, l_settings, x_msg => { }), new MainThread(x_action => x_action()), new UserInput());
            // DeviceConfigure(0) must return false on a fresh link over that tree, since no device
            // has index 0.
            Assert.False(new USBBoardScripting(l_link, s_loader, s_server.Sync).DeviceConfigure(0));
        }

        [Fact]
        public void UserSetWordsPastTheBitArrayArePadded()
        {
            // 4 address bits leave 12 data bits: bits 1,0,1 fill word 0, word 1 keeps only its address.
            Assert.Equal(new ushort[] { 0x0005, 0x1000 }, new Cmd().userSetConfig(new System.Collections.BitArray(new[] { true, false, true }), 4, 2));
            // One data bit over two words gives 1 in the first word and 0 in the second.
            Assert.Equal(new ushort[] { 0x0001, 0x0000 }, new Cmd().userSetConfigRange(new System.Collections.BitArray(new[] { true }), 2));
        }

        [Theory]
        [InlineData("BoardLib.Nothing()", "Member 'Nothing' is not found")]
        [InlineData("Other.NewConfig", "'Other' is not found in the library list")]
        [InlineData("BoardLib.SetBoardId()", "'SetBoardId' expects 1 arguments")]
        [InlineData("BoardLib.DeviceConfigure(1, Sideways)", "expects a PritaRel.Board.ConfigureMode type")]
        [InlineData("BoardLib.OpenConfigFile(a.json)", "expects a System.String type")]
        [InlineData("BoardLib.OpenConfigFile(\"a.json)", "unterminated string")]
        [InlineData("BoardLib.SetBoardId 1)", "Missing open bracket")]
        public void InterpreterRefusesBadLines(string x_line, string x_error)
        {
            // Each malformed line must throw ArgumentException with a message naming the fault,
            // instead of reaching the board.
            Assert.Contains(x_error, Assert.Throws<ArgumentException>(() => Interp().Interpret(x_line)).Message);
        }

        [Fact]
        public void ScriptIsCompiledAndRunFromTheInterpreter()
        {
            // The relative name done.txt is found in the script's folder. IsTransferingData is
            // False, since no readout runs on this link.
            string l_output = RunScript("void ScriptMain()\n{\n    File.WriteAllText(\"done.txt\", \"transfering=\" + BoardLib.IsTransferingData);\n}\n");
            Assert.Equal("transfering=False", File.ReadAllText(Path.Combine(m_dir, "done.txt")));
            Assert.Contains("Script completed successfully", l_output);
        }

        [Fact]
        public void ScriptCompileErrorIsReportedAtItsLine()
        {
            string l_output = RunScript("void ScriptMain()\n{\n    int l_x = \"text\";\n}\n");
            Assert.Contains("Compilation error!", l_output);
            // A compile error must not also report a successful completion.
            Assert.Contains("At (3, ", l_output);
            Assert.DoesNotContain("Script completed", l_output);
        }
    }
}
