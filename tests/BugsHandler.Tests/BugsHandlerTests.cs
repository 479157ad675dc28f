/*
 * Tests the static BugsHandler, giving each test a fresh temp log file. The constructor resets
 * every shared setting and hooks a StringWriter trace listener; Dispose unhooks it, closes the
 * handler and deletes the file. Thrown supplies a real exception with an inner exception and a
 * stack trace. DecryptedFields turns an encrypted log back into text using the KeyForLogs key from
 * LogKeys.txt in the output folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using CyreZo;
using CyreZo.EncDecHandling;
using Xunit;

// BugsHandler's settings are static and shared, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyreZo.Tests
{
    public class BugsHandlerTests : IDisposable
    {
        #region Global vars
        private readonly string m_strLogFile;
        private readonly StringWriter m_objTrace;
        private readonly TextWriterTraceListener m_objListener;
        #endregion

        #region Initializing
        public BugsHandlerTests()
        {
            // The "N" GUID gives each test its own file name. The file isn't created here, which
            // the LogEnabled test relies on.
            m_strLogFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
            m_objTrace = new StringWriter();
            m_objListener = new TextWriterTraceListener(m_objTrace);
            Trace.Listeners.Add(m_objListener);
            // A previous test may have changed these static values, so each one is reset.
            // DebugTrace starts off so the trace test sees an empty writer.
            BugsHandler.DebugTrace = false;
            BugsHandler.LogEnabled = true;
            BugsHandler.LogFilePath = m_strLogFile;
            BugsHandler.EncryptLogs = false;
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(m_objListener);
            // Closing here stops a key collection opened by an encryption test from carrying into
            // the next test.
            BugsHandler.getHandler().Close();
            File.Delete(m_strLogFile);
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Throwing and catching gives the exception a stack trace that contains Thrown(), which
        /// the tests look for.
        /// </summary>
        private static Exception Thrown()
        {
            try
            {
                throw new InvalidOperationException("outer failure", new FormatException("inner failure"));
            }
            catch (Exception exc)
            {
                return exc;
            }
        }

        /// <summary>
        /// Splits the file on "_" and decrypts each field with KeyForLogs of the shipped key file.
        /// </summary>
        private string[] DecryptedFields()
        {
            // Single throws unless the key file holds exactly one KeyForLogs line.
            string strLine = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "LogKeys.txt")).Single(l => l.StartsWith("KeyForLogs="));
            using (Aes objAes = Aes.Create())
            {
                objAes.Key = Convert.FromBase64String(strLine.Substring("KeyForLogs=".Length));
                // Base64 holds no "_", so splitting on it separates the fields, and trimming drops
                // line breaks. Each field's first 16 bytes are the AES IV and the rest is cipher
                // text, decoded as ASCII.
                return File.ReadAllText(m_strLogFile).Split('_').Select(s => s.Trim()).Where(s => s.Length > 0)
                    .Select(s => Convert.FromBase64String(s))
                    .Select(b => Encoding.ASCII.GetString(objAes.DecryptCbc(b.AsSpan(16), b.AsSpan(0, 16))))
                    .ToArray();
            }
        }
        #endregion

        [Fact]
        public void Trace_ReachesListenersOnlyWhenDebugTraceIsOn()
        {
            BugsHandler objHandler = BugsHandler.getHandler();
            objHandler.TraceMessage("silent");
            objHandler.TraceException(Thrown());
            // While DebugTrace is off, neither call may write anything to the listener.
            Assert.Equal("", m_objTrace.ToString());

            BugsHandler.DebugTrace = true;
            objHandler.TraceMessage("tagged by the caller");
            objHandler.TraceMessage("Form.Save", "tagged by hand");
            objHandler.TraceException(Thrown());
            string strTrace = m_objTrace.ToString();
            // When no caller is given, it is expected as Class.Method of the calling method.
            Assert.Contains("Caller: BugsHandlerTests.Trace_ReachesListenersOnlyWhenDebugTraceIsOn" + Environment.NewLine + "Message: tagged by the caller", strTrace);
            Assert.Contains("Caller: Form.Save" + Environment.NewLine + "Message: tagged by hand", strTrace);
            Assert.Contains("Exception at ", strTrace);
            Assert.Contains("outer failure", strTrace);
            Assert.Contains("at CyreZo.Tests.BugsHandlerTests.Thrown()", strTrace);
        }

        [Fact]
        public void MessageLog_CreatesThenAppendsAndHonoursLogEnabled()
        {
            BugsHandler objHandler = BugsHandler.getHandler();
            BugsHandler.LogEnabled = false;
            objHandler.Log("not written");
            // With LogEnabled off, the file must not even be created.
            Assert.False(File.Exists(m_strLogFile));

            BugsHandler.LogEnabled = true;
            objHandler.Log("first");
            objHandler.Log("Form.Save", "second");
            string[] strLines = File.ReadAllLines(m_strLogFile);
            // Two entries of four lines each give 8 lines; indexes 0 and 4 are not checked.
            Assert.Equal(8, strLines.Length);
            Assert.StartsWith("Message Time: ", strLines[1]);
            Assert.Equal("Caller: BugsHandlerTests.MessageLog_CreatesThenAppendsAndHonoursLogEnabled", strLines[2]);
            Assert.Equal("Message: first", strLines[3]);
            Assert.StartsWith("Message Time: ", strLines[5]);
            Assert.Equal("Caller: Form.Save", strLines[6]);
            Assert.Equal("Message: second", strLines[7]);
        }

        [Fact]
        public void ExceptionLog_WritesEveryMessageAndRethrowsOnlyWhenAsked()
        {
            BugsHandler objHandler = BugsHandler.getHandler();
            objHandler.Log(Thrown(), false);
            string strLog = File.ReadAllText(m_strLogFile);
            Assert.Contains("Exception Time: ", strLog);
            Assert.Contains("Message: outer failure" + Environment.NewLine + "inner failure", strLog);
            Assert.Contains("StackTrace: ", strLog);
            Assert.Contains("BugsHandlerTests.Thrown()", strLog);

            // The entry is still written before the throw, so the file ends up with two exception
            // entries.
            ApplicationException objExc = Assert.Throws<ApplicationException>(() => objHandler.Log(Thrown(), true));
            Assert.Equal("outer failure", objExc.Message);
            // Splitting on the marker gives one more piece than the number of occurrences.
            Assert.Equal(2, File.ReadAllText(m_strLogFile).Split("Exception Time: ").Length - 1);
        }

        [Fact]
        public void EncryptedLog_WritesFieldsThatDecryptAndReopensAfterClose()
        {
            BugsHandler objHandler = BugsHandler.getHandler();
            BugsHandler.EncryptLogs = true;
            objHandler.Log("Form.Save", "secret text");
            objHandler.Log(Thrown(), false);
            string strLog = File.ReadAllText(m_strLogFile);
            Assert.DoesNotContain("secret", strLog);
            // The absence of "Message" shows the labels are encrypted as well as the text.
            Assert.DoesNotContain("Message", strLog);

            string[] strFields = DecryptedFields();
            // Each entry gives three fields. Unlike the plain log, field 4 holds only the outer
            // message.
            Assert.Equal(6, strFields.Length);
            Assert.StartsWith("Message Time: ", strFields[0]);
            Assert.Equal("Caller: Form.Save", strFields[1]);
            Assert.Equal("Message: secret text", strFields[2]);
            Assert.StartsWith("Exception Time: ", strFields[3]);
            Assert.Equal("Message: outer failure", strFields[4]);
            Assert.StartsWith("StackTrace: ", strFields[5]);

            objHandler.Close();
            Assert.False(EncDecHandler.Instance.IsOpen);
            // After Close, logging must reopen the collection, and the new last field must decrypt
            // with the same key.
            objHandler.Log("Form.Save", "after close");
            Assert.Equal("Message: after close", DecryptedFields().Last());
        }

        [Fact]
        public void Log_ToAPathThatCannotBeWritten_IsSwallowed()
        {
            // An empty path cannot be written; the test passes if neither call throws.
            BugsHandler.LogFilePath = "";
            BugsHandler.getHandler().Log("Form.Save", "lost");
            BugsHandler.getHandler().Log(Thrown(), false);
        }
    }
}
