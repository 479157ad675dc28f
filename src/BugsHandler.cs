/*
 * Provides one shared object that writes diagnostic messages and exception details to Trace and
 * appends them to a log file, optionally encrypting each field. The settings (debug trace, logging
 * on, file path, encryption) are static, so every caller shares them and each call reads their
 * current values. getHandler hands back a single instance created on first use under a lock. Every
 * public trace or log method locks that instance with Monitor, writes to Trace when debug tracing
 * is on, and then, when logging is on, opens the file, writes plain or encrypted fields and closes
 * it. Encrypted writes open the key collections on first need, and Close closes them again.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using KeysLib.KeysHandling;
using CyreZo.EncDecHandling;

namespace CyreZo
{
    public class BugsHandler
    {

        #region Constants

        #region Connection constants
        /// <summary>
        /// Written after each encrypted field, so an encrypted entry in the file is a run of
        /// ciphertexts each followed by this character.
        /// </summary>
        private const string STR_SEPERATOR = "_";
        #endregion
        #endregion


        #region Global vars
        /// <summary>
        /// Tells getHandler whether m_objInstance has been created; it is only read and set inside
        /// the lock.
        /// </summary>
        private static bool m_blnInstance;
        private static BugsHandler m_objInstance;
        private static bool m_blnDebugTrace;
        private static string m_strLogFilePath;
        private static bool m_blnLog;
        private static bool m_blnEncLog;
        /// <summary>
        /// Shared encryption handler, taken from EncDecHandler.Instance in the static constructor
        /// and opened lazily by the encrypted log branches.
        /// </summary>
        private static EncDecHandler m_encdecHandler;
        /// <summary>
        /// Guards only the creation of the instance; logging itself locks the instance, not this
        /// object.
        /// </summary>
        private static readonly object m_objInstanceLock = new object();
        #endregion
        #region Properties
        public static bool DebugTrace
        {
            set { m_blnDebugTrace = value; }
            get { return m_blnDebugTrace; }
        }
        public static bool LogEnabled
        {
            set { m_blnLog = value; }
            get { return m_blnLog; }
        }
        /// <summary>
        /// No check is made on the value. With logging on and the default empty path,
        /// File.CreateText throws, and Log catches the error and sends it only to trace.
        /// </summary>
        public static string LogFilePath
        {
            set { m_strLogFilePath = value; }
            get { return m_strLogFilePath; }
        }
        public static bool EncryptLogs
        {
            set { m_blnEncLog = value; }
            get { return m_blnEncLog; }
        }
        #endregion

        #region Private Trace and log functions
        /// <summary>
        /// Private helpers with the same output as the public trace methods but without taking the
        /// lock; Log calls them while it already holds it, and the catch blocks call them too.
        /// </summary>
        private void LogTraceException(Exception objExc)
        {
            if (m_blnDebugTrace)
            {
                Trace.WriteLine("\nException at " + System.DateTime.Now.ToString());
                Trace.WriteLine(objExc.Message);
                Trace.WriteLine(objExc.StackTrace);
            }
        }
        private void LogTraceMessage(string strCaller, string strMsg)
        {
            if (m_blnDebugTrace)
            {
                Trace.WriteLine("\nMessage at " + System.DateTime.Now.ToString());
                Trace.WriteLine("Caller: " + strCaller);
                Trace.WriteLine("Message: " + strMsg);
            }
        }
        #endregion


        #region Decryption handling
        /// <summary>
        /// Opens the key collections from the directory of the given assembly's file. Log passes
        /// Assembly.GetCallingAssembly(), which is the assembly of the method that called that Log
        /// overload.
        /// </summary>
        private void openCollections(Assembly callingAssembly)
        {
            m_encdecHandler.Open(Path.GetDirectoryName(callingAssembly.Location));
        }
        private void closeCollections()
        {
            m_encdecHandler.Close();
        }
        #endregion


        #region Initializing

        /// <summary>
        /// Sets the defaults: tracing, logging and encryption off, and an empty log path.
        /// </summary>
        static BugsHandler()
        {
            m_blnInstance = false;
            m_strLogFilePath = "";
            m_blnDebugTrace = false;
            m_blnLog = false;
            m_blnEncLog = false;
            m_encdecHandler = EncDecHandler.Instance;
        }

        /// <summary>
        /// Private, so instances come only from getHandler.
        /// </summary>
        private BugsHandler()
        {

        }

        /// <summary>
        /// Takes the lock on every call and creates the instance only when the flag is still false,
        /// so all callers share one object.
        /// </summary>
        public static BugsHandler getHandler()
        {
            lock (m_objInstanceLock)
            {
                if (!m_blnInstance)
                {
                    m_objInstance = new BugsHandler();
                    m_blnInstance = true;
                }
            }

            return m_objInstance;
        }
        #endregion


        #region Public Tracing

        public void TraceException(Exception objExc)
        {
            try
            {
                // Lock on the instance so that lines from concurrent callers do not interleave in
                // the trace output.
                Monitor.Enter(this);
                if (m_blnDebugTrace)
                {
                    Trace.WriteLine("\nException at " + System.DateTime.Now.ToString());
                    Trace.WriteLine(objExc.Message);
                    Trace.WriteLine(objExc.StackTrace);
                }
            }
            catch (Exception exc)
            {
                LogTraceException(exc);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void TraceMessage(string strMsg)
        {
            StackTrace trace = new StackTrace();
            // Frame 1 is the method that called this overload. For a call from Worker.Run, the
            // caller name becomes "Worker.Run".
            StackFrame frame = trace.GetFrame(1);

            TraceMessage(frame.GetMethod().DeclaringType.Name + "." + frame.GetMethod().Name, strMsg);

            frame = null;
            trace = null;
        }

        public void TraceMessage(string strCaller, string strMsg)
        {
            try
            {
                Monitor.Enter(this);
                if (m_blnDebugTrace)
                {
                    Trace.WriteLine("\nMessage at " + System.DateTime.Now.ToString());
                    Trace.WriteLine("Caller: " + strCaller);
                    Trace.WriteLine("Message: " + strMsg);
                }
            }
            catch (Exception exc)
            {
                LogTraceException(exc);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
        #endregion
        #region Public exceptions managing
        /// <summary>
        /// Only the message is carried over into the new ApplicationException; the original type,
        /// stack trace and inner exceptions are not passed on.
        /// </summary>
        public void Throw(Exception objExc)
        {
            throw new ApplicationException(objExc.Message);
        }
        /// <summary>
        /// Writes the exception to trace and, when logging is on, appends it to the file. When
        /// blnThrow is true it then throws it again, wrapped by Throw.
        /// </summary>
        public void Log(Exception objExc, bool blnThrow)
        {
            StreamWriter objStreamWriter = null;
            StringBuilder objExcMsg = null;
            try
            {
                Monitor.Enter(this);
                this.LogTraceException(objExc);
                if (m_blnLog)
                {
                    if (File.Exists(m_strLogFilePath))
                        objStreamWriter = File.AppendText(m_strLogFilePath);
                    else
                        objStreamWriter = File.CreateText(m_strLogFilePath);

                    if (m_blnEncLog == false)
                    {
                        objStreamWriter.WriteLine("");
                        objStreamWriter.WriteLine("Exception Time: " + System.DateTime.Now.ToString());
                        objExcMsg = new StringBuilder();
                        // Collects the message of every exception in the InnerException chain, one
                        // per line. For an outer "A" wrapping an inner "B" this gives "A", a
                        // newline, "B", a newline.
                        for (Exception exc = objExc; exc != null; exc = exc.InnerException)
                            objExcMsg.Append(exc.Message + Environment.NewLine);
                        
                        objStreamWriter.WriteLine("Message: " + objExcMsg.ToString());
                        if (objExc.StackTrace != null)
                            objStreamWriter.WriteLine("StackTrace: " + objExc.StackTrace);
                    }
                    else
                    {
                        KeysHandler phandler;
                        KeyProperties pkey;
                        // The encrypted branch writes only the top-level message, not the inner
                        // chain. Each field is encrypted on its own as ASCII, written with a line
                        // break, and followed by the separator.
                        if (m_encdecHandler.IsOpen == false)
                            openCollections(Assembly.GetCallingAssembly());
                        phandler = m_encdecHandler.Handler;
                        // The collection must contain a key named "KeyForLogs"; if the lookup or
                        // encryption throws, the catch below traces the error and closes the
                        // writer, and the entry is lost from the field that failed on.
                        pkey = phandler.Keys["KeyForLogs"];
                        objStreamWriter.WriteLine(phandler.Encrypt(pkey, "Exception Time: " + System.DateTime.Now.ToString(), System.Text.Encoding.ASCII));
                        objStreamWriter.Write(STR_SEPERATOR);
                        objStreamWriter.WriteLine(phandler.Encrypt(pkey, "Message: " + objExc.Message, System.Text.Encoding.ASCII));
                        objStreamWriter.Write(STR_SEPERATOR);
                        if (objExc.StackTrace != null)
                        {
                            objStreamWriter.WriteLine(phandler.Encrypt(pkey, "StackTrace: " + objExc.StackTrace, System.Text.Encoding.ASCII));
                            objStreamWriter.Write(STR_SEPERATOR);
                        }
                    }
                    objStreamWriter.Flush();
                    objStreamWriter.Close();
                    if (objExcMsg != null)
                    {
                        objExcMsg.Remove(0, objExcMsg.Length - 1);
                        objExcMsg = null;
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure to open or write the log file is swallowed here and only sent to
                // trace; a writer that was opened is still closed.
                this.LogTraceException(exc);
                if (objStreamWriter != null)
                    objStreamWriter.Close();
            }
            finally
            {
                Monitor.Exit(this);
                // Runs after the lock is released. When blnThrow is set, the wrapped exception is
                // thrown even if writing the log failed.
                if (blnThrow)
                    this.Throw(objExc);
            }
        }
        #endregion

        #region Public logging
        public void Log(string strMsg)
        {
            StackTrace trace = new StackTrace();
            StackFrame frame = trace.GetFrame(1);

            // Frame 1 gives the caller's "Type.Method" name, the same way as in TraceMessage.
            Log(frame.GetMethod().DeclaringType.Name + "." + frame.GetMethod().Name, strMsg);

            frame = null;
            trace = null;
        }
        /// <summary>
        /// Writes one message entry to trace and, when logging is on, to the file. Unlike the
        /// exception overload, this one never rethrows; errors go only to trace.
        /// </summary>
        public void Log(string strCaller, string strMsg)
        {
            StreamWriter objStreamWriter = null;
            try
            {
                Monitor.Enter(this);
                this.LogTraceMessage(strCaller, strMsg);
                if (m_blnLog)
                {
                    if (File.Exists(m_strLogFilePath))
                        objStreamWriter = File.AppendText(m_strLogFilePath);
                    else
                        objStreamWriter = File.CreateText(m_strLogFilePath);

                    if (m_blnEncLog == false)
                    {
                        objStreamWriter.WriteLine("");
                        objStreamWriter.WriteLine("Message Time: " + System.DateTime.Now.ToString());
                        objStreamWriter.WriteLine("Caller: " + strCaller);
                        objStreamWriter.WriteLine("Message: " + strMsg);
                    }
                    else
                    {
                        KeysHandler phandler;
                        KeyProperties pkey;
                        if (m_encdecHandler.IsOpen == false)
                            openCollections(Assembly.GetCallingAssembly());
                        phandler = m_encdecHandler.Handler;
                        pkey = phandler.Keys["KeyForLogs"];
                        // Here the fields are written with Write and no line breaks, so one
                        // encrypted entry stays on a single run of text: cipher, separator,
                        // cipher, separator, cipher, separator.
                        objStreamWriter.Write(phandler.Encrypt(pkey, "Message Time: " + System.DateTime.Now.ToString(), System.Text.Encoding.ASCII));
                        objStreamWriter.Write(STR_SEPERATOR);
                        objStreamWriter.Write(phandler.Encrypt(pkey, "Caller: " + strCaller, System.Text.Encoding.ASCII));
                        objStreamWriter.Write(STR_SEPERATOR);
                        objStreamWriter.Write(phandler.Encrypt(pkey, "Message: " + strMsg, System.Text.Encoding.ASCII));
                        objStreamWriter.Write(STR_SEPERATOR);
                    }
                    objStreamWriter.Flush();
                    objStreamWriter.Close();
                }
            }
            catch (Exception exc)
            {
                this.LogTraceException(exc);
                if (objStreamWriter != null)
                    objStreamWriter.Close();
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        #endregion

        /// <summary>
        /// Closes the key collections only when they are open. A later encrypted Log call opens
        /// them again through openCollections.
        /// </summary>
        public void Close()
        {
            if (m_encdecHandler != null && m_encdecHandler.IsOpen == true)
                closeCollections();
        }
    }
}
